using UnityEngine;

namespace Low_Level_Training.Lateral_Move_version4
{
    public class Racket : MonoBehaviour
    {
        [SerializeField] private Transform racketHeadTransform;
        public Transform RacketHeadTransform => racketHeadTransform;

        [SerializeField] private Rigidbody rigid;
        
        /**
         * Racket reward modifiers (for penalty & final reward)
         */
        private const float hitPowerMultiplier = 5f;  // -> 10fps
        private const float maxPower = 60f;           // -> 10fps
        public Vector3 HitVelocity { get; set; } = new Vector3();

        // Start is called before the first frame update
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {

        }

        /// <summary>
        /// 충돌 처리를 위한 함수
        /// </summary>
        /// <param name="other"></param>
        void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Shuttle"))
            {
                HitVelocity = rigid.velocity;
                other.GetComponent<Shuttle>().Hit = true;
                
                // 셔틀이 맞을 때 셔틀의 속도를 라켓이 움직이는 방향으로 변경한다.
                Vector3 shootDir = rigid.velocity.normalized;       // 칠 때 라켓의 움직이는 방향이
                float speed = Mathf.Min(maxPower, rigid.velocity.magnitude * hitPowerMultiplier); 

                other.GetComponent<ShuttleBehaviour_Test>().InitialSpeed = speed;
                
                other.attachedRigidbody.velocity = shootDir * speed;
            }
        }

        public void Initialize()
        {
            // Reset collision checker
            HitVelocity = Vector3.zero;
        }
    }        
}
