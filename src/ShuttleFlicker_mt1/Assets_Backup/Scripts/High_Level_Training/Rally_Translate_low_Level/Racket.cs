/*
 * Relaunches the shuttle when it enters the racket's trigger. The racket's current velocity is
 * stored as HitVelocity, RallyManager is told this racket made the last touch, and the shuttle is
 * flagged as hit. The shuttle then flies along the racket's velocity direction at five times the
 * racket speed, capped at 60: 8 → 40, while 15 → 75 is capped to 60. A still racket gives a zero
 * direction and stops the shuttle, and Initialize clears HitVelocity each episode.
 */
using System.Linq;
using TMPro;
using Unity.MLAgents.Sensors;
using UnityEngine;

namespace High_Level_Training.Rally_Translate_Low_Level
{
    public class Racket : MonoBehaviour
    {
        public Transform RacketHeadTransform => racketHeadTransform;
        [SerializeField] private Transform racketHeadTransform;
        [SerializeField] private Rigidbody rigid;
        [SerializeField] private RallyManager _rallyManager;
        public Vector3 HitVelocity { get; set; }
        
        private const float hitPowerMultiplier = 5f;
        private const float maxPower = 60f;

        // Start is called before the first frame update
        void Start()
        {
        }

        // Update is called once per frame
        void Update()
        {       
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Shuttle"))
            {
                HitVelocity = rigid.velocity;
                _rallyManager.CurrentRacket = this;
                other.GetComponent<Shuttle>().Hit = true;
                
                var shootingDirection = rigid.velocity.normalized;
                var newShootingSpeed = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);
                
                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = newShootingSpeed;

                other.attachedRigidbody.velocity = shootingDirection * newShootingSpeed;
            }
        }

        public void Initialize()
        {
            HitVelocity = Vector3.zero;
        }
    }
}
