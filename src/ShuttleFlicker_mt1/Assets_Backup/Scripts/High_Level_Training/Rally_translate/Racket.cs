/*
 * Relaunches the shuttle when it enters the racket's trigger while IsMyTurn is set, sending it
 * along the racket rigidbody's velocity at a capped speed. It records that velocity in
 * HitVelocity, fires OnHit, then clears IsMyTurn so each turn gives one hit until other code sets
 * the flag again. Initialize zeroes HitVelocity.
 */
using System.Linq;
using TMPro;
using Unity.MLAgents.Sensors;
using UnityEngine;
using UnityEngine.Events;

namespace High_Level_Training.Rally_HRL_version1
{
    public class Racket : MonoBehaviour
    {
        public Transform RacketHeadTransform => racketHeadTransform;
        [SerializeField] private Transform racketHeadTransform;
        [SerializeField] private Rigidbody rigid;
        public Vector3 HitVelocity { get; set; }
        public bool IsMyTurn = false;

        private const float hitPowerMultiplier = 5f;
        private const float maxPower = 60f;

        // Start is called before the first frame update
        void Start()
        {
        }
        
        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Shuttle") && IsMyTurn)
            {
                HitVelocity = rigid.velocity;
                other.GetComponent<Shuttle>().Hit = true;
                
                var shootingDirection = rigid.velocity.normalized;
                // A racket speed of 8 gives 8 × 5 = 40; a speed of 20 gives 100, which is capped
                // to 60.
                var newShootingSpeed = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);
                
                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = newShootingSpeed;

                other.attachedRigidbody.velocity = shootingDirection * newShootingSpeed;
                
                OnHit.Invoke();
                // Clearing the flag means the shuttle touching the trigger again in the same swing
                // is ignored.
                IsMyTurn = false;
            }
        }

        public void Initialize()
        {
            HitVelocity = Vector3.zero;
        }

        public UnityEvent OnHit = new UnityEvent();
    }
}
