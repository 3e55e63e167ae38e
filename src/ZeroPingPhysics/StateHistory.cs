/*
 * Keeps a ring buffer of a body's recent states on the client's clock and answers questions about
 * its past. Record appends states in strictly increasing time and clears everything when the time
 * falls more than 0.25 s behind the newest. Sample blends the two states around a time.
 * BestMatchDelay searches back for the state whose position is nearest a given one. Shift moves
 * every kept state by the same deltas. Sample, BestMatchDelay and Shift all walk back from _newest
 * over _count slots, so they rely on Record keeping the times increasing from oldest to newest.
 */
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Rotation, position, velocities and held state of a body over its last
    /// <see cref="Capacity"/> recorded states, sampled by time.
    /// </summary>
    internal sealed class StateHistory
    {
        private const int Capacity = 160;

        private readonly double[] _time = new double[Capacity];
        private readonly Vector3[] _position = new Vector3[Capacity];
        private readonly Quaternion[] _rotation = new Quaternion[Capacity];
        private readonly Vector3[] _velocity = new Vector3[Capacity];
        private readonly Vector3[] _angularVelocity = new Vector3[Capacity];
        private readonly bool[] _springHeld = new bool[Capacity];
        private readonly Vector3[] _holdOffset = new Vector3[Capacity];
        /// <summary>
        /// Slot of the newest state, or -1 when empty; after 160 records each new one overwrites
        /// the oldest, and _count stays at 160.
        /// </summary>
        private int _newest = -1;

        internal int Count { get { return _count; } }
        private int _count;

        internal void Clear() { _newest = -1; _count = 0; }

        /// <summary>Records a state at a time on the client's own clock.</summary>
        internal void Record(double time, in BodyState state, bool springHeld, Vector3 holdOffset)
        {
            // The clock jumped (a restart, a server change): nothing recorded is comparable.
            if (_count > 0 && time < _time[_newest] - 0.25) Clear();
            // A state no newer than the newest recorded one is ignored.
            if (_count > 0 && time <= _time[_newest]) return;
            _newest = (_newest + 1) % Capacity;
            _time[_newest] = time;
            _position[_newest] = state.Position;
            _rotation[_newest] = state.Rotation;
            _velocity[_newest] = state.Velocity;
            _angularVelocity[_newest] = state.AngularVelocity;
            _springHeld[_newest] = springHeld;
            _holdOffset[_newest] = holdOffset;
            if (_count < Capacity) _count++;
        }

        /// <summary>State at a time, clamped to the recorded range off either end.</summary>
        internal bool Sample(double time, out Entry entry)
        {
            entry = default(Entry);
            if (_count == 0) return false;
            int index = _newest;
            // A time at or past the newest state returns that state as it is, with no
            // extrapolation.
            if (_count == 1 || time >= _time[index])
            {
                entry = At(index);
                return true;
            }
            for (int i = 1; i < _count; i++)
            {
                int older = (index - 1 + Capacity) % Capacity;
                // Stops at the first state at or before the time. If the walk reaches the oldest
                // pair without finding one, the time lies before everything recorded, the blend
                // clamps to 0 and the oldest state is returned. Example: with states at 1.0 and
                // 1.1, time 1.04 gives blend 0.4.
                if (_time[older] <= time || i == _count - 1)
                {
                    double span = _time[index] - _time[older];
                    float blend = span > 0.0 ? (float)((time - _time[older]) / span) : 0f;
                    blend = Mathf.Clamp01(blend);
                    // A held flag cannot be blended, so it is taken from whichever neighbour is
                    // nearer in time: the older one when blend is below 0.5.
                    entry = new Entry(
                        new BodyState(
                            Vector3.Lerp(_position[older], _position[index], blend),
                            QMath.Slerp(_rotation[older], _rotation[index], blend),
                            Vector3.Lerp(_velocity[older], _velocity[index], blend),
                            Vector3.Lerp(_angularVelocity[older], _angularVelocity[index], blend)),
                        blend < 0.5f ? _springHeld[older] : _springHeld[index],
                        Vector3.Lerp(_holdOffset[older], _holdOffset[index], blend));
                    return true;
                }
                index = older;
            }
            return false;
        }

        private Entry At(int index)
        {
            return new Entry(
                new BodyState(_position[index], _rotation[index], _velocity[index], _angularVelocity[index]),
                _springHeld[index],
                _holdOffset[index]);
        }

        /// <summary>
        /// How long before <paramref name="time"/>, at most <paramref name="maxDelay"/>, the
        /// recorded position came closest to <paramref name="position"/>; negative when no
        /// recorded state falls in that range.
        /// </summary>
        internal double BestMatchDelay(double time, Vector3 position, double maxDelay)
        {
            double best = -1.0;
            float bestDistance = float.MaxValue;
            int index = _newest;
            for (int i = 0; i < _count; i++)
            {
                double delay = time - _time[index];
                // States are visited newest first, so the delay only grows; once it passes
                // maxDelay, no older state can qualify. States newer than the time give a negative
                // delay and are skipped without ending the walk.
                if (delay > maxDelay) break;
                float distance = (_position[index] - position).sqrMagnitude;
                // The strict comparison keeps the first state found on a tie, which is the smaller
                // delay.
                if (delay >= 0.0 && distance < bestDistance) { bestDistance = distance; best = delay; }
                index = (index - 1 + Capacity) % Capacity;
            }
            return best;
        }

        /// <summary>Moves every recorded state by a delta.</summary>
        internal void Shift(Vector3 positionDelta, Quaternion rotationDelta, Vector3 velocityDelta, Vector3 angularVelocityDelta)
        {
            int index = _newest;
            for (int i = 0; i < _count; i++)
            {
                _position[index] += positionDelta;
                // The rotation delta multiplies from the left, so it turns each recorded rotation
                // in world space. Positions and velocities are simply offset.
                _rotation[index] = rotationDelta * _rotation[index];
                _velocity[index] += velocityDelta;
                _angularVelocity[index] += angularVelocityDelta;
                index = (index - 1 + Capacity) % Capacity;
            }
        }

        internal readonly struct Entry
        {
            internal readonly BodyState State;
            internal readonly bool SpringHeld;
            internal readonly Vector3 HoldOffset;

            internal Entry(BodyState state, bool springHeld, Vector3 holdOffset)
            {
                State = state;
                SpringHeld = springHeld;
                HoldOffset = holdOffset;
            }
        }
    }
}
