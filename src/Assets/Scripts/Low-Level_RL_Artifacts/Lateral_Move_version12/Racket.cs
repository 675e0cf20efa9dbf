/*
 * Launches any collider tagged Shuttle that enters the racket's trigger along the racket
 * rigidbody's velocity, records that velocity in HitVelocity, marks the shuttle as hit and raises
 * OnHit. The agent calls Initialize at each episode start to clear HitVelocity.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Low_Level_Training.Lateral_Move_version12 {
    public class Racket : MonoBehaviour {
        [SerializeField]
        private Transform racketHeadTransform;

        [SerializeField]
        private Rigidbody rigid;

        public Transform RacketHeadTransform { get => racketHeadTransform; }
        public Vector3 HitVelocity { get; set; }

        public UnityEvent OnHit = new UnityEvent();

        const float hitPowerMultiplier = 5f;
        const float maxPower = 60f;

        // Start is called before the first frame update
        void Start() {

        }

        // Update is called once per frame
        void Update() {

        }

        private void OnTriggerEnter(Collider other) {
            // Hit the shuttle
            if (other.CompareTag("Shuttle")) {

                HitVelocity = rigid.velocity;
                other.GetComponent<Shuttle>().Hit = true;

                // shoot the shuttle along the racket's velocity
                Vector3 shootingDir = rigid.velocity.normalized;
                // Speed is five times the racket speed, capped at 60, e.g. 8 gives 40 and 15 gives
                // 60.
                float shootingSpeed = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);
                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = shootingSpeed;
                other.attachedRigidbody.velocity = shootingDir * shootingSpeed;

                OnHit.Invoke();
            }
        }

        public void Initialize() {

            HitVelocity = Vector3.zero;
        }
    }
}
