using System;
using GameReaderCommon;

namespace Caltavel.SimHub {
    /// <summary>Puts Caltavel's tread estimate where SimHub's own iRacing wear properties are, so a dashboard that reads TyreWearFrontLeft shows the estimate instead of iRacing's pit-box value, which holds between stops. SimHub's wear channels use their own scale, so the scale is learnt once against iRacing's own reading and refused when the fit is ambiguous.</summary>
    public sealed class StandardWearChannels {
        public static readonly string[] Layout = {
            "TyreWearFrontLeft", "TyreWearFrontRight", "TyreWearRearLeft", "TyreWearRearRight",
            "TyresWearAvg", "TyresWearMin", "TyresWearMax" };

        readonly ChannelWriter writer;
        public string Error { get { return writer.Error; } }
        public string Status { get; private set; }
        public Scale Learnt { get; private set; }
        public long Applied { get; private set; }

        public enum Scale { Unknown, RemainingPercent, WornPercent, RemainingFraction, WornFraction }

        public StandardWearChannels() : this(Layout) { }
        internal StandardWearChannels(string[] names) {
            writer = new ChannelWriter(names, "tyre wear");
            Status = writer.Error ?? "Off";
        }

        // One paired reading fixes the scale. Refuses when no candidate fits within tolerance, or when more than one does.
        public static Scale Learn(double simhub, double raw) {
            const double tol = 0.006;
            if (Double.IsNaN(simhub) || Double.IsInfinity(simhub) || Double.IsNaN(raw) || raw < 0 || raw > 1)
                return Scale.Unknown;
            // Percent candidates get a tolerance of 0.6 and fraction candidates 0.006, so both
            // allow the same relative slack. Example: raw 0.5 makes 50 fit both percent forms and
            // 0.5 fit both fraction forms, so n is 2 and the scale stays Unknown.
            bool remainingPercent = Math.Abs(simhub - raw * 100) < 0.6;
            bool wornPercent = Math.Abs(simhub - (100 - raw * 100)) < 0.6;
            bool remainingFraction = Math.Abs(simhub - raw) < tol;
            bool wornFraction = Math.Abs(simhub - (1 - raw)) < tol;
            int n = (remainingPercent ? 1 : 0) + (wornPercent ? 1 : 0) + (remainingFraction ? 1 : 0) + (wornFraction ? 1 : 0);
            // Zero matches or an ambiguous reading leaves the scale Unknown, and a later sample
            // tries again.
            if (n != 1) return Scale.Unknown;
            if (remainingPercent) return Scale.RemainingPercent;
            if (wornPercent) return Scale.WornPercent;
            return remainingFraction ? Scale.RemainingFraction : Scale.WornFraction;
        }

        /// <summary>
        /// Unknown and RemainingPercent both pass the value through as is. Example: 82.5 %
        /// remaining becomes 17.5 on WornPercent and 0.175 on WornFraction.
        /// </summary>
        public static double ToScale(double remainingPct, Scale scale) {
            if (scale == Scale.WornPercent) return 100 - remainingPct;
            if (scale == Scale.RemainingFraction) return remainingPct / 100;
            if (scale == Scale.WornFraction) return 1 - remainingPct / 100;
            return remainingPct;
        }

        public bool Apply(GameData data, double?[] remainingPct, double rawFrontLeft, bool enabled) {
            var n = data != null ? data.NewData : null;
            writer.Forget(n);
            // The scale is learnt only from a sample that SimHub did not carry over from this plugin's own write.
            var reason = Error ?? (!enabled ? "Off" : StandardTyreChannels.Blocker(data));
            // Once learnt, the scale is kept for the life of this instance, and no code here sets
            // it back to Unknown.
            if (reason == null && Learnt == Scale.Unknown && !writer.Carries(n))
                Learnt = Learn(n.TyreWearFrontLeft, rawFrontLeft);
            if (reason == null) reason = Learnt == Scale.Unknown
                ? "Learning SimHub's tyre-wear scale from iRacing's own reading"
                : (Complete(remainingPct) ? null
                   : "Waiting for tread estimates for all four tyres (a set seen fitted new, or read at a pit entry)");
            if (reason != null) { writer.Release(); Status = reason; return false; }
            // Each corner on SimHub's scale, rounded to 2 decimals on the percent scales and 4 on the fraction scales; then average, minimum and maximum.
            var v = new double[7];
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i < 4; i++) {
                // Value is safe to read only because Complete has just passed all four entries.
                v[i] = Math.Round(ToScale(remainingPct[i].Value, Learnt),
                    Learnt == Scale.RemainingFraction || Learnt == Scale.WornFraction ? 4 : 2);
                sum += v[i];
                if (v[i] < min) min = v[i];
                if (v[i] > max) max = v[i];
            }
            // Average, minimum and maximum come from the rounded corners, so they match what the
            // four corner channels show.
            v[4] = sum / 4;
            v[5] = min;
            v[6] = max;
            writer.Write(n, v);
            Applied++;
            Status = "Replacing SimHub tyre wear with Caltavel tread estimates";
            return true;
        }

        static bool Complete(double?[] v) {
            if (v == null || v.Length != 4) return false;
            // Any corner that is missing, NaN or outside 0–100 holds back all four, so the
            // channels are never partly replaced.
            foreach (var r in v) if (!r.HasValue || Double.IsNaN(r.Value) || r.Value < 0 || r.Value > 100) return false;
            return true;
        }

        public void Release() { writer.Release(); }
        public double[] Corners(bool original) { return writer.Values(original, 4); }
    }
}
