// Stand-in for UnityEngine.Rigidbody: not simulated. It holds what is set; position and rotation
// are its transform's. The Add* methods gather the velocity changes their ForceMode gives (at the
// mass and inertia of the moment), and the engine's fixed step joins them to the velocities after
// FixedUpdate; a non-kinematic body slow enough then falls asleep. A force, or a non-zero velocity
// set on it, wakes it.
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public partial class Rigidbody : Component
    {
        // Unity's default Physics.sleepThreshold: the kinetic energy per unit mass below which a body sleeps.
        private const float SleepThreshold = 0.005f;
        private bool _sleeping;
        private Vector3 _linearVelocity, _angularVelocity, _addedVelocity, _addedSpin;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public Vector3 linearVelocity
        {
            get => _linearVelocity;
            set { _linearVelocity = value; if (value != Vector3.zero) _sleeping = false; }
        }

        public Vector3 angularVelocity
        {
            get => _angularVelocity;
            set { _angularVelocity = value; if (value != Vector3.zero) _sleeping = false; }
        }

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public Vector3 worldCenterOfMass => position + rotation * centerOfMass;

        public bool IsSleeping() => _sleeping;
        public void WakeUp() => _sleeping = false;

        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rotation) => this.rotation = rotation;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            _addedVelocity += Change(force, mode, mass);
            _sleeping = false;
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        // The torque is taken into the inertia tensor's frame, divided per axis, and turned back.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Quaternion frame = rotation * inertiaTensorRotation;
            Vector3 local = Quaternion.Inverse(frame) * torque;
            Vector3 inertia = mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange ? Vector3.one : inertiaTensor;
            local = new Vector3(local.x / inertia.x, local.y / inertia.y, local.z / inertia.z);
            _addedSpin += frame * Change(local, mode, 1f);
            _sleeping = false;
        }

        // The engine's fixed step, after FixedUpdate: the gathered changes join the velocities of
        // non-kinematic bodies, which then fall asleep below the sleep threshold. The plainest
        // reading of it: half the squared speed plus half the squared angular speed, as if the
        // inertia per unit mass were one.
        internal static void Simulate()
        {
            foreach (Rigidbody rb in Object.Live.OfType<Rigidbody>())
            {
                if (!rb.isKinematic)
                {
                    rb._linearVelocity += rb._addedVelocity;
                    rb._angularVelocity += rb._addedSpin;
                    float energy = 0.5f * (rb._linearVelocity.sqrMagnitude + rb._angularVelocity.sqrMagnitude);
                    if (energy < SleepThreshold) rb._sleeping = true;
                }
                rb._addedVelocity = rb._addedSpin = Vector3.zero;
            }
        }

        private static Vector3 Change(Vector3 amount, ForceMode mode, float mass) => mode switch
        {
            ForceMode.Force => amount * (Time.fixedDeltaTime / mass),
            ForceMode.Acceleration => amount * Time.fixedDeltaTime,
            ForceMode.Impulse => amount / mass,
            _ => amount,
        };
    }
}
