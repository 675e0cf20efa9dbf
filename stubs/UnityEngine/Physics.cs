// Stand-in for Unity's physics components (UnityEngine): Rigidbody, colliders, ConfigurableJoint.
namespace UnityEngine
{
    /// <summary>
    /// Only Force and Impulse exist here; Unity also has Acceleration and VelocityChange.
    /// </summary>
    public enum ForceMode
    {
        Force,
        Impulse
    }

    public class Rigidbody : Component
    {
        private Vector3 pendingForce;
        private Vector3 pendingImpulse;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse)
            {
                pendingImpulse += force;
            }
            else
            {
                pendingForce += force;
            }
        }

        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));

        internal Vector3 moved { get; private set; }

        /// <summary>
        /// Only linear motion is integrated: angularVelocity is stored but never turns the body,
        /// and no drag is applied, unlike Unity's physics step.
        /// </summary>
        internal void Step(float dt)
        {
            var force = pendingForce;
            var impulse = pendingImpulse;
            pendingForce = Vector3.zero;
            pendingImpulse = Vector3.zero;
            moved = Vector3.zero;
            if (isKinematic)
            {
                return;
            }
            var v = velocity + force * (dt / mass) + impulse / mass;
            if (useGravity)
            {
                v += Physics.gravity * dt;
            }
            if (v.magnitude > maxLinearVelocity)
            {
                v = v.normalized * maxLinearVelocity;
            }
            velocity = v;
            moved = v * dt;
            position += moved;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var rigid = t.GetComponent<Rigidbody>();
                    if (rigid != null)
                    {
                        return rigid;
                    }
                }
                return null;
            }
        }

        internal abstract void GetBounds(out Vector3 min, out Vector3 max);

        // True if the boxes overlap anywhere on the path the bodies travelled in this physics step.
        internal bool Overlaps(Collider other)
        {
            GetBounds(out var aMin, out var aMax);
            other.GetBounds(out var bMin, out var bMax);
            var move = Moved() - other.Moved();
            var enter = 0f;
            var exit = 1f;
            Sweep(aMin.x - bMax.x, aMax.x - bMin.x, move.x, ref enter, ref exit);
            Sweep(aMin.y - bMax.y, aMax.y - bMin.y, move.y, ref enter, ref exit);
            Sweep(aMin.z - bMax.z, aMax.z - bMin.z, move.z, ref enter, ref exit);
            return enter <= exit;
        }

        private Vector3 Moved()
        {
            var rigid = attachedRigidbody;
            return rigid == null ? Vector3.zero : rigid.moved;
        }

        // Narrows [enter, exit], the share s of the step back in time, to where low <= move * s <= high on one axis.
        private static void Sweep(float low, float high, float move, ref float enter, ref float exit)
        {
            if (move == 0f)
            {
                if (low > 0f || high < 0f)
                {
                    exit = -1f;
                }
                return;
            }
            enter = Mathf.Max(enter, Mathf.Min(low / move, high / move));
            exit = Mathf.Min(exit, Mathf.Max(low / move, high / move));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void GetBounds(out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = -min;
            for (var i = 0; i < 8; i++)
            {
                var corner = center + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = transform.TransformPoint(corner);
                min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
            }
        }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// The sphere is tested as its bounding cube, so a corner region counts as contact, unlike
        /// Unity's exact sphere collision.
        /// </summary>
        internal override void GetBounds(out Vector3 min, out Vector3 max)
        {
            var s = transform.lossyScale;
            var r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var c = transform.position;
            min = c - new Vector3(r, r, r);
            max = c + new Vector3(r, r, r);
        }
    }

    public struct JointDrive
    {
        public float maximumForce { get; set; }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    /// <summary>
    /// These values are only stored: Rigidbody.Step reads none of them, unlike Unity, where the
    /// joint drives the bodies toward targetRotation.
    /// </summary>
    public class ConfigurableJoint : Component
    {
        public SoftJointLimit lowAngularXLimit { get; set; } = new SoftJointLimit { limit = -90f };
        public SoftJointLimit highAngularXLimit { get; set; } = new SoftJointLimit { limit = 90f };
        public SoftJointLimit angularYLimit { get; set; } = new SoftJointLimit { limit = 90f };
        public SoftJointLimit angularZLimit { get; set; } = new SoftJointLimit { limit = 90f };
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public JointDrive slerpDrive { get; set; }
    }

    public class ParticleSystem : Component
    {
        public Color startColor { get; private set; }
        public MainModule main => new MainModule(this);

        /// <summary>
        /// Emits nothing in this stub, unlike Unity, where Play starts the particle system.
        /// </summary>
        public void Play()
        {
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public Color startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }
        }
    }
}
