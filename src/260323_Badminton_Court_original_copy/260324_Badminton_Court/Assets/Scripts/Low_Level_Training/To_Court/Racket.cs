/*
 * Launches the shuttle when its trigger touches a collider tagged Shuttle: it stores the racket's
 * velocity, marks the shuttle as hit, and sends it along the racket's direction of motion at a
 * capped speed.
 */
using Unity.MLAgents;
using UnityEngine;


namespace Low_Level_Training.To_Court
{
    public class Racket : MonoBehaviour
    {
        [SerializeField] private Transform racketHeadTransform;
        [SerializeField] private Rigidbody rigid;
        public Transform RacketHeadTransform => racketHeadTransform;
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
                other.GetComponent<Shuttle>().Hit = true;

                var direction = rigid.velocity.normalized;
                // Speed is the racket speed times 5, capped at 60. For example, 8 gives 40, and 15
                // gives 75, which is capped to 60.
                var power = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);

                // The same speed is passed to the shuttle's ShuttleBehaviour_Test.
                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = power;
                other.attachedRigidbody.velocity = direction * power;
            }
        }

        /// <summary>
        /// Clears the hit velocity that the last hit stored.
        /// </summary>
        public void Initialize()
        {
            HitVelocity = Vector3.zero;
        }


    }
}
