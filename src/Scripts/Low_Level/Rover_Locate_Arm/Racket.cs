/*
 * On touching a collider tagged Shuttle, the racket stores its own velocity as HitVelocity and
 * pushes the shuttle with an impulse of that velocity times hitPower. Initialize clears the stored
 * velocity.
 */
using UnityEngine;


namespace Low_Level_Training.Rover_Locate_Arm
{
   public class Racket : MonoBehaviour
   {
        [SerializeField]
        private Transform racketHeadTransform;
        public Transform RacketHeadTransform
        {
            get
            {
                return racketHeadTransform;
            }
        }
        

        [SerializeField]
        private Rigidbody rigid;

		public Vector3 HitVelocity { get; set; }

		private const float hitPower = 5f;

       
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
                // For example, a racket velocity of (0, 2, 4) gives an impulse of (0, 10, 20).
                other.attachedRigidbody.AddForce(rigid.velocity * hitPower, ForceMode.Impulse);
            }

        }

        public void Initialize()
		{
            HitVelocity = Vector3.zero;
		}
   }
}
