// A plain stand-in for Unity's 2D physics, which cannot be had here; it is not Unity's physics
// engine. Colliders are boxes along the axes (a body's turn does not tilt them); each step moves the
// dynamic bodies by gravity and velocity, pushes them out of solid colliders, lets friction stop a
// body resting on something, and sends the enter messages of the pairs that began to touch.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic,
        Kinematic,
        Static
    }

    [Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0,
        FreezeRotation = 4
    }

    public class PhysicsMaterial2D : Object
    {
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float angularVelocity;
        public bool simulated = true;
        public RigidbodyType2D bodyType;
        public float mass = 1;
        public RigidbodyConstraints2D constraints;
        internal Vector2 _force;

        public Vector2 position => transform.position;
        public Vector2 worldCenterOfMass => GetComponent<Collider2D>()?.bounds.center ?? transform.position;

        /// <summary>Degrees, from -180 to 180, kept with the transform.</summary>
        public float rotation
        {
            get
            {
                var angle = transform.rotation.eulerAngles.z;
                return angle > 180 ? angle - 360 : angle;
            }
            set => transform.rotation = Quaternion.AngleAxis(value, Vector3.forward);
        }

        /// <summary>A force over the coming step.</summary>
        public void AddForce(Vector2 force)
        {
            _force += force;
        }
    }

    public abstract class Collider2D : Component
    {
        public bool isTrigger;
        /// <summary>
        /// Never read in this stub: friction is the fixed Friction constant, applied only to a
        /// grounded body's horizontal speed, whereas Unity takes friction and bounciness from
        /// materials.
        /// </summary>
        public PhysicsMaterial2D sharedMaterial;

        public abstract Bounds bounds { get; }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(1, 1);
        public Vector2 offset;

        public override Bounds bounds
        {
            get
            {
                var scale = transform.lossyScale;
                return new Bounds(transform.TransformPoint(offset), new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), 0));
            }
        }
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
    }

    public class Collision2D
    {
        public Collider2D collider { get; internal set; }
        /// <summary>The receiver's velocity less the other's.</summary>
        public Vector2 relativeVelocity { get; internal set; }
        public ContactPoint2D[] contacts { get; internal set; }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
    }

    public static class Physics2D
    {
        public static Vector2 gravity = new Vector2(0, -9.81f);
        private const float Friction = 0.4f, Slop = 0.01f;
        private static readonly HashSet<(int, int)> _ignored = new HashSet<(int, int)>();
        private static HashSet<(Collider2D, Collider2D)> _touching = new HashSet<(Collider2D, Collider2D)>();

        public static void IgnoreLayerCollision(int layer1, int layer2)
        {
            _ignored.Add(LayerPair(layer1, layer2));
        }

        private static (int, int) LayerPair(int layer1, int layer2) => (Math.Min(layer1, layer2), Math.Max(layer1, layer2));

        /// <summary>Only the overlap test that a zero direction asks for is stood in for.</summary>
        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction)
        {
            if (direction.magnitude != 0)
            {
                throw new NotSupportedException("The stand-in casts no circle along a direction");
            }
            return Colliders().Where(c =>
            {
                var bounds = c.bounds;
                var nearest = new Vector2(Mathf.Clamp(origin.x, bounds.min.x, bounds.max.x), Mathf.Clamp(origin.y, bounds.min.y, bounds.max.y));
                return Vector2.Distance(nearest, origin) <= radius;
            }).Select(c => new RaycastHit2D { collider = c }).ToArray();
        }

        private static List<Collider2D> Colliders()
        {
            return Engine.Components().OfType<Collider2D>().Where(c => c.GetComponent<Rigidbody2D>()?.simulated ?? true).ToList();
        }

        private static bool Touched(HashSet<(Collider2D, Collider2D)> pairs, Collider2D a, Collider2D b)
        {
            return pairs.Contains((a, b)) || pairs.Contains((b, a));
        }

        internal static void Step()
        {
            var dt = Time.fixedDeltaTime;
            var colliders = Colliders();
            var touching = new HashSet<(Collider2D, Collider2D)>();
            var entered = new List<(Collider2D, Collider2D, Vector2, Vector2)>();
            foreach (var body in Engine.Components().OfType<Rigidbody2D>().Where(b => b.simulated && b.bodyType == RigidbodyType2D.Dynamic))
            {
                body.velocity += (gravity + body._force * (1 / body.mass)) * dt;
                body._force = Vector2.zero;
                body.transform.position += (Vector3)(body.velocity * dt);
                if ((body.constraints & RigidbodyConstraints2D.FreezeRotation) == 0)
                {
                    body.rotation += body.angularVelocity * dt;
                }
                var grounded = false;
                foreach (var mine in colliders.Where(c => c.gameObject == body.gameObject))
                {
                    foreach (var other in colliders.Where(c => c.gameObject != body.gameObject && !_ignored.Contains(LayerPair(body.gameObject.layer, c.gameObject.layer))))
                    {
                        var a = mine.bounds;
                        var b = other.bounds;
                        var overlapX = Math.Min(a.max.x, b.max.x) - Math.Max(a.min.x, b.min.x);
                        var overlapY = Math.Min(a.max.y, b.max.y) - Math.Max(a.min.y, b.min.y);
                        if (overlapX <= 0 || overlapY <= 0)
                        {
                            continue;
                        }
                        if (!Touched(_touching, mine, other) && !Touched(touching, mine, other))
                        {
                            var relative = body.velocity - (other.GetComponent<Rigidbody2D>()?.velocity ?? Vector2.zero);
                            var point = new Vector2(Math.Max(a.min.x, b.min.x) + overlapX / 2, Math.Max(a.min.y, b.min.y) + overlapY / 2);
                            entered.Add((mine, other, relative, point));
                        }
                        touching.Add((mine, other));
                        if (mine.isTrigger || other.isTrigger)
                        {
                            continue;
                        }
                        // Out along the shallower way; a sinking of no more than the slop is always up.
                        var velocity = body.velocity;
                        if (overlapY <= Slop || overlapY < overlapX)
                        {
                            var side = a.center.y > b.center.y ? 1 : -1;
                            body.transform.position += new Vector3(0, side * overlapY, 0);
                            velocity.y = velocity.y * side < 0 ? 0 : velocity.y;
                            grounded |= side > 0;
                        }
                        else
                        {
                            var side = a.center.x > b.center.x ? 1 : -1;
                            body.transform.position += new Vector3(side * overlapX, 0, 0);
                            velocity.x = velocity.x * side < 0 ? 0 : velocity.x;
                        }
                        body.velocity = velocity;
                    }
                }
                if (grounded)
                {
                    body.velocity = new Vector2(Mathf.Sign(body.velocity.x) * Math.Max(0, Math.Abs(body.velocity.x) - Friction * gravity.magnitude * dt), body.velocity.y);
                    body.angularVelocity = Math.Abs(body.angularVelocity) < 1 ? 0 : body.angularVelocity / 2;
                }
            }
            // Only enter messages are sent in this stub; Unity also sends OnCollisionStay2D,
            // OnCollisionExit2D and their trigger forms, which never arrive here.
            _touching = touching;
            foreach (var (mine, other, relative, point) in entered)
            {
                var contacts = new[] { new ContactPoint2D { point = point } };
                if (mine.isTrigger || other.isTrigger)
                {
                    Notify(mine, "OnTriggerEnter2D", other);
                    Notify(other, "OnTriggerEnter2D", mine);
                }
                else
                {
                    Notify(mine, "OnCollisionEnter2D", new Collision2D { collider = other, relativeVelocity = relative, contacts = contacts });
                    Notify(other, "OnCollisionEnter2D", new Collision2D { collider = mine, relativeVelocity = -relative, contacts = contacts });
                }
            }
        }

        private static void Notify(Collider2D collider, string message, object argument)
        {
            foreach (var behaviour in collider.gameObject._components.OfType<MonoBehaviour>().ToList())
            {
                Engine.Send(behaviour, message, argument);
            }
        }
    }
}
