/*
 * Records the racket rigidbody's velocity when its trigger meets a collider tagged "Shuttle". It
 * then pushes that collider's rigidbody with an impulse of five times that velocity, and
 * Initialize clears the recorded velocity.
 */
using UnityEngine;

namespace Low_Level_Training.Locate_Arm
{
    public class Racket : MonoBehaviour
    {
        [SerializeField] private Transform racketHeadTransform;
        public Transform RacketHeadTransform { get { return racketHeadTransform; } }
        [SerializeField] private Rigidbody rigid;

        private const float hitPower = 5f;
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
                Debug.Log($"racket velocity : {HitVelocity}");
                // A racket moving at 4 m/s gives an impulse of magnitude 20 along its direction of
                // travel.
                other.attachedRigidbody.AddForce(rigid.velocity * hitPower, ForceMode.Impulse);
            }
        }

        public void Initialize()
        {
            HitVelocity = Vector3.zero;
        }
    }
}
