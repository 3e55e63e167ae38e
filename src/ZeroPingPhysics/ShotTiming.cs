using System;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// How long a click is held before its shot goes out, and the range a shot's lag
    /// may plausibly be measured in.
    /// </summary>
    internal static class ShotTiming
    {
        /// <summary>The longest a click is ever held, in seconds.</summary>
        internal const double MaxHold = 0.30;

        /// <summary>Hold this close to zero is treated as immediate rather than paced.</summary>
        internal const double MinHold = 0.005;

        /// <summary>How long, in seconds, the barrel is given to settle after recoil.</summary>
        internal const double RecoilSettle = 0.6;

        /// <summary>How far below the input's trip to the host a lag may still be measured.</summary>
        internal const double LegsSlack = 0.015;

        /// <summary>
        /// How long to hold a click: the measured lag less the input's own trip to the host,
        /// or one send interval when nothing was measured, clamped to [0, <see cref="MaxHold"/>].
        /// </summary>
        internal static double Hold(double lag, double inputLegs, int serializationRate)
        {
            // The click itself takes inputLegs to reach the host, so only the rest of the lag is
            // held. Example: lag 0.12 with legs 0.05 holds 0.07 s. Unmeasured at rate 10 holds 0.1
            // s. Max(1, …) guards a zero rate.
            double overLag = lag >= 0.0 ? lag - inputLegs : 1.0 / Math.Max(1, serializationRate);
            // A lag shorter than the input's trip would give a negative hold, so it is clamped to
            // zero.
            return Math.Max(0.0, Math.Min(MaxHold, overLag));
        }

        /// <summary>The least a shot's lag can plausibly be measured as.</summary>
        internal static double MinLag(double inputLegs) { return Math.Max(0.0, inputLegs - LegsSlack); }

        /// <summary>The most a shot's lag can plausibly be measured as.</summary>
        internal static double MaxLag(double inputLegs) { return inputLegs + MaxHold; }

        /// <summary>Whether a measured lag lies within the plausible range.</summary>
        internal static bool Plausible(double lag, double inputLegs) { return lag >= MinLag(inputLegs) && lag <= MaxLag(inputLegs); }
    }

    /// <summary>What was decided for one click, kept for the held-fire status line.</summary>
    internal readonly struct ClickPlan
    {
        internal readonly double Hold;
        internal readonly double Lag;
        internal readonly float Speed;
        internal readonly double InputLegs;
        internal readonly int Samples;
        internal readonly bool ClockMeasured;
        internal readonly double ClockOffset;

        internal ClickPlan(double hold, double lag, float speed, double inputLegs, int samples, bool clockMeasured, double clockOffset)
        {
            Hold = hold;
            Lag = lag;
            Speed = speed;
            InputLegs = inputLegs;
            Samples = samples;
            ClockMeasured = clockMeasured;
            ClockOffset = clockOffset;
        }

        /// <summary>
        /// recoil only adds a suffix to the line. The clock offset is negated for display, and
        /// {0:+0;-0} always shows its sign.
        /// </summary>
        internal string Describe(bool recoil)
        {
            return string.Format(
                "trigger held {0:F0} ms: turning at {1:F0} deg/s, host gun ",
                Hold * 1000.0, Speed) +
                (Lag >= 0.0
                    ? string.Format("{0:F0} ms behind ours (median of the nearest {1} of {2})", Lag * 1000.0, Math.Min(Samples, LagEstimate.Nearest), Samples)
                    : "not measured yet, assuming one send interval") +
                string.Format(
                ", input reaches the host in {0:F0} ms, ", InputLegs * 1000.0) +
                (ClockMeasured
                    ? string.Format("host clock {0:+0;-0} ms against ours", -ClockOffset * 1000.0)
                    : "host clock not timed yet") +
                (recoil ? ", recoil applied here" : "");
        }
    }
}
