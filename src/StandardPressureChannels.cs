using System;
using GameReaderCommon;

namespace Caltavel.SimHub {
    /// <summary>Puts Caltavel's hot-pressure estimates where SimHub's own iRacing pressure properties are, in the unit SimHub already uses. iRacing fills those properties with the fixed cold pressure, so without this a dashboard never sees the estimate. A reading is rewritten only when nothing blocks the standard channels, an estimate is there and SimHub's pressure unit maps to kPa; otherwise the channels are released and Status says why.</summary>
    public sealed class StandardPressureChannels {
        // Exact psi-to-kPa factor.
        const double KpaPerPsi = 6.894757;
        /// <summary>
        /// Order matters: each name's index is the index of its value in the array handed to the
        /// writer, so the corners run FL, FR, RL, RR.
        /// </summary>
        public static readonly string[] Layout = {
            "TyrePressureFrontLeft", "TyrePressureFrontRight", "TyrePressureRearLeft", "TyrePressureRearRight"
        };
        readonly ChannelWriter writer;
        public string Error { get { return writer.Error; } }
        public string Status { get; private set; }
        public long Applied { get; private set; }

        public StandardPressureChannels() : this(Layout) { }
        internal StandardPressureChannels(string[] names) {
            writer = new ChannelWriter(names, "tyre pressures");
            Status = writer.Error ?? "Off";
        }

        // SimHub's unit as a kPa multiplier. An unrecognised unit refuses rather than risking a wrong-unit number. NaN = refuse.
        internal static double KpaPer(string unit) {
            if (String.Equals(unit, "Psi", StringComparison.OrdinalIgnoreCase)) return KpaPerPsi;
            if (String.Equals(unit, "Kpa", StringComparison.OrdinalIgnoreCase)) return 1;
            if (String.Equals(unit, "Bar", StringComparison.OrdinalIgnoreCase)) return 100;
            return Double.NaN;
        }

        /// <summary>
        /// hotKpa must hold at least four kPa values in that same corner order. A null data is
        /// turned into a reason before n is read, because Blocker receives it or "Off" is chosen.
        /// </summary>
        public bool Apply(GameData data, double[] hotKpa, string waiting, bool enabled) {
            var n = data != null ? data.NewData : null;
            // Runs before any early return, so the writer sees each new sample even when nothing
            // is written this tick.
            writer.Forget(n);
            var reason = Error ?? (enabled
                ? StandardTyreChannels.Blocker(data) ?? (hotKpa != null ? null : (waiting ?? "Waiting for a hot-pressure estimate"))
                : "Off");
            // Released even while switched off, so SimHub's own values come back.
            if (reason != null) { writer.Release(); Status = reason; return false; }
            var per = KpaPer(n.TyrePressureUnit);
            if (Double.IsNaN(per)) { writer.Release(); Status = "Unknown SimHub pressure unit " + n.TyrePressureUnit;
                                     return false; }
            // Rounded to 2 decimals after the kPa-to-unit division.
            var v = new double[4];
            // The unit is taken per call, so a unit change in SimHub takes effect on the next
            // sample. Example: 186.2 kPa in Psi is 186.2 / 6.894757 = 27.006..., which rounds to
            // 27.01.
            for (int i = 0; i < 4; i++) v[i] = Math.Round(hotKpa[i] / per, 2);
            writer.Write(n, v);
            Applied++;
            Status = "Replacing SimHub tyre pressures with Caltavel hot-pressure estimates";
            return true;
        }

        public void Release() { writer.Release(); }
        public double[] Corners(bool original) { return writer.Values(original, 4); }
    }
}
