/*
 * Records the racket rigidbody's velocity when its trigger touches a collider tagged "Shuttle",
 * then pushes that collider's rigidbody with an impulse of five times that velocity. The agent
 * reads HitVelocity for its direction reward and calls Initialize at each episode start to clear
 * it.
 */
using UnityEngine;

namespace Low_Level_Training.Net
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
                Debug.Log($"racket velocity : {rigid.velocity.magnitude}");
                HitVelocity = rigid.velocity;
                // The impulse goes to the collider's attached rigidbody; a racket at 4 m/s gives
                // an impulse of 20 along its motion.
                other.attachedRigidbody.AddForce(rigid.velocity * hitPower, ForceMode.Impulse);
                Debug.Log($"shuttle velocity : {other.attachedRigidbody.velocity.magnitude}");
            }
        }

        public void Initialize()
        {
            HitVelocity = Vector3.zero;
        }
    }
}
