/*
 * When a collider tagged Shuttle enters this racket's trigger, the racket stores its own velocity,
 * marks the shuttle as hit and launches it along the racket's motion.
 */
using UnityEngine;

namespace Low_Level_Training.Translate_version3
{
    public class Racket : MonoBehaviour
    {
        [SerializeField] Transform racketHeadTransform;
        [SerializeField] Rigidbody rigid;

        const float hitPowerMultiplier = 5f;
        const float maxPower = 60f;
        public Transform RacketHeadTransform { get { return racketHeadTransform; } }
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

                // A motionless racket gives a zero direction, which stops the shuttle.
                Vector3 shuttleDirection = rigid.velocity.normalized;

                // Racket speed times 5, capped at 60. For example, 8 units/s gives 40, and 15
                // gives 75, capped to 60.
                float power = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);
                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = power;
                other.attachedRigidbody.velocity = shuttleDirection * power;
            }
        }

        public void Initialize()
        {
            // Clears the velocity recorded by the last hit.
            HitVelocity = Vector3.zero;
        }

    }
}
