// A plain stand-in for the SimHub host's game data (GameReaderCommon): only the members that the
// plugin and the example host use. It is not SimHub and reads no game.
namespace GameReaderCommon
{
    /// <summary>
    /// One update from the host: which game runs, in what state, and the frame of its values.
    /// </summary>
    public class GameData
    {
        public string GameName { get; set; }
        public bool GameRunning { get; set; }
        public bool GameInMenu { get; set; }
        public bool GameReplay { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    /// <summary>
    /// The host's standard channels of one frame. The plugin finds the double properties by name.
    /// </summary>
    public class StatusDataBase
    {
        public string TemperatureUnit { get; set; }
        public string TyrePressureUnit { get; set; }
        public bool Spectating { get; set; }
        public double TyreTemperatureFrontLeft { get; set; }
        public double TyreTemperatureFrontRight { get; set; }
        public double TyreTemperatureRearLeft { get; set; }
        public double TyreTemperatureRearRight { get; set; }
        public double TyreTemperatureFrontLeftInner { get; set; }
        public double TyreTemperatureFrontLeftMiddle { get; set; }
        public double TyreTemperatureFrontLeftOuter { get; set; }
        public double TyreTemperatureFrontRightInner { get; set; }
        public double TyreTemperatureFrontRightMiddle { get; set; }
        public double TyreTemperatureFrontRightOuter { get; set; }
        public double TyreTemperatureRearLeftInner { get; set; }
        public double TyreTemperatureRearLeftMiddle { get; set; }
        public double TyreTemperatureRearLeftOuter { get; set; }
        public double TyreTemperatureRearRightInner { get; set; }
        public double TyreTemperatureRearRightMiddle { get; set; }
        public double TyreTemperatureRearRightOuter { get; set; }
        public double TyresTemperatureAvg { get; set; }
        public double TyresTemperatureMin { get; set; }
        public double TyresTemperatureMax { get; set; }
        public double TyrePressureFrontLeft { get; set; }
        public double TyrePressureFrontRight { get; set; }
        public double TyrePressureRearLeft { get; set; }
        public double TyrePressureRearRight { get; set; }
        public double TyreWearFrontLeft { get; set; }
        public double TyreWearFrontRight { get; set; }
        public double TyreWearRearLeft { get; set; }
        public double TyreWearRearRight { get; set; }
        public double TyresWearAvg { get; set; }
        public double TyresWearMin { get; set; }
        public double TyresWearMax { get; set; }
    }
}
