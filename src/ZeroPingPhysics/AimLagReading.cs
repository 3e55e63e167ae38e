namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// What the status line says about the aim: whether the lag between the host's barrel
    /// and ours was measured, and if so how fast the host was turning and how well the
    /// lag explained it.
    /// </summary>
    internal readonly struct AimLagReading
    {
        /// <summary>What came of the attempt to measure the aim lag.</summary>
        internal enum Outcome
        {
            /// <summary>
            /// Describe gives this outcome an empty fragment, since only the outcomes with a case
            /// of their own produce text.
            /// </summary>
            NotSpringHeld,
            /// <summary>Not measured: the host's clock has not been timed yet.</summary>
            ClockNotTimed,
            /// <summary>Not measured: the host's gun is still kicking.</summary>
            Kicking,
            /// <summary>Nothing was measured; <see cref="Reason"/> says why.</summary>
            None,
            /// <summary>A lag was measured.</summary>
            Measured,
        }

        /// <summary>
        /// Lag, Speed, Residual and HostOffsetAngle carry meaning only for Measured, and Reason
        /// only for None.
        /// </summary>
        internal readonly Outcome Result;

        /// <summary>Seconds, when <see cref="Result"/> is <see cref="Outcome.Measured"/>.</summary>
        internal readonly double Lag;
        /// <summary>How fast the host's barrel was turning, in degrees per second.</summary>
        internal readonly float Speed;
        /// <summary>Share of the host's turning the measured lag left unexplained.</summary>
        internal readonly float Residual;
        /// <summary>How many degrees the host's barrel is held off ours.</summary>
        internal readonly float HostOffsetAngle;
        /// <summary>Why there is no lag estimate, for the diagnostic.</summary>
        internal readonly string Reason;

        /// <summary>
        /// Lag defaults to -1 so an unmeasured reading reads as negative, like the lag values
        /// elsewhere.
        /// </summary>
        internal AimLagReading(Outcome result, double lag = -1d, float speed = 0f, float residual = 0f, float hostOffsetAngle = 0f, string reason = null)
        {
            Result = result;
            Lag = lag;
            Speed = speed;
            Residual = residual;
            HostOffsetAngle = hostOffsetAngle;
            Reason = reason;
        }

        /// <summary>
        /// The reading as a fragment of the status line: either the measured lag, speed,
        /// unexplained share and host offset, or why nothing was measured.
        /// </summary>
        internal string Describe()
        {
            switch (Result)
            {
                case Outcome.ClockNotTimed: return ", aim lag: not measured, still timing the host's clock";
                case Outcome.Kicking: return ", aim lag: not measured, the host's gun is still kicking";
                case Outcome.None: return ", aim lag: none (" + Reason + ")";
                case Outcome.Measured:
                    // Seconds and shares are scaled for display: Lag 0.085 and Residual 0.12 print
                    // as "85 ms" and "12%".
                    return string.Format(", aim lag {0:F0} ms at {1:F0} deg/s ({2:F0}% unexplained, host held {3:F1} deg off ours)",
                        Lag * 1000d, Speed, Residual * 100f, HostOffsetAngle);
                default: return "";
            }
        }
    }
}
