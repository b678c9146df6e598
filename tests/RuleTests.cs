/*
 * Each test pins one rule or error path beneath the jobs: another schema and the ageing of the
 * last good poll, surface zones, a missing model, unknown units or missing corners, wear-scale
 * learning, another game or spectating, and a frame that throws. Like the job tests, each starts
 * from Host's fresh PluginManager and settings folder, so no test depends on another's order.
 */
using System.Collections.Generic;
using System.Linq;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

namespace Caltavel.SimHub.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public sealed class RuleTests : Host
    {
        /// <summary>
        /// The status that all three writers report after a frame has thrown.
        /// </summary>
        private const string Stopped = "Stopped after an error; restart SimHub";

        [Fact]
        public void AnotherSchemaIsIgnoredAndTheLastGoodPollAgesOutAfterTwoSeconds()
        {
            Serve(Estimates());
            plugin.Init(pluginManager);
            Assert.True(WaitFor(() => 80.0.Equals(Property("FL.CoreC"))));
            Dictionary<string, object> changed = Estimates();
            changed["FL.CoreC"] = 60.0;
            // Served as schema 2, so 60 must never show; seen records any moment it slipped
            // through while FL.CoreC drops to null.
            Serve(changed, 2);
            bool seen = false;
            Assert.True(WaitFor(() => { object value = Property("FL.CoreC"); seen |= 60.0.Equals(value); return value == null; }));
            Assert.False(seen);
            // Once the last good poll has aged out, the short status falls back to the offline
            // text.
            Assert.Equal("AGENT OUTPUT OFFLINE", Property("StatusShort"));
        }

        [Fact]
        public void SurfaceTakesTheMeanAndOnlyValidZones()
        {
            Dictionary<string, object> estimates = Estimates();
            estimates["FL.Inner.Valid"] = false;
            Serve(estimates);
            plugin.Init(pluginManager);
            plugin.SetTemperatures(TemperatureSource.Surface);
            StatusDataBase frame = Substituting(() => Frame());
            // FL mean is 80 − 10 = 70 and its zones read 70, 71, 72; Surface writes the mean 70 to
            // the corner channel, 0 to the invalid Inner zone, and 71 and 72 to Middle and Outer.
            Assert.Equal(new[] { 70.0, 0, 71, 72 }, new[] { frame.TyreTemperatureFrontLeft, frame.TyreTemperatureFrontLeftInner, frame.TyreTemperatureFrontLeftMiddle, frame.TyreTemperatureFrontLeftOuter });
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void WithoutAModelAllNineteenTemperatureChannelsReadZero(bool ready, bool noModel)
        {
            // Ready with no core value for any corner counts as no model too.
            Serve(new Dictionary<string, object> { { "Ready", ready }, { "NoModel", noModel } });
            // Both cases stand for no model: NoModel set while not ready, or Ready with no corner
            // values at all.
            plugin.Init(pluginManager);
            StatusDataBase frame = null;
            Assert.True(WaitFor(() => "No Caltavel model for this car; SimHub tyre temperatures read 0".Equals(Property("SubstitutionStatus")), () => Game(frame = Frame())));
            // frame is replaced at each tick, so this reads the frame raised last; every Layout
            // channel must be 0, not Frame's 50, while Substituting stays false.
            Assert.All(StandardTyreChannels.Layout(), name => Assert.Equal(0.0, typeof(StatusDataBase).GetProperty(name).GetValue(frame)));
            Assert.Equal(false, Property("Substituting"));
        }

        [Fact]
        public void AnUnknownUnitOrAMissingCornerLeavesSimHubsPressures()
        {
            Serve(Estimates());
            plugin.Init(pluginManager);
            StatusDataBase frame = Substituting(() => Frame("Celsius", "Psi"));
            // Atm is a unit the plugin does not know, so the same frame raised again gets its 24
            // back and a status naming the unit.
            frame.TyrePressureUnit = "Atm";
            PluginManagerEvents.Instance.RaisePreUpdate(Game(frame));
            Assert.Equal("Unknown SimHub pressure unit Atm", Property("PressureStatus"));
            Assert.Equal(24, frame.TyrePressureFrontLeft);
            frame = Substituting(() => Frame("Celsius", "Psi"));
            Dictionary<string, object> estimates = Estimates();
            // Without RR's hot pressure, all four corners keep SimHub's 24, not only RR, and
            // PressureSubstituting turns false.
            estimates.Remove("RR.HotPressureKpa");
            Serve(estimates);
            Assert.True(WaitFor(() => "No pressure estimate for this car yet; SimHub's cold pressure is shown".Equals(Property("PressureStatus")), () => Game(frame)));
            Assert.Equal(new[] { 24.0, 24, 24, 24 }, new[] { frame.TyrePressureFrontLeft, frame.TyrePressureFrontRight, frame.TyrePressureRearLeft, frame.TyrePressureRearRight });
            Assert.Equal(false, Property("PressureSubstituting"));
        }

        [Fact]
        public void AnAmbiguousWearReadingKeepsLearningAndWritesNothing()
        {
            // SimHub's 50 against iRacing's 0.5 fits both a remaining and a worn percent, so the
            // scale stays unlearnt: temperatures replace while wear keeps 50.
            pluginManager.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.LFwearM", 0.5);
            Serve(Estimates());
            plugin.Init(pluginManager);
            StatusDataBase frame = null;
            Assert.True(WaitFor(() => true.Equals(Property("Substituting")), () => Game(frame = Frame("Celsius", "Kpa", 50))));
            Assert.Equal("Learning SimHub's tyre-wear scale from iRacing's own reading", Property("WearStatus"));
            Assert.Equal(50, frame.TyreWearFrontLeft);
            // Once iRacing reads 0.95, SimHub's 95 settles the scale as remaining percent and FL
            // tread 90 is written.
            pluginManager.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.LFwearM", 0.95);
            Assert.True(WaitFor(() => true.Equals(Property("WearSubstituting")), () => Game(frame = Frame())));
            Assert.Equal(90, frame.TyreWearFrontLeft);
        }

        /// <summary>
        /// With iRacing at 0.95 remaining: SimHub 5 is worn percent, so tread 90 becomes 100 − 90 =
        /// 10 and average 88.5 becomes 11.5; 0.95 is remaining fraction, giving 0.9 and 0.885; 0.05
        /// is worn fraction, giving 0.1 and 0.115.
        /// </summary>
        [Theory]
        [InlineData(5, 10, 11.5)]
        [InlineData(0.95, 0.9, 0.885)]
        [InlineData(0.05, 0.1, 0.115)]
        public void WornAndFractionScalesAreLearntAndWritten(double simHub, double frontLeft, double average)
        {
            Serve(Estimates());
            plugin.Init(pluginManager);
            StatusDataBase frame = Substituting(() => Frame("Celsius", "Kpa", simHub));
            Assert.Equal(frontLeft, frame.TyreWearFrontLeft, 6);
            Assert.Equal(average, frame.TyresWearAvg, 6);
        }

        [Fact]
        public void AnotherGameAndSpectatingReleaseTheChannels()
        {
            Serve(Estimates());
            plugin.Init(pluginManager);
            StatusDataBase frame = Substituting(() => Frame());
            // A frame from another game gets SimHub's originals back in the same object, and every
            // status waits for iRacing.
            PluginManagerEvents.Instance.RaisePreUpdate(Game(frame, "AssettoCorsa"));
            Assert.Equal(new[] { 50.0, 24.0, 95.0 }, new[] { frame.TyreTemperatureFrontLeft, frame.TyrePressureFrontLeft, frame.TyreWearFrontLeft });
            Assert.Equal(new object[] { "Waiting for iRacing", "Waiting for iRacing", "Waiting for iRacing" }, new[] { "SubstitutionStatus", "PressureStatus", "WearStatus" }.Select(Property));
            frame = Frame();
            PluginManagerEvents.Instance.RaisePreUpdate(Game(frame));
            // Spectating on a frame that was just replaced restores its originals as well, with
            // its own status.
            frame.Spectating = true;
            PluginManagerEvents.Instance.RaisePreUpdate(Game(frame));
            Assert.Equal(new[] { 50.0, 24.0, 95.0 }, new[] { frame.TyreTemperatureFrontLeft, frame.TyrePressureFrontLeft, frame.TyreWearFrontLeft });
            Assert.Equal("Waiting for your own car on track", Property("SubstitutionStatus"));
        }

        [Fact]
        public void AFrameThatThrowsStopsAllReplacingForGood()
        {
            // A wear reading that is no number makes the next frame throw inside the plugin.
            pluginManager.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.LFwearM", new object());
            Serve(Estimates());
            plugin.Init(pluginManager);
            // Ready from the agent means replacing could start once a frame arrives.
            Assert.True(WaitFor(() => true.Equals(Property("Ready"))));
            StatusDataBase frame = Frame();
            PluginManagerEvents.Instance.RaisePreUpdate(Game(frame));
            // The frame that threw keeps SimHub's 50 and 24.
            Assert.Equal(new[] { 50.0, 24.0 }, new[] { frame.TyreTemperatureFrontLeft, frame.TyrePressureFrontLeft });
            pluginManager.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.LFwearM", 0.95);
            // Even with a valid reading back, no frame changes within one second, and all six
            // properties report that the plugin stopped.
            Assert.False(WaitFor(() => !50.0.Equals(frame.TyreTemperatureFrontLeft), () => Game(frame = Frame()), 1000));
            Assert.Equal(new object[] { false, false, false, Stopped, Stopped, Stopped }, new[] { "Substituting", "PressureSubstituting", "WearSubstituting", "SubstitutionStatus", "PressureStatus", "WearStatus" }.Select(Property));
        }
    }
}
