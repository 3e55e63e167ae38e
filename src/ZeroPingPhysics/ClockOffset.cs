using System;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// The measured offset between the host's clock and ours.
///
/// Each reading is the gap between when a state arrived and when it was sent. The
/// smallest gap is the least delayed message, so the offset is that gap less the
/// input legs.
/// </summary>
internal sealed class ClockOffset
{
    /// <summary>How many readings are held.</summary>
    internal int Count => _count;

    /// <summary>True once enough readings exist to use.</summary>
    internal bool Ready => _count >= MinSamples;

    /// <summary>Forgets every reading.</summary>
    internal void Clear()
    {
        // The gaps are left in place; _count alone bounds what is read.
        _next  = 0;
        _count = 0;
    }

    internal void Add(double receivedAt, double sentAt)
    {
        _gaps[_next] = receivedAt - sentAt;
        // A ring of 64: once full, each reading overwrites the oldest.
        _next        = (_next + 1) % Capacity;
        if (_count < Capacity) { _count++; }
    }

    /// <summary>
    /// The smallest gap held, less the input legs; zero until <see cref="Ready"/>.
    /// </summary>
    internal double Offset(double inputLegs)
    {
        if (!Ready) return 0;
        double floor = double.MaxValue;
        // Only a minimum is taken, so the ring's order does not matter.
        for (int i = 0; i < _count; i++) floor = Math.Min(floor, _gaps[i]);

        // A smallest gap of 0.15 s with 0.05 s of input legs gives an offset of 0.10 s.
        return floor - inputLegs;
    }

    internal const int Capacity   = 64;
    internal const int MinSamples = 8;

    private readonly double[] _gaps = new double[Capacity];
    private int _next, _count;
}
