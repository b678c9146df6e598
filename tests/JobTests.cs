using System;
using System.IO;
using System.Linq;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

namespace Caltavel.SimHub.Tests
{
    /// <summary>
    /// One test a job of the plugin, as the host runs it.
    /// </summary>
    public sealed class JobTests : Host
    {
        [Fact]
        public void InitRegistersAndEndRestoresEveryChannelAndSavesTheSettings()
        {
            plugin.Init(pluginManager);
            // No agent is serving yet, but Init has already registered the short status and the
            // zone colours.
            Assert.Equal("AGENT OUTPUT OFFLINE", Property("StatusShort"));
            Assert.Equal("#FF28313D", Property("RR.Outer.Color"));
            Serve(Estimates());
            // Substituting returns the last frame raised once all three writers report replacing,
            // so this frame holds Caltavel values.
            StatusDataBase frame = Substituting(() => Frame());
            // End must put SimHub's own values back into that same frame object: 50 for
            // temperature, 24 for pressure and 95 for wear, as Frame filled it.
            plugin.End(pluginManager);
            Assert.Equal(new[] { 50.0, 24.0, 95.0 }, new[] { frame.TyreTemperatureFrontLeft, frame.TyrePressureFrontLeft, frame.TyreWearFrontLeft });
            Assert.Equal(50, frame.TyresTemperatureMax);
            Assert.Equal(24, frame.TyrePressureRearRight);
            Assert.Equal(95, frame.TyresWearAvg);
            Assert.True(File.Exists("PluginsData/Common/CaltavelTyresSettings.json"));
            // A frame raised after End keeps its 50, so the plugin no longer writes frames once it
            // has ended.
            StatusDataBase later = Frame();
            PluginManagerEvents.Instance.RaisePreUpdate(Game(later));
            Assert.Equal(50, later.TyreTemperatureFrontLeft);
        }

        [Fact]
        public void AgentEstimatesBecomePropertiesOnceTheAgentAnswers()
        {
            plugin.Init(pluginManager);
            // With no agent serving, no core property appears within one second, and the long
            // status reports the disconnection.
            Assert.False(WaitFor(() => Property("FL.CoreC") != null, null, 1000));
            Assert.Equal("Zalratro Telemetry Agent output disconnected", Property("Status"));
            Serve(Estimates());
            Assert.True(WaitFor(() => 80.0.Equals(Property("FL.CoreC"))));
            Assert.Equal(87.0, Property("RR.TreadEstPct"));
            Assert.Equal(true, Property("FL.Inner.Valid"));
        }

        [Theory]
        [InlineData("Fahrenheit", 176, 185, 176, 194)]
        [InlineData("Kelvin", 353.15, 358.15, 353.15, 363.15)]
        public void TemperatureChannelsCarryTheCoreEstimateInSimHubsUnit(string unit, double frontLeft, double average, double minimum, double maximum)
        {
            // Fahrenheit: core 80 gives 80 × 9/5 + 32 = 176, the core mean 85 gives 185, and
            // minimum 80 and maximum 90 give 176 and 194. Kelvin adds 273.15 to each, so 353.15,
            // 358.15, 353.15 and 363.15.
            Serve(Estimates());
            plugin.Init(pluginManager);
            StatusDataBase frame = Substituting(() => Frame(unit));
            // Compared to six places, because the unit conversion in doubles can leave a tiny
            // floating-point remainder.
            Assert.Equal(frontLeft, frame.TyreTemperatureFrontLeft, 6);
            Assert.Equal(new[] { average, minimum, maximum }, new[] { frame.TyresTemperatureAvg, frame.TyresTemperatureMin, frame.TyresTemperatureMax }.Select(v => Math.Round(v, 6)));
            // FR Outer is core 82 + 2.
            Assert.Equal(unit == "Kelvin" ? 357.15 : 183.2, frame.TyreTemperatureFrontRightOuter, 6);
            Assert.Equal("Replacing SimHub tyre temperatures with Caltavel estimates", Property("SubstitutionStatus"));
        }

        [Theory]
        [InlineData("Psi", 27.01)]
        [InlineData("Bar", 1.86)]
        public void PressureChannelsCarryTheHotPressureInSimHubsUnit(string unit, double expected)
        {
            // 186.2 kPa is about 27.006 psi and 1.862 bar; exact equality expects the written
            // values at two decimals, 27.01 and 1.86.
            Serve(Estimates());
            plugin.Init(pluginManager);
            StatusDataBase frame = Substituting(() => Frame("Celsius", unit));
            Assert.Equal(new[] { expected, expected, expected, expected }, new[] { frame.TyrePressureFrontLeft, frame.TyrePressureFrontRight, frame.TyrePressureRearLeft, frame.TyrePressureRearRight });
        }

        [Fact]
        public void WearChannelsCarryTheTreadOnTheLearntRemainingPercentScale()
        {
            Serve(Estimates());
            plugin.Init(pluginManager);
            StatusDataBase frame = Substituting(() => Frame());
            // Layout lists FL, FR, RL, RR, then average, minimum and maximum: treads 90, 89, 88,
            // 87 give 88.5, 87 and 90. SimHub's 95 against iRacing's 0.95 is the remaining-percent
            // scale, so the treads pass through unchanged.
            Assert.Equal(new[] { 90.0, 89, 88, 87, 88.5, 87, 90 }, StandardWearChannels.Layout.Select(n => (double)typeof(StatusDataBase).GetProperty(n).GetValue(frame)));
            Assert.Equal("Replacing SimHub tyre wear with Caltavel tread estimates", Property("WearStatus"));
        }

        [Fact]
        public void SwitchingReplacementOffPutsSimHubsOriginalsBackAfterTheSameFrameWasWrittenTwice()
        {
            Serve(Estimates());
            plugin.Init(pluginManager);
            StatusDataBase frame = Substituting(() => Frame());
            // Raising the already replaced frame again must not make its 80 the remembered
            // original, because the switch-off below still expects 50.
            PluginManagerEvents.Instance.RaisePreUpdate(Game(frame));
            Assert.Equal(80, frame.TyreTemperatureFrontLeft);
            plugin.SetReplaceStandardChannels(false);
            // The next PreUpdate of that same frame must show SimHub's originals, and all six
            // status properties must read false or Off.
            PluginManagerEvents.Instance.RaisePreUpdate(Game(frame));
            Assert.Equal(new[] { 50.0, 24.0, 95.0 }, new[] { frame.TyreTemperatureFrontLeft, frame.TyrePressureFrontLeft, frame.TyreWearFrontLeft });
            Assert.Equal(new object[] { false, false, false, "Off", "Off", "Off" }, new[] { "Substituting", "PressureSubstituting", "WearSubstituting", "SubstitutionStatus", "PressureStatus", "WearStatus" }.Select(Property));
        }

        [Fact]
        public void SettingsAreSavedAtOnceAndReadBackByTheNextInit()
        {
            // next reads the settings as a fresh plugin would: its own PluginManager, Init loading
            // the saved file, End, then its Settings.
            Func<CaltavelTyresSettings> next = () =>
            {
                CaltavelTyres other = new CaltavelTyres();
                other.Init(new PluginManager());
                other.End(other.PluginManager);
                return other.Settings;
            };
            plugin.Init(pluginManager);
            // Each setter must save at once, since next runs while this plugin has not ended.
            plugin.SetReplaceStandardChannels(false);
            Assert.False(next().ReplaceStandardChannels);
            plugin.SetTemperatures(TemperatureSource.Surface);
            Assert.Equal(TemperatureSource.Surface, next().Temperatures);
            plugin.SetWriteDiagnostics(true);
            Assert.True(next().WriteDiagnostics);
        }

        [Fact]
        public void DiagnosticsAreWrittenAtMostOnceASecond()
        {
            // The report has a fixed name in the temp folder; deleting it first means the wait
            // below sees only a fresh write containing a status.
            string report = Path.Combine(Path.GetTempPath(), "Caltavel-SimHub-channels.json");
            File.Delete(report);
            Serve(Estimates());
            plugin.Init(pluginManager);
            plugin.SetWriteDiagnostics(true);
            Assert.True(WaitFor(() => File.Exists(report) && File.ReadAllText(report).Contains("\"status\""), () => Game(Frame())));
            File.Delete(report);
            // Once written, the report does not come back within 400 ms although frames arrive
            // every 50 ms, yet it reappears within the default five seconds.
            Assert.False(WaitFor(() => File.Exists(report), () => Game(Frame()), 400));
            Assert.True(WaitFor(() => File.Exists(report), () => Game(Frame())));
        }
    }
}
