/*
 * Launches a shuttle when it enters the racket's trigger: the racket records its own velocity in
 * HitVelocity, flags the shuttle as hit, and sends it along the racket's direction of travel at a
 * scaled and capped speed. Initialize clears the recorded velocity.
 */
using UnityEngine;

namespace Low_Level_Training.Translate_version4
{
    public class Racket : MonoBehaviour
    {
        [SerializeField] private Transform racketHeadTransform;
        public Transform RacketHeadTransform { get { return racketHeadTransform; } }
        [SerializeField] private Rigidbody rigid;
        const float hitPowerMultiplier = 5f;
        const float maxPower = 60f;

        public Vector3 HitVelocity { get; set; }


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
                //store 2 variables
                HitVelocity = rigid.velocity;
                other.GetComponent<Shuttle>().Hit = true;

                var hitDir = rigid.velocity.normalized;
                // The racket's speed is multiplied by 5 and capped at 60, so 8 gives 40 and 15
                // gives 60.
                var speed = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);

                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = speed;
                other.attachedRigidbody.velocity = hitDir * speed;
            }
        }

        public void Initialize()
        {
            HitVelocity = Vector3.zero;
        }
    }

}
