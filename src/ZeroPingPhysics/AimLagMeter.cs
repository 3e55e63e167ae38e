using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Per-prop measured aim lag: stateless about the prop (the caller keeps the per-prop ring and
/// measurement), this owns the per-observer estimate and when to invalidate the blend. Kept out
/// of HostCopy so it stays testable without Unity.
/// </summary>
internal sealed class AimLagMeter {
    /// <summary>
    /// Starts at 0, so a timeline still at generation 0 counts as already followed and nothing is
    /// cleared.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Negative infinity means no quiet window.
    /// </summary>
    private double _quietUntil = double.NegativeInfinity;
    private readonly LagEstimate _lag = new();

    internal int Count => _lag.Count;

    /// <summary>A host state arrived: while the spring holds, feed the ring and measure.</summary>
    internal AimLagReading OnHostState(HostTimeline timeline, AimTrack track, double hostTime,
        Quaternion hostRotation, bool springHeld) {
        // Nothing is measured unless the spring holds the body.
        if (!springHeld) return default;
        Follow(timeline);
        if (!timeline.Measured) return new AimLagReading(AimLagReading.Outcome.ClockNotTimed, -1, 0, 0, 0, null);
        if (hostTime < _quietUntil) {
            // Inside the quiet window after a shot, the host ring is emptied so no window spans
            // the kick.
            track.ClearHost();
            return new AimLagReading(AimLagReading.Outcome.Kicking, -1, 0, 0, 0, null);
        }

        track.AddHost(hostTime, hostRotation);
        var legs = timeline.InputLegs;
        // The search is bounded by the input legs' minimum and maximum lag.
        var lag = track.WindowLag(ShotTiming.MinLag(legs), ShotTiming.MaxLag(legs),
            out var best, out var runner, out var rejection);
        // A negative lag means no match. The rejection says why, and the estimate is left
        // untouched.
        if (lag < 0) {
            return new AimLagReading(AimLagReading.Outcome.None, -1, 0, 0, 0, rejection);
        }

        _lag.Add(lag, best);
        return new AimLagReading(AimLagReading.Outcome.Measured, lag, best, runner,
            Quaternion.Angle(Quaternion.identity, track.HostOffset), null);
    }

    /// <summary>A host shot fired (<paramref name="hostStamp"/> in host time): invalidate the rings and quiet measuring past the kick.</summary>
    internal void OnHostFired(HostTimeline timeline, double hostStamp) {
        // Follow comes first, so a generation change's reset can't wipe the quiet window set
        // below. Max means an older stamp never shortens a later window.
        Follow(timeline);
        // the host kicks the spring when it fires, and for a while after, so rotation measured
        // from the kick onward is the recoil (and the minigun spool's build) rather than aim;
        // anything reaching back past the kick would read as that recoil too
        _quietUntil = System.Math.Max(_quietUntil, timeline.ToLocal(hostStamp) + ShotTiming.RecoilSettle);
    }

    /// <summary>The estimate at <paramref name="speed"/>.</summary>
    internal double LagAt(HostTimeline timeline, float speed) {
        Follow(timeline);
        return _lag.ValueAt(speed);
    }

    private void Follow(HostTimeline timeline) {
        // A new timeline generation drops the estimate and the quiet window, because lags measured
        // against the old clock no longer apply.
        if (timeline.Generation == _generation) return;
        _generation = timeline.Generation;
        _lag.Clear();
        _quietUntil = double.NegativeInfinity;
    }
}
