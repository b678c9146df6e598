// A plain runtime stand-in for WPF, which does not run here. It is not WPF and draws nothing: it
// holds only the type name that IWPFSettingsV2's signatures name, because .NET resolves those
// names when it loads CaltavelTyres. The plugin itself compiles against the real WPF reference
// assemblies; its settings page and menu icon are not run here.
namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}
