/*
 * Racket trigger that, on touching a collider tagged Shuttle, stores its own rigidbody velocity in
 * HitVelocity and pushes the shuttle's attached rigidbody with an impulse scaled from that
 * velocity. Initialize sets HitVelocity back to zero.
 */
using UnityEngine;

namespace Low_Level_Training.All_In_One
{
    public class Racket : MonoBehaviour
    {
        [SerializeField] 
        private Transform racketHeadTransform;
        [SerializeField] 
        private Rigidbody rigid;

        public Transform RacketHeadTransform
        {
            get { return racketHeadTransform; }
        }

        public Vector3 HitVelocity { get; set; }

        /// <summary>
        /// Impulse multiplier: a racket velocity of (0, 0, 2) gives the shuttle an impulse of (0,
        /// 0, 10).
        /// </summary>
        private const float hitPower = 5.0f;
        
        void Start()
        {

        }

        void Update()
        {

        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Shuttle"))
            {
                // Captured at the moment of contact so callers can read the swing speed
                // afterwards.
                HitVelocity = rigid.velocity;
                Debug.Log($"Hit Velocity : {HitVelocity}");
                other.attachedRigidbody.AddForce(rigid.velocity * hitPower, ForceMode.Impulse);
            }
        }

        public void Initialize() => HitVelocity = Vector3.zero;
    }
}
