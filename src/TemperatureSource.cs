/*
 * Temperature choices whose numeric values match the settings combo box's item order.
 */
namespace Caltavel.SimHub {
    public enum TemperatureSource {
        Core = 0,
        Surface = 1
    }
}
