using System;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Recent lag readings (seconds) with the host turn speed each was measured at, and
    /// what lag they amount to now: a median, so that no single reading decides it.
    /// </summary>
    internal sealed class LagEstimate
    {
        /// <summary>How many of the newest readings are kept.</summary>
        internal const int Capacity = 31;

        /// <summary>
        /// How many readings, nearest in turn speed, the median is taken over when the
        /// speed is known (see <see cref="ValueAt"/>).
        /// </summary>
        internal const int Nearest = 5;

        /// <summary>How many readings it takes before an estimate is reported at all.</summary>
        internal const int MinSamples = 3;

        /// <summary>
        /// Turn speed, in degrees per second, from which readings are picked by how near
        /// their speed is; slower speeds count as this one.
        /// </summary>
        internal const float TurnSpeedAnchor = 40f;

        /// <summary>
        /// Ring of readings. _next is the slot written next, and when full a new reading overwrites
        /// the oldest.
        /// </summary>
        private readonly double[] _samples = new double[Capacity];
        private readonly float[] _speeds = new float[Capacity];
        private int _next;
        private int _count;

        // Scratch buffers, kept to avoid allocating on every call.
        private readonly double[] _sorted = new double[Capacity];
        private readonly float[] _distance = new float[Capacity];
        private readonly int[] _order = new int[Capacity];

        internal int Count { get { return _count; } }

        internal void Clear() { _next = 0; _count = 0; }

        internal void Add(double lag, float speed)
        {
            if (lag < 0.0) return; // nothing was measured this round
            _samples[_next] = lag;
            _speeds[_next] = speed;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity) _count++;
        }

        /// <summary>The median of every kept reading, or negative until enough have been taken.</summary>
        internal double Value { get { return ValueAt(0f); } }

        /// <summary>
        /// The lag estimate for a host turning at <paramref name="speed"/> degrees per second.
        /// Below <see cref="TurnSpeedAnchor"/>, or with no more than <see cref="Nearest"/>
        /// readings, it is the median of every reading; otherwise the median of the
        /// <see cref="Nearest"/> readings whose speed is closest, on a logarithmic scale.
        /// Negative until <see cref="MinSamples"/> readings have been taken.
        /// </summary>
        internal double ValueAt(float speed)
        {
            if (_count < MinSamples) return -1.0;
            int count;
            // Below the anchor, or with too few readings to pick from, every kept reading counts.
            if (speed < TurnSpeedAnchor || _count <= Nearest)
            {
                Array.Copy(_samples, _sorted, _count);
                count = _count;
            }
            else
            {
                // nearest in the logarithm of the speed
                for (int i = 0; i < _count; i++)
                {
                    _order[i] = i;
                    // Speeds below the anchor count as the anchor. Log distance makes ratios
                    // equal: 80 vs 160 is as far apart as 40 vs 80 (ln 2 ≈ 0.69). The speed here
                    // is at least the anchor, so the division is never by zero.
                    _distance[i] = Mathf.Abs(Mathf.Log(Mathf.Max(_speeds[i], TurnSpeedAnchor) / speed));
                }
                // Sorting the distances carries _order along, leaving the nearest readings'
                // indices first.
                Array.Sort(_distance, _order, 0, _count);
                for (int i = 0; i < Nearest; i++) _sorted[i] = _samples[_order[i]];
                count = Nearest;
            }
            Array.Sort(_sorted, 0, count);
            int middle = count / 2;
            // With an even count the median is the mean of the middle two. Example: 0.08, 0.09,
            // 0.11 and 0.12 give 0.10.
            return count % 2 == 1 ? _sorted[middle] : (_sorted[middle - 1] + _sorted[middle]) / 2.0;
        }
    }
}
