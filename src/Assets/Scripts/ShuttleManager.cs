/*
 * Tracks one shuttle's flight. ShootOnStart sets its launch velocity and speed. Update then lowers
 * that speed linearly to 40% over the first 0.6 seconds while keeping the direction. Trigger
 * entries record whether the shuttle reached the opponent court or entered the net. Dropping below
 * y = 0 records a landing position, unless one was taken at the court trigger, and raises
 * OnShuttleLand.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Badminton_Shrink
{
    public class ShuttleManager : MonoBehaviour
    {
        private float initialSpeed;
        public float FlyTime
        {
            get;
            set;
        }
        public float InitialSpeed
        {
            get { return initialSpeed; }
            // Setting the speed through the property restarts FlyTime; Initialize writes the field
            // directly and leaves FlyTime as it is.
            set { initialSpeed = value; FlyTime = 0; }
        }
        private const float ratio = 0.4f;
        private const float slowTime = 0.6f;

        public UnityEvent OnShuttleLand = new UnityEvent();
        public bool ReachOpponentCourt;
        public UnityEvent OnPassNet = new UnityEvent();
        public bool PassNet;

        private Vector3 landPosition;

        private Rigidbody rigid;

        public Vector3 LandPosition { get { return landPosition; } }

        // Start is called before the first frame update
        void Start()
        {
            // rigid is only assigned here, so Initialize and ShootOnStart depend on Start having
            // run first.
            rigid = GetComponent<Rigidbody>();
        }

        public Rigidbody Rigid { get { return rigid; } }

        public void Initialize()
        {
            ReachOpponentCourt = false;
            landPosition = Vector3.zero;
            PassNet = false;
            initialSpeed = 0;
            rigid.velocity = Vector3.zero;
        }

        // Update is called once per frame
        void Update()
        {
            FlyTime += Time.deltaTime;

            if (FlyTime < slowTime)
            {
                // Keeps the direction and replaces only the magnitude; a zero velocity stays zero
                // because its normalized vector is zero.
                rigid.velocity = GetSpeed(FlyTime, InitialSpeed)
                    * rigid.velocity.normalized;
            }

            if (transform.position.y < 0)
            {
                // A point recorded at the OpponentCourt trigger is kept; otherwise the current
                // position is taken. Both this step and the event repeat every frame while y stays
                // below zero.
                if(!ReachOpponentCourt)
                {
                    landPosition = transform.position;
                }
                OnShuttleLand.Invoke();
            }
        }


        private float GetSpeed(float t, float initialSpeed)
        {
            // Runs linearly from initialSpeed at t = 0 to 0.4 * initialSpeed at t = 0.6. For 10
            // m/s, t = 0.3 gives -(6 / 0.6) * 0.3 + 10 = 7.
            return -((initialSpeed - ratio * initialSpeed) / slowTime) * t + initialSpeed;
        }

        public void ShootOnStart(Vector3 startVelocity)
        {
            rigid.velocity = startVelocity;
            InitialSpeed = startVelocity.magnitude;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("OpponentCourt"))
            {
                ReachOpponentCourt = true;
                landPosition = transform.position;
            }
            if (other.CompareTag("CourtNet"))
            {
                PassNet = true;
                OnPassNet.Invoke();
            }
        }
    }
}
