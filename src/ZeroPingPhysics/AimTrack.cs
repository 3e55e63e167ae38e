using System;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// The last <see cref="Capacity"/> poses of one barrel as this client recorded them,
    /// and the last orientations the host reported for it, sampled by time. Matching the
    /// two measures how far the host's view of the barrel lags ours.
    /// </summary>
    internal sealed class AimTrack
    {
        /// <summary>
        /// Both histories are rings: each newest index is -1 when empty, and when full a new state
        /// overwrites the oldest.
        /// </summary>
        private const int Capacity = 128;

        /// <summary>How many host states are kept.</summary>
        private const int HostCapacity = 32;

        /// <summary>Width, in seconds, of the window of host states the lag is matched over.</summary>
        internal const double Window = 0.5;

        /// <summary>
        /// How fast, in degrees per second, the host's barrel must be turning across the
        /// window for its path to identify the lag. A barrel that barely moves looks the
        /// same at every lag, so below this nothing is measured.
        /// </summary>
        internal const float MinTurnSpeed = 40f;

        /// <summary>How many host states the window must contain before it is trusted.</summary>
        internal const int MinHostStates = 5;

        /// <summary>
        /// The largest share of the host's own turning the best lag may fail to explain.
        /// Past this, nothing is measured.
        /// </summary>
        internal const float MaxResidualShare = 0.25f;

        /// <summary>
        /// How many times better, in residual, the best lag must fit than the average of
        /// all lags tried for the matching to count as evidence at all.
        /// </summary>
        internal const float MinSharpness = 3f;

        private readonly double[] _time = new double[Capacity];
        private readonly Vector3[] _position = new Vector3[Capacity];
        private readonly Quaternion[] _rotation = new Quaternion[Capacity];
        private int _newest = -1;

        private readonly double[] _hostTime = new double[HostCapacity];
        private readonly Quaternion[] _hostRotation = new Quaternion[HostCapacity];
        private int _hostNewest = -1;

        /// <summary>
        /// Scratch for the window, sized to HostCapacity because the window never holds more host
        /// states than are kept.
        /// </summary>
        private readonly double[] _windowTime = new double[HostCapacity];
        private readonly Quaternion[] _windowRotation = new Quaternion[HostCapacity];
        private readonly Quaternion[] _windowOurs = new Quaternion[HostCapacity];
        private readonly Quaternion[] _windowOffset = new Quaternion[HostCapacity];

        /// <summary>
        /// The constant rotation between our record of the barrel and the host's, as fitted
        /// over the window that last measured a lag. <see cref="ShotLag"/> turns our version
        /// of the barrel by it.
        /// </summary>
        internal Quaternion HostOffset { get; private set; } = Quaternion.identity;

        internal int Count { get { return _count; } }
        private int _count;
        private int _hostCount;

        internal void Clear() { _newest = -1; _count = 0; ClearHost(); }

        /// <summary>Drops the host's states but keeps ours.</summary>
        internal void ClearHost() { _hostNewest = -1; _hostCount = 0; }

        /// <summary>
        /// Records one of this client's own states, in the client's time. A state no newer
        /// than the newest recorded one is ignored.
        /// </summary>
        internal void Record(double time, Vector3 position, Quaternion rotation)
        {
            // The clock jumped (a restart, a server change): nothing recorded is comparable.
            if (_count > 0 && time < _time[_newest] - 0.25) Clear();
            // Times must strictly increase so that Sample can walk back in order and every
            // interpolation span is positive. A state up to 0.25 s older than the newest is
            // dropped rather than clearing the history.
            if (_count > 0 && time <= _time[_newest]) return;
            _newest = (_newest + 1) % Capacity;
            _time[_newest] = time;
            _position[_newest] = position;
            _rotation[_newest] = rotation;
            if (_count < Capacity) _count++;
        }

        /// <summary>
        /// Records one of the host's reported states, in the client's time. A state no newer
        /// than the newest host state is dropped.
        /// </summary>
        internal void AddHost(double time, Quaternion rotation)
        {
            if (_hostCount > 0 && time <= _hostTime[_hostNewest]) return;
            _hostNewest = (_hostNewest + 1) % HostCapacity;
            _hostTime[_hostNewest] = time;
            _hostRotation[_hostNewest] = rotation;
            if (_hostCount < HostCapacity) _hostCount++;
        }

        /// <summary>
        /// Our pose at a time. Past the newest state it returns the newest; before the oldest it
        /// returns the oldest. Returns false only when nothing is recorded.
        /// </summary>
        internal bool Sample(double time, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (_count == 0) return false;
            int index = _newest;
            if (_count == 1 || time >= _time[index])
            {
                position = _position[index];
                rotation = _rotation[index];
                return true;
            }
            for (int i = 1; i < _count; i++)
            {
                int older = Older(index, Capacity);
                if (_time[older] <= time || i == _count - 1)
                {
                    double span = _time[index] - _time[older];
                    // Clamping keeps times before the oldest state at that state instead of
                    // extrapolating. Example: states at 1.00 and 1.02 with time 1.005 give blend
                    // 0.25.
                    float blend = span > 0.0 ? Mathf.Clamp01((float)((time - _time[older]) / span)) : 0f;
                    position = Vector3.Lerp(_position[older], _position[index], blend);
                    rotation = QMath.Slerp(_rotation[older], _rotation[index], blend);
                    return true;
                }
                index = older;
            }
            return false;
        }

        /// <summary>Our recorded orientation at a time, clamped to the recorded range.</summary>
        private Quaternion RotationAt(double time)
        {
            Quaternion rotation;
            Vector3 position;
            Sample(time, out position, out rotation);
            return rotation;
        }

        /// <summary>
        /// How fast our record of the barrel turned at a time, in degrees per second,
        /// over the preceding <see cref="TurnSpeedWindow"/>.
        /// </summary>
        internal float TurnSpeed(double time)
        {
            Quaternion now, past;
            Vector3 unused;
            // Net angle between two sampled poses, not path length. Example: 3 degrees over the
            // 0.06 s window is 50 deg/s.
            if (_count < 2 || !Sample(time, out unused, out now) || !Sample(time - TurnSpeedWindow, out unused, out past)) return 0f;
            return Quaternion.Angle(past, now) / (float)TurnSpeedWindow;
        }

        /// <summary>Width of the interval <see cref="TurnSpeed"/> turns over.</summary>
        internal const double TurnSpeedWindow = 0.06;

        /// <summary>
        /// The delay, within a range, at which our record of the barrel best explains the
        /// host's states over the last <see cref="Window"/>. Returns negative, with a
        /// reason, when there is too little of either path, the host is turning too slowly,
        /// the best fit leaves too much unexplained, no lag fits clearly better than the
        /// rest, or the best fit lies at an end of the range.
        ///
        /// The two paths may differ by a rotation that is constant over the window (the
        /// barrel is held differently); that offset is fitted at every lag tried.
        /// </summary>
        internal double WindowLag(double minLag, double maxLag, out float speed, out float residual, out string reason)
        {
            speed = 0f;
            residual = 1f;
            reason = null;
            if (_count < 2) { reason = "nothing recorded here yet"; return -1d; }

            int n = 0;
            if (_hostCount > 0)
            {
                double newest = _hostTime[_hostNewest];
                // Counts back from the newest host state while it lies within Window of it.
                for (int index = _hostNewest, i = 0; i < _hostCount && newest - _hostTime[index] <= Window; index = Older(index, HostCapacity), i++) n++;
            }
            if (n < MinHostStates) { reason = string.Format("{0} host states in the window", n); return -1d; }
            // Oldest state of the window, so the copy below runs in time order. Example: newest 2
            // and n 5 give (2 - 5 + 1 + 32) % 32 = 30.
            int first = (_hostNewest - n + 1 + HostCapacity) % HostCapacity;
            float turning = 0f;
            for (int i = 0; i < n; i++)
            {
                int index = (first + i) % HostCapacity;
                _windowTime[i] = _hostTime[index];
                _windowRotation[i] = _hostRotation[index];
                // Speed is path length over time. Example: 30 degrees summed across 0.4 s gives 75
                // deg/s.
                if (i > 0) turning += Quaternion.Angle(_windowRotation[i - 1], _windowRotation[i]);
            }
            double span = _windowTime[n - 1] - _windowTime[0];
            speed = span > 0.0 ? (float)(turning / span) : 0f;
            if (speed < MinTurnSpeed) { reason = string.Format("host turning {0:F0} deg/s", speed); return -1d; }

            // hostSpread is the cost of explaining the host's path by one constant rotation.
            // Residual divides the best lag's cost by it, so 1 means the lag explains nothing
            // beyond a fixed hold.
            Quaternion hostMean = Mean(_windowRotation, n);
            float hostSpread = 0f;
            for (int i = 0; i < n; i++)
            {
                float offset = Quaternion.Angle(hostMean, _windowRotation[i]);
                hostSpread += offset * offset;
            }

            // No lag may reach back past the oldest state we have recorded.
            double oldest = _time[(_newest - _count + 1 + Capacity) % Capacity];
            // The window's oldest state minus the lag must not fall before our oldest state. Both
            // histories are in the client's time, so the times compare directly.
            maxLag = Math.Min(maxLag, _windowTime[0] - oldest);
            if (maxLag <= minLag) { reason = string.Format("our record reaches back {0:F0} ms, ", (_time[_newest] - oldest) * 1000.0) + string.Format("{0:F0} ms + a lag needed", (_time[_newest] - _windowTime[0]) * 1000.0); return -1d; }

            double best = minLag;
            float bestCost = float.MaxValue;
            Quaternion bestOffset = Quaternion.identity;

            // Coarse pass over the whole range, summing every lag's cost to judge how much
            // the best one stands out; then a fine pass around the best.
            float runnerUpCost = 0f;
            int candidates = 0;
            // Coarse steps of 10 ms. The 1e-9 keeps the last step from being lost to
            // floating-point drift. Example: a 0 to 0.3 s range tries 31 lags.
            for (double lag = minLag; lag <= maxLag + 1e-9; lag += 0.01)
            {
                runnerUpCost += Consider(lag, n, ref best, ref bestCost, ref bestOffset);
                candidates++;
            }
            // Fine pass, ±10 ms in 2 ms steps. Its costs are left out of runnerUpCost, so
            // sharpness compares the coarse average with the refined best.
            double from = Math.Max(minLag, best - 0.01);
            double to = Math.Min(maxLag, best + 0.01);
            for (double lag = from; lag <= to + 1e-9; lag += 0.002)
                Consider(lag, n, ref best, ref bestCost, ref bestOffset);

            residual = hostSpread > 0f ? bestCost / hostSpread : 1f;
            if (residual > MaxResidualShare)
            {
                reason = string.Format("best fit at {0:F0} ms leaves {1:F0}% unexplained", best * 1000.0, residual * 100f);
                return -1d;
            }
            // The added 1% of hostSpread stops a near-zero best cost from passing by a negligible
            // margin. Example: hostSpread 1000 and best 20 need an average of at least 70.
            if (runnerUpCost / candidates < MinSharpness * bestCost + 0.01f * hostSpread)
            {
                reason = string.Format("every lag fits about as well (best {0:F0} ms)", best * 1000.0);
                return -1d;
            }
            // Up against the end of the range: the true lag may lie outside what was looked at.
            if (best <= minLag + 0.003 || best >= maxLag - 0.003)
            {
                reason = string.Format("best fit at the end of the range ({0:F0} ms of {1:F0}-{2:F0})", best * 1000.0, minLag * 1000.0, maxLag * 1000.0);
                return -1d;
            }

            // Kept for later shots, which are measured against this offset.
            HostOffset = bestOffset;
            return best;
        }

        /// <summary>
        /// One lag's pass: fits the offset relating our record, shifted by the lag, to the
        /// host's states in the window, and returns the sum of squared angles left over once
        /// our states are turned by it. Updates the best lag when this one fits better.
        /// </summary>
        private float Consider(double lag, int n, ref double best, ref float bestCost, ref Quaternion bestOffset)
        {
            for (int i = 0; i < n; i++)
            {
                // Our orientation when the host's state was taken, shifted back by the lag.
                _windowOurs[i] = RotationAt(_windowTime[i] - lag);
                // Each offset satisfies ours * offset = host. Their mean is the one rotation that
                // best relates the two paths at this lag.
                _windowOffset[i] = QMath.Inverse(_windowOurs[i]) * _windowRotation[i];
            }
            Quaternion offset = Mean(_windowOffset, n);
            float cost = 0f;
            for (int i = 0; i < n; i++)
            {
                float angle = Quaternion.Angle(_windowOurs[i] * offset, _windowRotation[i]);
                cost += angle * angle;
            }
            if (cost < bestCost) { bestCost = cost; best = lag; bestOffset = offset; }
            return cost;
        }

        /// <summary>
        /// Average of a cluster of rotations: the sign-aligned sum normalized. Works
        /// whenever the cluster is tighter than a hemisphere.
        /// </summary>
        private static Quaternion Mean(Quaternion[] rotations, int n)
        {
            // Needs n of at least 1, since rotations[0] is read.
            Quaternion first = rotations[0];
            float x = 0f, y = 0f, z = 0f, w = 0f;
            for (int i = 0; i < n; i++)
            {
                Quaternion q = rotations[i];
                // q and -q are the same rotation. Aligning signs to the first stops opposite signs
                // cancelling in the sum.
                float sign = q.x * first.x + q.y * first.y + q.z * first.z + q.w * first.w < 0f ? -1f : 1f;
                x += sign * q.x; y += sign * q.y; z += sign * q.z; w += sign * q.w;
            }
            float length = Mathf.Sqrt(x * x + y * y + z * z + w * w);
            return length < 1e-6f ? Quaternion.identity : new Quaternion(x / length, y / length, z / length, w / length);
        }

        /// <summary>
        /// The lag, within a range, at which our record of the barrel, turned by
        /// <see cref="HostOffset"/>, points the muzzle most nearly at the end point the host
        /// reported for a shot. Returns negative when no lag points within
        /// <paramref name="maxAngle"/>, the best lies at an end of the range, or the barrel
        /// was turning slower than <see cref="MinTurnSpeed"/>.
        /// </summary>
        internal double ShotLag(double fireTime, Vector3 endPoint, Vector3 muzzleOffset, Vector3 muzzleForward, double minLag, double maxLag, float maxAngle, out float angle, out float speed)
        {
            // smallest angular error from pointing the barrel where the host says the line went
            double best = -1d;
            angle = float.MaxValue;
            speed = 0f;
            Quaternion offset = HostOffset;
            // Steps of 2.5 ms. Sample fails only when nothing is recorded, so a failure ends the
            // search.
            for (double lag = minLag; lag <= maxLag + 1e-9; lag += 0.0025)
            {
                Vector3 position;
                Quaternion rotation;
                if (!Sample(fireTime - lag, out position, out rotation)) return -1d;
                // HostOffset turns our barrel into the host's way of holding it.
                Quaternion turned = rotation * offset;
                Vector3 direction = endPoint - (position + turned * muzzleOffset);
                // 0.25 is the squared distance, so anything within 0.5 units of the end point is
                // skipped.
                if (direction.sqrMagnitude < 0.25f) continue; // point-blank against the end point: the angle means nothing
                float off = Vector3.Angle(turned * muzzleForward, direction);
                if (off < angle) { angle = off; best = lag; }
            }
            // The edge margin is one search step.
            if (best < 0d || angle > maxAngle || best <= minLag + 0.0025 || best >= maxLag - 0.0025) return -1d;

            // How fast the barrel was swinging just after the shot at the matched lag.
            speed = TurnSpeed(fireTime - best + 0.03);
            if (speed < MinTurnSpeed) return -1d;
            return best;
        }

        private static int Older(int index, int capacity)
        {
            // Adding capacity first keeps the result non-negative, since C#'s % keeps a negative
            // dividend's sign: 0 becomes capacity - 1.
            return (index - 1 + capacity) % capacity;
        }
    }
}
