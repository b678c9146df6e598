using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Caltavel.SimHub;
using Caltavel.TelemetryAgent;
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Plugins;
using Xunit;

// The tests share the agent's port and PluginManagerEvents.Instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Caltavel.SimHub.Tests
{
    /// <summary>
    /// Joins the plugin as the example host does: the stand-in PluginManager, Init, the agent
    /// stand-in serving what a test writes, PreUpdate frames and End.
    /// </summary>
    public abstract class Host : IDisposable
    {
        protected static readonly string[] Corners = { "FL", "FR", "RL", "RR" };
        protected static readonly string[] Zones = { "Inner", "Middle", "Outer" };
        protected readonly PluginManager pluginManager = new PluginManager();
        protected CaltavelTyres plugin = new CaltavelTyres();
        private readonly string file = Path.GetTempFileName();
        private SnapshotServer agent;

        protected Host()
        {
            if (Directory.Exists("PluginsData")) { Directory.Delete("PluginsData", true); }
            pluginManager.SetPropertyValue("DataCorePlugin.GameRawData.Telemetry.LFwearM", 0.95);
        }

        /// <summary>
        /// Core 80, 82, 90, 88 °C; mean 10 below; zones core + 0, 1, 2; 186.2 kPa; tread 90, 89, 88, 87 %.
        /// </summary>
        protected static Dictionary<string, object> Estimates()
        {
            double[] core = { 80, 82, 90, 88 };
            Dictionary<string, object> properties = new Dictionary<string, object> { { "Ready", true }, { "NoModel", false } };
            for (int c = 0; c < 4; c++)
            {
                properties[Corners[c] + ".CoreC"] = core[c];
                properties[Corners[c] + ".MeanC"] = core[c] - 10;
                properties[Corners[c] + ".HotPressureKpa"] = 186.2;
                properties[Corners[c] + ".TreadEstPct"] = 90.0 - c;
                for (int z = 0; z < 3; z++)
                {
                    properties[Corners[c] + ".Core." + Zones[z] + ".C"] = core[c] + z;
                    properties[Corners[c] + "." + Zones[z] + ".Valid"] = true;
                    properties[Corners[c] + "." + Zones[z] + ".C"] = core[c] - 10 + z;
                }
            }
            return properties;
        }

        protected void Serve(Dictionary<string, object> properties, int schema = 1)
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(new { schema, properties }));
            if (agent == null) { agent = new SnapshotServer(file); agent.Start(); }
        }

        protected void StopAgent()
        {
            if (agent != null) { agent.Dispose(); }
            agent = null;
        }

        /// <summary>
        /// A frame as SimHub holds it: 50 in every temperature channel, 24 in every pressure channel
        /// and the given wear in every wear channel.
        /// </summary>
        protected static StatusDataBase Frame(string temperatureUnit = "Celsius", string pressureUnit = "Kpa", double wear = 95)
        {
            StatusDataBase frame = new StatusDataBase { TemperatureUnit = temperatureUnit, TyrePressureUnit = pressureUnit };
            foreach (string name in StandardTyreChannels.Layout()) { typeof(StatusDataBase).GetProperty(name).SetValue(frame, 50.0); }
            foreach (string name in StandardPressureChannels.Layout) { typeof(StatusDataBase).GetProperty(name).SetValue(frame, 24.0); }
            foreach (string name in StandardWearChannels.Layout) { typeof(StatusDataBase).GetProperty(name).SetValue(frame, wear); }
            return frame;
        }

        protected static GameData Game(StatusDataBase frame, string game = "IRacing")
        {
            return new GameData { GameName = game, GameRunning = true, NewData = frame };
        }

        protected object Property(string name) { return pluginManager.GetPropertyValue("CaltavelTyres." + name); }

        /// <summary>
        /// Raises a frame from frames (when given) every 50 ms until condition holds or ms pass.
        /// </summary>
        protected static bool WaitFor(Func<bool> condition, Func<GameData> frames = null, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                if (frames != null) { PluginManagerEvents.Instance.RaisePreUpdate(frames()); }
                if (condition()) { return true; }
                if (watch.ElapsedMilliseconds > ms) { return false; }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Fresh frames like sample until all three writers replace; returns the last frame.
        /// </summary>
        protected StatusDataBase Substituting(Func<StatusDataBase> sample)
        {
            StatusDataBase last = null;
            Assert.True(WaitFor(() => true.Equals(Property("Substituting")) && true.Equals(Property("PressureSubstituting")) && true.Equals(Property("WearSubstituting")), () => Game(last = sample())));
            return last;
        }

        public void Dispose()
        {
            if (plugin.PluginManager != null) { plugin.End(pluginManager); }
            StopAgent();
            File.Delete(file);
        }
    }
}
