using System;
using System.Collections.Generic;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Clicks waiting for their hold to elapse, taken out in the order they were made.
    /// </summary>
    internal sealed class TriggerQueue<T>
    {
        private readonly Queue<Pending> _pending = new Queue<Pending>();
        private double _lastClick;
        private double _lastDue;

        internal int Count { get { return _pending.Count; } }

        /// <summary>Returns the due time assigned to this click.</summary>
        internal double Enqueue(double now, double hold, T item)
        {
            // _lastClick and _lastDue matter only while clicks are pending. A click into an empty
            // queue is due after its own hold.
            double due = now + hold;
            if (_pending.Count > 0)
            {
                // Never due before the previous click, and at least as far after it as it
                // was clicked, so the clicks keep their order and their spacing.
                due = Math.Max(due, _lastDue + (now - _lastClick));
            }
            _pending.Enqueue(new Pending(now, due, item));
            _lastClick = now;
            _lastDue = due;
            return due;
        }

        /// <summary>Takes the next click whose delay has elapsed, with <paramref name="heldFor"/> being how long it sat waiting.</summary>
        internal bool TryTakeDue(double now, out T item, out double heldFor)
        {
            // Only the head is checked. With now never decreasing, dues never decrease along the
            // queue.
            if (_pending.Count > 0 && _pending.Peek().Due <= now)
            {
                Pending pending = _pending.Dequeue();
                item = pending.Item;
                // heldFor counts from the click, so it includes any time the click waited past its
                // due.
                heldFor = now - pending.Click;
                return true;
            }
            item = default(T);
            heldFor = 0.0;
            return false;
        }

        /// <summary>
        /// Takes the next click whether or not its hold has elapsed.
        /// </summary>
        internal bool TryTake(out T item)
        {
            if (_pending.Count > 0)
            {
                item = _pending.Dequeue().Item;
                return true;
            }
            item = default(T);
            return false;
        }

        private readonly struct Pending
        {
            internal readonly double Click;
            internal readonly double Due;
            internal readonly T Item;

            internal Pending(double click, double due, T item)
            {
                Click = click;
                Due = due;
                Item = item;
            }
        }
    }
}
