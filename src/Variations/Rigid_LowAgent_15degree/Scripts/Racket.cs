/*
 * Turns trigger contact with a shuttle-tagged collider into a hit. It records the racket velocity,
 * flags the shuttle as hit, relaunches it along the racket's direction of motion and raises
 * OnRacketHit. Initialize clears the recorded velocity.
 */
using UnityEngine;

namespace Low_Level_Training.Rally
{
    public class Racket : MonoBehaviour
    {

        [SerializeField] Transform racketHeadTransform;
        [SerializeField] Rigidbody rigid;

        const float hitPowerMultiplier = 5.0f;
        const float maxPower = 60.0f;

        public Transform RacketHeadTransform { get => racketHeadTransform; }

        public UnityEngine.Events.UnityEvent OnRacketHit = new UnityEngine.Events.UnityEvent();

        public Vector3 HitVelocity { get; set; }

        void Start()
        {

        }

        void Update()
        {

        }

        void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Shuttle"))
            {
                HitVelocity = rigid.velocity;
                other.GetComponent<Shuttle>().Hit = true;

                // Set Shuttle Velocity
                Vector3 dir = rigid.velocity.normalized;
                // Shuttle speed is five times the racket speed, capped at 60: 8 m/s gives 40, and
                // 15 m/s gives 60 rather than 75.
                float power = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);
                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = power;
                other.attachedRigidbody.velocity = dir * power;

                OnRacketHit.Invoke();
            }
        }

        public void Initialize ()
        {
            HitVelocity = Vector3.zero;
        }
    }
}
