// Stand-in for UnityEngine.Physics, Collision, ContactPoint and LayerMask. Nothing is simulated:
// ignored pairs are kept as data, queries are answered from the colliders' shapes, and contacts
// are what a test reports with ReportContact.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        // The stand-in has no named layers, and Unity gives "" for an unnamed one.
        public static string LayerToName(int layer) => "";
    }

    public struct ContactPoint
    {
        public Vector3 point;
        // Points from the other collider toward this one.
        public Vector3 normal;
    }

    public partial class Collision
    {
        internal ContactPoint[] contacts = Array.Empty<ContactPoint>();

        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public Vector3 impulse { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public static class Physics
    {
        private sealed class Contact
        {
            public Collider A, B;
            public Vector3 Point, Normal, Impulse;
            public bool Touching;
        }

        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();
        private static readonly List<Contact> Contacts = new List<Contact>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            // Both orders are kept, so the pair is found either way round.
            if (ignore)
            {
                Ignored.Add((collider1, collider2));
                Ignored.Add((collider2, collider1));
            }
            else
            {
                Ignored.Remove((collider1, collider2));
                Ignored.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => Ignored.Contains((collider1, collider2));

        // Enabled colliders on active objects, on a layer in the mask, whose closest point lies within the sphere.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Object.Live.OfType<Collider>())
            {
                if (count == results.Length) break;
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = c;
            }
            return count;
        }

        // From the colliders' world axis-aligned bounds at the given poses: the overlap along the
        // axis where it is smallest, and the direction that moves A out of B along it.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            colliderA.Bounds(positionA, rotationA, out Vector3 minA, out Vector3 maxA);
            colliderB.Bounds(positionB, rotationB, out Vector3 minB, out Vector3 maxB);
            direction = Vector3.zero;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float overlap = Math.Min(maxA[axis], maxB[axis]) - Math.Max(minA[axis], minB[axis]);
                if (overlap <= 0f)
                {
                    direction = Vector3.zero;
                    distance = 0f;
                    return false;
                }
                if (axis == 0 || overlap < distance)
                {
                    distance = overlap;
                    direction = Vector3.zero;
                    direction[axis] = minA[axis] + maxA[axis] >= minB[axis] + maxB[axis] ? 1f : -1f;
                }
            }
            return true;
        }

        // Stand-in only: colliders a and b touch at point, normal pointing from b toward a, with the
        // impulse the contact gave a. The contact holds until EndContact; each fixed step of
        // EngineLoop.RunFrame then sends OnCollisionEnter (first step) or OnCollisionStay to the
        // behaviours on both colliders' objects (and their rigidbodies' objects), b seeing the normal
        // and impulse reversed. Ignored pairs and disabled or inactive colliders get nothing.
        public static void ReportContact(Collider a, Collider b, Vector3 point, Vector3 normal, Vector3 impulse = default)
        {
            Contact contact = Contacts.Find(c => Same(c, a, b));
            if (contact is null) Contacts.Add(contact = new Contact { A = a, B = b });
            contact.Point = point;
            contact.Normal = ReferenceEquals(contact.A, a) ? normal : -normal;
            contact.Impulse = ReferenceEquals(contact.A, a) ? impulse : -impulse;
        }

        // Stand-in only: a and b no longer touch.
        public static void EndContact(Collider a, Collider b) => Contacts.RemoveAll(c => Same(c, a, b));

        internal static void DeliverContacts()
        {
            Contacts.RemoveAll(c => !c.A || !c.B);
            foreach (Contact c in Contacts.ToArray())
            {
                bool live = Live(c.A) && Live(c.B) && !GetIgnoreCollision(c.A, c.B);
                if (!live)
                {
                    c.Touching = false;
                    continue;
                }
                string message = c.Touching ? "OnCollisionStay" : "OnCollisionEnter";
                c.Touching = true;
                Deliver(c.A, c.B, c.Point, c.Normal, c.Impulse, message);
                Deliver(c.B, c.A, c.Point, -c.Normal, -c.Impulse, message);
            }
        }

        internal static void Reset()
        {
            Ignored.Clear();
            Contacts.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        private static bool Live(Collider c) => c && c.enabled && c.gameObject.activeInHierarchy;

        private static void Deliver(Collider self, Collider other, Vector3 point, Vector3 normal, Vector3 impulse, string message)
        {
            Rigidbody selfBody = self.attachedRigidbody, otherBody = other.attachedRigidbody;
            Vector3 selfVelocity = selfBody ? selfBody.linearVelocity : Vector3.zero;
            Vector3 otherVelocity = otherBody ? otherBody.linearVelocity : Vector3.zero;
            var collision = new Collision
            {
                collider = other,
                impulse = impulse,
                relativeVelocity = otherVelocity - selfVelocity,
                contacts = new[] { new ContactPoint { point = point, normal = normal } },
            };
            var targets = new List<GameObject> { self.gameObject };
            if (selfBody && selfBody.gameObject != self.gameObject) targets.Add(selfBody.gameObject);
            foreach (GameObject target in targets)
                foreach (MonoBehaviour mb in target.components.OfType<MonoBehaviour>().ToArray())
                    if (mb && mb.isActiveAndEnabled) EngineLoop.Send(mb, message, collision);
        }

        private static bool Same(Contact c, Collider a, Collider b)
            => (ReferenceEquals(c.A, a) && ReferenceEquals(c.B, b)) || (ReferenceEquals(c.A, b) && ReferenceEquals(c.B, a));
    }
}
