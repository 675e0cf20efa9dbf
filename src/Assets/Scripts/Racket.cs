/*
 * Strikes the shuttle on trigger contact, launching it at twice the racket's own velocity and
 * reporting the launch velocity through OnHit. The public Hit flag gates striking: once a hit sets
 * it, further contacts are ignored until Initialize or another component clears it.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Badminton_Shrink
{
    public class Racket : MonoBehaviour
    {
        private Rigidbody rigid;
        private Vector3 hitVelocity;
        private const float maxPower = 20f;
        private const float powerMultiplier = 2f;

        public Rigidbody Rigid { get { return rigid; } }

        public bool Hit;

        public UnityEvent<Vector3> OnHit;

        void Start()
        {
            rigid = GetComponent<Rigidbody>();
        }

        void Update()
        {

        }


        public void Initialize()
        {
            Hit = false;
        }


        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Shuttle") && !Hit)
            {
                // A racket velocity of (0, 3, 4) launches the shuttle at (0, 6, 8), and
                // InitialSpeed becomes 10.
                hitVelocity = rigid.velocity
                    * powerMultiplier;
                other.attachedRigidbody.velocity =
                    hitVelocity;

                other.GetComponent<ShuttleManager>().InitialSpeed = hitVelocity.magnitude;

                // Listeners run before Hit is set to true, so a listener that clears this racket's
                // own Hit would be overwritten.
                OnHit.Invoke(hitVelocity);

                Hit = true;
            }
        }
    }
}
