using System;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// How late the host's state is believed to arrive.
/// </summary>
internal static class HostClock
{
    /// <summary>The greatest delay, in seconds, that is measured.</summary>
    internal const double MaxMeasuredDelay = 1d;

    /// <summary>The greatest delay, in seconds, that is applied.</summary>
    internal const double MaxAppliedDelay = 0.6;

    /// <summary>The input legs plus one send interval, capped at <see cref="MaxAppliedDelay"/>.</summary>
    internal static double Delay(int ourPingMs, int hostPingMs, int serializationRate)
        => Math.Min(MaxAppliedDelay, InputLegs(ourPingMs, hostPingMs) + 1d / Math.Max(1, serializationRate));

    /// <summary>
    /// Our half of the round trip plus the host's, in seconds. Without a host ping,
    /// our own counts twice.
    /// </summary>
    internal static double InputLegs(int ourPingMs, int hostPingMs)
        => (hostPingMs > 0 ? ourPingMs + hostPingMs : 2 * ourPingMs) / 2000d;
}
