using System;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Holds each click behind the lag measured for the host's view of the barrel, and
    /// hands the clicks back once their hold has elapsed.
    /// </summary>
    internal sealed class ShotTimer<T>
    {
        private readonly TriggerQueue<T> _queue = new TriggerQueue<T>();
        internal readonly AimLagMeter Lag = new AimLagMeter();

        /// <summary>How many clicks are waiting.</summary>
        internal int Pending { get { return _queue.Count; } }

        /// <summary>
        /// Plans a click. Returns false when it should fire at once (no hold and nothing
        /// waiting ahead of it); otherwise queues it and returns true.
        /// </summary>
        internal bool Click(HostTimeline timeline, AimTrack track, double serverNow, double realNow, T item, out ClickPlan plan)
        {
            // With no track, the barrel is treated as not turning.
            float speed = track?.TurnSpeed(serverNow) ?? 0f;
            double lag = Lag.LagAt(timeline, speed);
            double inputLegs = timeline.InputLegs;
            double hold = ShotTiming.Hold(lag, inputLegs, timeline.SerializationRate);
            plan = new ClickPlan(hold, lag, speed, inputLegs, Lag.Count, timeline.Measured, timeline.Offset);
            // A click with no hold still queues behind waiting ones, so it cannot overtake them.
            if (hold < ShotTiming.MinHold && _queue.Count == 0) return false;
            // The hold is timed on the real clock, not the server clock.
            _queue.Enqueue(realNow, hold, item);
            return true;
        }

        internal bool TryTakeDue(double realNow, out T item, out double heldFor)
        {
            return _queue.TryTakeDue(realNow, out item, out heldFor);
        }

        internal bool TryTake(out T item)
        {
            return _queue.TryTake(out item);
        }
    }
}
