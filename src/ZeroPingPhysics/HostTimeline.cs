using System;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// How our simulation relates to the host's, as measured rather than assumed.
///
/// The predictor steps on our own clock and the host's state arrives stamped with
/// the host's. The offset between the clocks is measured from the stamps we receive,
/// and is forgotten when the host changes.
/// </summary>
internal sealed class HostTimeline
{
    /// <summary>The rate the host serialises at, at least one per second.</summary>
    internal int SerializationRate { get; private set; } = 1;

    internal int PingMs { get; private set; }
    internal int HostPingMs { get; private set; }

    /// <summary>How many times the host has changed.</summary>
    internal int Generation { get; private set; }

    /// <summary>Takes the current host, pings and serialisation rate.</summary>
    internal void SetConnection(int hostActor, int pingMs, int hostPingMs, int serializationRate)
    {
        // _host starts at int.MinValue, so the first call counts as a change and Generation
        // becomes 1.
        if (hostActor != _host) // a new host keeps no clock of a previous host
        {
            _host = hostActor;
            _stamps.Clear();
            Generation++;
        }
        PingMs             = pingMs;
        HostPingMs         = hostPingMs;
        // At least 1, so SendInterval never divides by zero.
        SerializationRate  = Math.Max(1, serializationRate);
    }

    /// <summary>Our half of the round trip plus the host's, in seconds.</summary>
    internal double InputLegs  => HostClock.InputLegs(PingMs, HostPingMs);

    /// <summary>
    /// The time the host's state is dated on, expressed in our own clock's terms.
    /// </summary>
    internal double ToLocal(double hostStamp) => hostStamp + Offset;

    /// <summary>How late a host state is believed to arrive, in seconds.</summary>
    internal double Delay      => HostClock.Delay(PingMs, HostPingMs, SerializationRate);

    /// <summary>The wait between two host states, in seconds.</summary>
    internal double SendInterval => 1d / SerializationRate;
    internal bool Measured => _stamps.Ready;

    /// <summary>
    /// Zero until eight readings exist; then it tracks the smallest gap.
    /// </summary>
    internal double Offset => _stamps.Offset(InputLegs);

    /// <summary>
    /// Records when one send was made and when it arrived.
    /// </summary>
    internal void Observe(double receivedAt, double sentAt)
    {
        _stamps.Add(receivedAt, sentAt);
    }

    // --------------------------------------------------- our own step clock

    private int    _host      = int.MinValue;
    /// <summary>
    /// Negative infinity makes the first frame take serverNow unchanged.
    /// </summary>
    private double _stepTime  = double.NegativeInfinity;
    private int    _stepFrame = int.MinValue;

    /// <summary>
    /// The time of our current physics step.
    /// </summary>
    internal double StepTime => _stepTime;

    /// <summary>The stamp for this step; the first tick of a frame takes the
    /// server's clock, later ticks in the same frame add their step.</summary>
    internal double BeginStep(double serverNow, int frame, double dt)
    {
        if (frame != _stepFrame)
        {
            _stepFrame = frame;
            // The game's clock restarting has to restart ours too, or every host state
            // after it measures against a moment long ago.
            _stepTime = serverNow < _stepTime - MaxResyncBack
                ? serverNow
                : Math.Max(serverNow, _stepTime + MinStepSpacing);
        }
        else
        {
            // The server clock does not advance within a frame. Three ticks of 0.02 stamp t,
            // t+0.02 and t+0.04.
            _stepTime += dt;
        }
        return _stepTime;
    }

    private const double MinStepSpacing   = 0.0001;

    /// <summary>
    /// How far back the server's clock may sit before it is taken to have restarted
    /// rather than to have drifted slightly.
    /// </summary>
    internal const double MaxResyncBack = 0.25d;

    private readonly ClockOffset _stamps = new();
}
