/*
 * Polls a local HTTP endpoint every half second for a JSON tyre snapshot and publishes each value
 * as a SimHub property, falling back to a registered default when no snapshot exists or the last
 * one is over two seconds old. On every SimHub pre-update it can overwrite the game frame's
 * standard tyre temperature channels with the model's core or surface readings. It passes hot
 * pressure and tread estimates to separate pressure and wear helpers. ChannelWriter writes those
 * channels through reflected property accessors and restores the game's own values when
 * substitution stops. A lock orders these writes against shutdown, and any exception during an
 * update faults the plugin and releases every channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;

namespace Caltavel.SimHub
{
    /// <summary>
    /// Settings persisted under the key "CaltavelTyresSettings"; a new instance replaces the
    /// standard channels and uses core temperatures.
    /// </summary>
    public sealed class CaltavelTyresSettings
    {
        public CaltavelTyresSettings()
        {
            ReplaceStandardChannels = true;
            Temperatures = TemperatureSource.Core;
        }

        public TemperatureSource Temperatures { get; set; }

        public bool ReplaceStandardChannels { get; set; }

        /// <summary>
        /// Defaults to false. The report is only written while substitution is wanted, so turning
        /// substitution off also stops the file.
        /// </summary>
        public bool WriteDiagnostics { get; set; }
    }

    [PluginDescription("ML tyre core and surface temperatures from the Zalratro Telemetry Agent")]
    [PluginAuthor("Zalratro")]
    [PluginName("Caltavel Tyres")]
    public sealed class CaltavelTyres : IPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Corner order matches StandardTyreChannels.CornerNames, so index i means the same wheel
        /// in every array here.
        /// </summary>
        private static readonly string[] Corners = { "FL", "FR", "RL", "RR" };
        private static readonly string[] Zones = { "Inner", "Middle", "Outer" };
        private static readonly string ReportPath = Path.Combine(Path.GetTempPath(), "Caltavel-SimHub-channels.json");
        /// <summary>
        /// Filled only by Register during Init. Poll copies exactly this key set, so each snapshot
        /// carries one entry per registered property.
        /// </summary>
        private readonly Dictionary<string, object> defaults = new Dictionary<string, object>();
        private readonly StandardTyreChannels channels = new StandardTyreChannels();
        private readonly StandardPressureChannels pressures = new StandardPressureChannels();
        private readonly StandardWearChannels wear = new StandardWearChannels();
        /// <summary>
        /// Serialises all channel writes and releases between the update handler and End.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// These volatile fields are written on the timer or update threads and read lock-free
        /// wherever the properties are queried.
        /// </summary>
        private volatile string pressureStatus = "Off";
        private volatile string wearStatus = "Off";
        private HttpClient http;
        private Timer timer;
        /// <summary>
        /// Set to 1 while a poll is in flight, so overlapping timer ticks skip instead of stacking
        /// requests.
        /// </summary>
        private int polling;
        private volatile bool stopped;
        /// <summary>
        /// Replaced as a whole object, never mutated, so readers only need one volatile read to get
        /// a consistent set of values.
        /// </summary>
        private volatile Snapshot snapshot;
        private volatile bool substituting;
        private volatile bool pressureSubstituting;
        private volatile bool wearSubstituting;
        /// <summary>
        /// Nothing in this class sets this back to false, so after one failed update the plugin
        /// stays inert until it is reloaded.
        /// </summary>
        private volatile bool faulted;
        /// <summary>
        /// Kept only so the diagnostics report can show the model pressures next to the raw and
        /// written ones.
        /// </summary>
        private volatile double[] hotKpa;
        private long lastReport;

        public PluginManager PluginManager { get; set; }

        public CaltavelTyresSettings Settings { get; private set; }

        public string SubstitutionStatus { get { return faulted ? "Stopped after an error; restart SimHub" : channels.Status; } }

        public string PressureStatus { get { return faulted ? "Stopped after an error; restart SimHub" : pressureStatus; } }

        public string WearStatus { get { return faulted ? "Stopped after an error; restart SimHub" : wearStatus; } }

        public void Init(PluginManager pluginManager)
        {
            PluginManager = pluginManager;
            stopped = false;
            Settings = this.ReadCommonSettings("CaltavelTyresSettings", () => new CaltavelTyresSettings());
            // Each Register call both records the offline default and attaches a live property
            // that reads the current snapshot.
            Register("Status", "Zalratro Telemetry Agent output disconnected");
            Register("StatusShort", "AGENT OUTPUT OFFLINE");
            Register("Ready", false);
            Register("NoModel", false);
            Register("Car", "");
            Register("ModelVersion", "");
            Register("Confidence", "Limited");
            Register("Source", "ML predicted surface temperature");
            Register("AgeSeconds", null);
            Register("FrontRearC", null);
            Register("LeftRightC", null);
            Register("FrontRearText", "—");
            Register("LeftRightText", "—");
            foreach (string corner in Corners)
            {
                Register(corner + ".MeanC", null);
                Register(corner + ".MeanText", "—");
                Register(corner + ".CoreC", null);
                foreach (string zone in Zones)
                {
                    Register(corner + ".Core." + zone + ".C", null);
                }
                Register(corner + ".HotPressureKpa", null);
                Register(corner + ".HotPressurePsi", null);
                Register(corner + ".TreadEstPct", null);
                Register(corner + ".TreadEstText", "—");
                Register(corner + ".TrendCPerSecond", null);
                Register(corner + ".TrendText", "Trend pending");
                foreach (string zone in Zones)
                {
                    string prefix = corner + "." + zone + ".";
                    Register(prefix + "Valid", false);
                    // Numeric zone fields default to null so dashboards can tell "no data" apart
                    // from a real zero.
                    foreach (string suffix in new[] { "C", "LowC", "HighC", "ErrorC", "Coverage", "Sessions" })
                    {
                        Register(prefix + suffix, null);
                    }
                    Register(prefix + "Text", "—");
                    Register(prefix + "Range", "Unavailable");
                    Register(prefix + "Color", "#FF28313D");
                }
            }
            // These read plugin fields directly rather than the snapshot, so they stay meaningful
            // while the agent is offline.
            this.AttachDelegate("Substituting", () => substituting);
            this.AttachDelegate("SubstitutionEnabled", () => Settings.ReplaceStandardChannels);
            this.AttachDelegate("SubstitutionStatus", () => SubstitutionStatus);
            this.AttachDelegate("PressureSubstituting", () => pressureSubstituting);
            this.AttachDelegate("PressureStatus", () => PressureStatus);
            this.AttachDelegate("WearSubstituting", () => wearSubstituting);
            this.AttachDelegate("WearStatus", () => WearStatus);
            // Subscribed before the timer starts; until the first poll lands, Fresh returns null
            // and the channels get the waiting path.
            PluginManagerEvents.Instance.PreUpdate += OnPreUpdate;
            // No proxy and no redirects keep requests on the loopback address. A one-second
            // timeout and a 64 KiB cap bound each poll.
            http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });
            http.Timeout = TimeSpan.FromMilliseconds(1000);
            http.MaxResponseContentBufferSize = 65536;
            // Started last because Poll enumerates defaults; the dictionary must be complete
            // before the first tick at time zero.
            timer = new Timer(Poll, null, 0, 500);
        }

        private void Register(string name, object fallback)
        {
            defaults[name] = fallback;
            this.AttachDelegate(name, () => Read(name));
        }

        /// <summary>
        /// Age is in seconds: timestamp ticks divided by Stopwatch.Frequency. A snapshot taken 2.5
        /// s ago yields null, so every reader sees defaults again.
        /// </summary>
        private Snapshot Fresh()
        {
            Snapshot current = snapshot;
            return stopped || current == null || (double)(Stopwatch.GetTimestamp() - current.At) / Stopwatch.Frequency > 2 ? null : current;
        }

        /// <summary>
        /// Falls back to the registered default both when the snapshot is stale and when it lacks
        /// the name.
        /// </summary>
        private object Read(string name)
        {
            Snapshot current = Fresh();
            if (current == null) { return defaults[name]; }
            object value;
            return current.Values.TryGetValue(name, out value) ? value : defaults[name];
        }

        /// <summary>
        /// Runs on SimHub's update thread for each frame, before SimHub reads the game data, so
        /// injected values replace the frame's own.
        /// </summary>
        private void OnPreUpdate(object sender, PreUpdateEventArgs e)
        {
            try
            {
                Snapshot current = Fresh();
                // The Surface or Core readings were built once per poll, so choosing between them
                // costs nothing per frame.
                TyreReadings readings = current == null ? null : Settings.Temperatures == TemperatureSource.Core ? current.Core : current.Surface;
                bool wanted = Settings.ReplaceStandardChannels && !faulted && !stopped;
                // All three writers run under one lock so End cannot release channels halfway
                // through a frame's substitution.
                lock (gate) { substituting = channels.Apply(e.GameData, readings, wanted); UpdatePressure(e.GameData, current, wanted); UpdateWear(e.GameData, current, wanted); }
                if (wanted) { if (Settings.WriteDiagnostics) { Report(e.GameData); } }
            }
            catch (Exception)
            {
                // Any failure marks the plugin faulted and tries to hand every channel back to the
                // game. A failure during that release is ignored.
                faulted = true;
                substituting = false;
                pressureSubstituting = false;
                wearSubstituting = false;
                try { lock (gate) { channels.Release(); pressures.Release(); wear.Release(); } }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// A null state tells the pressure helper an estimate is available. Otherwise the message
        /// explains why SimHub's own pressure remains.
        /// </summary>
        private void UpdatePressure(GameData data, Snapshot current, bool enabled)
        {
            double[] hot = HotPressures(current);
            hotKpa = hot;
            string state = current == null ? "Waiting for the Zalratro Telemetry Agent" : hot == null ? "No pressure estimate for this car yet; SimHub's cold pressure is shown" : null;
            pressureSubstituting = pressures.Apply(data, hot, state, enabled);
            pressureStatus = pressures.Status;
        }

        private void UpdateWear(GameData data, Snapshot current, bool enabled)
        {
            // The raw front-left wear value is fetched only while the wear helper has not yet
            // settled its scale, and NaN is passed once it has.
            double rawFront = wear.Learnt == StandardWearChannels.Scale.Unknown ? RawWearFrontLeft() : double.NaN;
            wearSubstituting = wear.Apply(data, Treads(current), rawFront, enabled);
            wearStatus = current == null ? "Waiting for the Zalratro Telemetry Agent" : wear.Status;
        }

        private double RawWearFrontLeft()
        {
            // Non-numeric or missing values become NaN rather than an exception.
            double? value = Number(PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.LFwearM"));
            return value.HasValue ? value.Value : double.NaN;
        }

        /// <summary>
        /// Unlike HotPressures, each corner may independently be null here.
        /// </summary>
        private static double?[] Treads(Snapshot current)
        {
            if (current == null) { return null; }
            double?[] result = new double?[4];
            for (int i = 0; i < 4; i++)
            {
                object value;
                result[i] = current.Values.TryGetValue(Corners[i] + ".TreadEstPct", out value) ? Number(value) : null;
            }
            return result;
        }

        /// <summary>
        /// All-or-nothing: if any corner's pressure is missing or not positive, the whole array is
        /// null and no corner is substituted.
        /// </summary>
        private static double[] HotPressures(Snapshot current)
        {
            if (current == null) { return null; }
            double[] result = new double[4];
            for (int i = 0; i < 4; i++)
            {
                object value;
                double? kpa = current.Values.TryGetValue(Corners[i] + ".HotPressureKpa", out value) ? Number(value) : null;
                if (kpa == null || kpa.Value <= 0) { return null; }
                result[i] = kpa.Value;
            }
            return result;
        }


        /// <summary>
        /// Each setter persists immediately, so a change survives a crash before End runs.
        /// </summary>
        public void SetReplaceStandardChannels(bool on) { Settings.ReplaceStandardChannels = on; this.SaveCommonSettings("CaltavelTyresSettings", Settings); }
        public void SetTemperatures(TemperatureSource source) { Settings.Temperatures = source; this.SaveCommonSettings("CaltavelTyresSettings", Settings); }
        public void SetWriteDiagnostics(bool on) { Settings.WriteDiagnostics = on; this.SaveCommonSettings("CaltavelTyresSettings", Settings); }

        /// <summary>
        /// Collects the raw game values, the values read through other plugins' properties, and
        /// what the writers stored and injected, into one indented JSON document.
        /// </summary>
        private void Report(GameData data)
        {
            long now = Stopwatch.GetTimestamp();
            // Throttles to one report per second of Stopwatch time. lastReport starts at 0, so the
            // first call always writes.
            if (now - lastReport < Stopwatch.Frequency) { return; }
            lastReport = now;
            Dictionary<string, object> rawTemperature = new Dictionary<string, object>();
            Dictionary<string, object> simHubTemperature = new Dictionary<string, object>();
            Dictionary<string, object> rawPressure = new Dictionary<string, object>();
            Dictionary<string, object> simHubPressure = new Dictionary<string, object>();
            for (int i = 0; i < 4; i++)
            {
                rawTemperature[Corners[i]] = PluginManager.GetPropertyValue("DataCorePlugin.GameData.TyreTemperature" + StandardTyreChannels.CornerNames[i]);
                simHubTemperature[Corners[i]] = PluginManager.GetPropertyValue("LovelyPlugin.TeamLINQ.Tyres.Temp" + Corners[i]);
                rawPressure[Corners[i]] = PluginManager.GetPropertyValue("DataCorePlugin.GameData.TyrePressure" + StandardTyreChannels.CornerNames[i]);
                simHubPressure[Corners[i]] = PluginManager.GetPropertyValue("LovelyPlugin.TeamLINQ.Tyres.Pressure" + Corners[i]);
            }
            string json = JsonConvert.SerializeObject(new { at = DateTime.UtcNow, status = SubstitutionStatus, replacing = substituting, applied = channels.Applied, game = data == null ? null : data.GameName, temperatureUnit = data == null || data.NewData == null ? null : data.NewData.TemperatureUnit, rawC = channels.Corners(false), writtenC = channels.Corners(true), rawTemperature, simHubTemperature, pressures = new
            {
                status = PressureStatus,
                replacing = pressureSubstituting,
                pressureUnit = data == null || data.NewData == null ? null : data.NewData.TyrePressureUnit,
                modelKpa = hotKpa,
                rawKpa = pressures.Corners(false),
                writtenKpa = pressures.Corners(true),
                rawPressure,
                simHubPressure
            }, wear = new
            {
                status = WearStatus,
                replacing = wearSubstituting,
                basis = wear.Learnt.ToString(),
                rawPercent = wear.Corners(false),
                writtenPercent = wear.Corners(true),
                rawFrontLeftM = PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.LFwearM")
            } }, Formatting.Indented);
            // The file write is queued to the thread pool so disk I/O never stalls the update
            // thread. Write errors are discarded.
            ThreadPool.QueueUserWorkItem(_ => { try { File.WriteAllText(ReportPath, json); } catch (Exception) { } });
        }

        /// <summary>
        /// Called by the timer. As async void, the body after the first await continues on a pool
        /// thread, and each exception is caught here.
        /// </summary>
        private async void Poll(object unused)
        {
            // Interlocked.Exchange returns the old flag, so only the caller that flips 0 to 1
            // proceeds. The finally block always clears it.
            if (stopped || Interlocked.Exchange(ref polling, 1) != 0) { return; }
            try
            {
                string body = await http.GetStringAsync("http://127.0.0.1:18741/snapshot").ConfigureAwait(false);
                JObject root = JObject.Parse(body);
                // A wrong schema or missing properties object leaves the previous snapshot in
                // place, and it ages out after two seconds.
                if ((int?)root["schema"] != 1 || root["properties"] as JObject == null) { return; }
                JObject properties = (JObject)root["properties"];
                Dictionary<string, object> values = new Dictionary<string, object>();
                // Non-scalar or absent properties take the registered default, so later lookups by
                // registered name never miss.
                foreach (string name in defaults.Keys)
                {
                    JValue value = properties[name] as JValue;
                    values[name] = value == null ? defaults[name] : value.Value;
                }
                // Checked again after the await, so a poll finishing after End cannot republish
                // data.
                if (!stopped) { snapshot = new Snapshot { Values = values, Surface = ReadingsFrom(values, false), Core = ReadingsFrom(values, true), At = Stopwatch.GetTimestamp() }; }
            }
            catch (Exception) { snapshot = null; }
            finally { Interlocked.Exchange(ref polling, 0); }
        }

        /// <summary>
        /// Returns null while the model is not ready, and an Unavailable marker when it reports no
        /// model. Either way the tyre channel writer writes zeros.
        /// </summary>
        private static TyreReadings ReadingsFrom(Dictionary<string, object> v, bool core)
        {
            if (!(v["Ready"] is bool) || !(bool)v["Ready"]) { return v["NoModel"] is bool && (bool)v["NoModel"] ? TyreReadings.Unavailable() : null; }
            TyreReadings r = new TyreReadings();
            bool any = false;
            for (int c = 0; c < 4; c++)
            {
                r.Corners[c] = Number(v[Corners[c] + (core ? ".CoreC" : ".MeanC")]);
                any |= r.Corners[c].HasValue;
                for (int z = 0; z < 3; z++)
                {
                    string prefix = Corners[c] + "." + Zones[z] + ".";
                    object valid = v[prefix + "Valid"];
                    // Core zones are taken as given. Surface zones are used only when the zone's
                    // Valid flag is exactly true.
                    r.Zones[c * 3 + z] = core ? Number(v[Corners[c] + ".Core." + Zones[z] + ".C"]) : valid is bool && (bool)valid ? Number(v[prefix + "C"]) : null;
                }
            }
            // Core readings with no corner at all are treated as no model. Surface readings are
            // returned as built, and Complete decides later.
            return core && !any ? TyreReadings.Unavailable() : r;
        }

        /// <summary>
        /// Booleans and strings are rejected before conversion, so "true" or text never becomes 1
        /// or a parse result. NaN and infinity map to null.
        /// </summary>
        private static double? Number(object value)
        {
            if (value == null || value is bool || value is string) { return null; }
            double result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsNaN(result) || double.IsInfinity(result) ? (double?)null : result;
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager) { return new SettingsControl(this); }
        public string LeftMenuTitle { get { return "Caltavel Tyres"; } }
        public ImageSource PictureIcon
        {
            get
            {
                CombinedGeometry geometry = new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(new System.Windows.Point(12, 12), 11, 11), new EllipseGeometry(new System.Windows.Point(12, 12), 5, 5));
                DrawingImage image = new DrawingImage(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(200, 204, 210)), null, geometry));
                // Freezing makes the drawing immutable, so WPF may use it from threads other than
                // the one that built it.
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Setting stopped first makes Fresh return null and stops Poll at once. Channels are then
        /// released under the lock, and only after that are settings saved and the timer and client
        /// disposed.
        /// </summary>
        public void End(PluginManager pluginManager)
        {
            stopped = true;
            PluginManagerEvents.Instance.PreUpdate -= OnPreUpdate;
            lock (gate) { channels.Release(); pressures.Release(); wear.Release(); substituting = false; pressureSubstituting = false; wearSubstituting = false; }
            this.SaveCommonSettings("CaltavelTyresSettings", Settings);
            if (timer != null) { timer.Dispose(); }
            if (http != null) { http.Dispose(); }
            snapshot = null;
        }

        /// <summary>
        /// At is a Stopwatch timestamp and is compared only with other Stopwatch timestamps in
        /// Fresh.
        /// </summary>
        private sealed class Snapshot
        {
            public Dictionary<string, object> Values;
            public TyreReadings Surface;
            public TyreReadings Core;
            public long At;
        }
    }

    /// <summary>
    /// Zones is indexed corner * 3 + zone. For example, the rear-right outer zone is 3 * 3 + 2 =
    /// 11.
    /// </summary>
    public sealed class TyreReadings
    {
        public bool NoModel { get; private set; }
        public readonly double?[] Corners = new double?[4];
        public readonly double?[] Zones = new double?[12];
        public static TyreReadings Unavailable() { return new TyreReadings { NoModel = true }; }
        /// <summary>
        /// Only the four corner values count. Missing zones are allowed and written as 0 later.
        /// </summary>
        public bool Complete { get { foreach (double? v in Corners) { if (!v.HasValue || double.IsNaN(v.Value) || double.IsInfinity(v.Value)) { return false; } } return true; } }
    }


/// <summary>
/// Records the game's value and the injected value for each named double property on the frame it
/// last wrote, so Release can restore only values the game has not since overwritten.
/// </summary>
internal sealed class ChannelWriter
{
    private readonly Channel[] channels;
    private StatusDataBase target;
    public string Error { get; private set; }

    /// <summary>
    /// Stops at the first property that is missing, not a double, or lacks a getter or setter, and
    /// sets Error. Callers check Error before writing.
    /// </summary>
    public ChannelWriter(string[] names, string what)
    {
        channels = new Channel[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            PropertyInfo property = typeof(StatusDataBase).GetProperty(names[i], BindingFlags.Instance | BindingFlags.Public);
            MethodInfo getter = property == null ? null : property.GetGetMethod();
            // Passing true accepts a non-public setter, which still gives write access when only
            // the getter is public.
            MethodInfo setter = property == null ? null : property.GetSetMethod(true);
            if (getter == null || setter == null || property.PropertyType != typeof(double))
            {
                Error = "This SimHub version has no writable " + names[i] + "; SimHub's " + what + " are left unchanged";
                return;
            }
            channels[i] = new Channel
            {
                Get = (Func<StatusDataBase, double>)Delegate.CreateDelegate(typeof(Func<StatusDataBase, double>), getter),
                Set = (Action<StatusDataBase, double>)Delegate.CreateDelegate(typeof(Action<StatusDataBase, double>), setter)
            };
        }
    }

    /// <summary>
    /// A new frame object means the previous one is no longer tracked, so nothing is restored into
    /// it later.
    /// </summary>
    public void Forget(StatusDataBase frame) { if (!ReferenceEquals(target, frame)) { target = null; } }
    public bool Carries(StatusDataBase frame) { return frame != null && ReferenceEquals(target, frame); }

    public void Write(StatusDataBase frame, double[] values)
    {
        Forget(frame);
        for (int i = 0; i < channels.Length; i++)
        {
            Channel channel = channels[i];
            double current = channel.Get(frame);
            // Original is refreshed on a new frame or when the game has changed the value. If the
            // frame read 85, we wrote 90 and it still reads 90, Original stays 85. If it now reads
            // 86, Original becomes 86.
            if (target == null || current != channel.Injected) { channel.Original = current; }
            channel.Set(frame, values[i]);
            channel.Injected = values[i];
        }
        target = frame;
    }

    /// <summary>
    /// Restores only channels still holding the injected value, so a fresh value the game has
    /// written since is kept.
    /// </summary>
    public void Release()
    {
        if (target == null) { return; }
        foreach (Channel channel in channels) { if (channel.Get(target) == channel.Injected) { channel.Set(target, channel.Original); } }
        target = null;
    }

    /// <summary>
    /// Reads the first count channels. For the tyre layout, count 4 gives just the corner
    /// temperatures.
    /// </summary>
    public double[] Values(bool original, int count)
    {
        if (target == null || Error != null) { return null; }
        double[] result = new double[count];
        for (int i = 0; i < count; i++) { result[i] = original ? channels[i].Original : channels[i].Injected; }
        return result;
    }

    private sealed class Channel { public Func<StatusDataBase, double> Get; public Action<StatusDataBase, double> Set; public double Original; public double Injected; }
}
    public sealed class StandardTyreChannels
    {
        public static readonly string[] CornerNames = { "FrontLeft", "FrontRight", "RearLeft", "RearRight" };
        public static readonly string[] ZoneNames = { "Inner", "Middle", "Outer" };
        private readonly ChannelWriter writer;

        /// <summary>
        /// Index 0 to 3 are the corners, 4 to 15 the zones at 4 + corner * 3 + zone, and 16 to 18
        /// the average, minimum and maximum. For example, RearLeftMiddle sits at 4 + 2 * 3 + 1 =
        /// 11.
        /// </summary>
        public static string[] Layout()
        {
            string[] result = new string[19];
            for (int c = 0; c < 4; c++)
            {
                result[c] = "TyreTemperature" + CornerNames[c];
                for (int z = 0; z < 3; z++) { result[4 + c * 3 + z] = "TyreTemperature" + CornerNames[c] + ZoneNames[z]; }
            }
            result[16] = "TyresTemperatureAvg"; result[17] = "TyresTemperatureMin"; result[18] = "TyresTemperatureMax";
            return result;
        }

        public string Error { get { return writer.Error; } }
        public string Status { get; private set; }
        public long Applied { get; private set; }
        public StandardTyreChannels() : this(Layout()) { }

        internal StandardTyreChannels(string[] names)
        {
            writer = new ChannelWriter(names, "tyre channels");
            Status = writer.Error ?? "Off";
        }

        /// <summary>
        /// Returns true only when real estimates were written. Blocked states release the channels
        /// and return false.
        /// </summary>
        public bool Apply(GameData data, TyreReadings readings, bool enabled)
        {
            StatusDataBase status = data == null ? null : data.NewData;
            writer.Forget(status);
            string blocker = Error ?? (enabled ? Blocker(data) : "Off");
            if (blocker != null) { writer.Release(); Status = blocker; return false; }
            // With substitution allowed but no complete readings, all 19 channels are forced to 0
            // instead of showing the game's own values.
            if (readings == null || !readings.Complete)
            {
                writer.Write(status, new double[19]);
                Status = (readings != null && readings.NoModel ? "No Caltavel model for this car"
                    : "Waiting for Caltavel estimates for all four tyres") + "; SimHub tyre temperatures read 0";
                return false;
            }
            writer.Write(status, Values(readings, status.TemperatureUnit));
            Applied++;
            Status = "Replacing SimHub tyre temperatures with Caltavel estimates";
            return true;
        }

        public void Release() { writer.Release(); }

        public double[] Corners(bool original) { return writer.Values(original, 4); }

        /// <summary>
        /// Requires a running, unpaused game matching the one name it accepts. Spectating, replays
        /// and menus also block substitution so another car's data is never overwritten.
        /// </summary>
        internal static string Blocker(GameData data)
        {
            if (data == null || data.NewData == null || !data.GameRunning || !string.Equals(data.GameName, "IRacing", StringComparison.OrdinalIgnoreCase)) { return "Waiting for iRacing"; }
            return data.NewData.Spectating || data.GameReplay || data.GameInMenu ? "Waiting for your own car on track" : null;
        }

        private static double[] Values(TyreReadings r, string unit)
        {
            double[] v = new double[19];
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            for (int c = 0; c < 4; c++)
            {
                double corner = ToUnit(r.Corners[c].Value, unit);
                v[c] = corner; sum += corner; min = Math.Min(min, corner); max = Math.Max(max, corner);
                for (int z = 0; z < 3; z++)
                {
                    double? zone = r.Zones[c * 3 + z];
                    // A missing or non-finite zone is written as 0, while the corners are already
                    // known finite through Complete.
                    v[4 + c * 3 + z] = !zone.HasValue || double.IsNaN(zone.Value) || double.IsInfinity(zone.Value) ? 0 : ToUnit(zone.Value, unit);
                }
            }
            // The average always divides by four, which holds because Complete guarantees all four
            // corners.
            v[16] = sum / 4; v[17] = min; v[18] = max;
            return v;
        }

        /// <summary>
        /// Converts to the frame's unit. For example, 90 °C becomes 90 * 9 / 5 + 32 = 194 °F or
        /// 363.15 K. Any other unit string leaves Celsius.
        /// </summary>
        private static double ToUnit(double celsius, string unit)
        {
            return string.Equals(unit, "Fahrenheit", StringComparison.OrdinalIgnoreCase) ? celsius * 9 / 5 + 32 : string.Equals(unit, "Kelvin", StringComparison.OrdinalIgnoreCase) ? celsius + 273.15 : celsius;
        }
    }
}
