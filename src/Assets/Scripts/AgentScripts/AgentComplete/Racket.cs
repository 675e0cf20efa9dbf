using UnityEngine;

namespace Low_Level_Training.Rally_Translate
{
    public class Racket : MonoBehaviour
    {
        [SerializeField]
        private Transform racketHeadTransform;
        [SerializeField]
        private Rigidbody rigid;
        [SerializeField]
        private RallyManager _rallyManager;

        private const float hitPowerMultiplier = 5f;
        private const float maxPower = 60f;
        public Vector3 HitVelocity { get; set; }


        public Transform RacketHeadTransform
        {
            get { return racketHeadTransform; }
        }

        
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
            //only if other object is the shuttle, manipulate the shuttles velocity
            if (other.CompareTag("Shuttle"))
            {
                this.HitVelocity = rigid.velocity;
                other.GetComponent<Shuttle>().Hit = true;
                Vector3 hitDir = rigid.velocity.normalized;
                float hitVelocityMagnitude = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier);
                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = hitVelocityMagnitude;
                //Otherwise the shuttle gets more and more velocity after every hit
                other.attachedRigidbody.velocity = hitDir * hitVelocityMagnitude;
                if (_rallyManager.CurrentRacket == this)
                {
                    _rallyManager.RallyLength++;
                    _rallyManager.TakeTurns();
                }
            }
        }


        

        public void Initialize()
        {
            HitVelocity = Vector3.zero;
        }
    }
}
