/*
 * Launches any collider tagged "Shuttle" that enters this racket's trigger along the racket's
 * direction of motion at a capped speed, and records the racket's velocity at contact until
 * Initialize clears it.
 */
using UnityEngine;

namespace Low_Level_Training.Lateral_Move_version9
{
    public class Racket : MonoBehaviour
    {
        [SerializeField] private Transform racketHeadTransform;
        [SerializeField] private Rigidbody rigid;

        private const float hitPowerMultiplier = 5f;
        private const float maxPower = 60f;

        public Transform RacketHeadTransform
        {
            get { return racketHeadTransform; }
        }

        public Vector3 HitVelocity { get; set; }

        private void Start()
        {
        }

        private void Update()
        {
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Shuttle"))
            {
                HitVelocity = rigid.velocity;

                other.GetComponent<Shuttle>().Hit = true;

                Vector3 hitDirection = rigid.velocity.normalized;
                // Speed is racket speed times 5, capped at 60: 8 m/s gives 40, while 15 m/s gives
                // 75, which is clamped to 60.
                float power = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);

                // The shuttle object must carry both the Shuttle and ShuttleBehaviour_Test
                // components.
                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = power;
                other.attachedRigidbody.velocity = hitDirection * power;
            }
        }

        public void Initialize()
        {
            HitVelocity = Vector3.zero;
        }
    }
}
