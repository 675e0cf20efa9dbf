/*
 * Tracks one shuttle's rally state from trigger contacts. The first Ground contact plays a red
 * particle burst and latches Hit and the local landing position. The first Net contact latches
 * PassNet and the world height there. A lingering Net contact after landing sets passNetHeight to
 * -1 when the shuttle is above the net and outside the central z band. Initialize returns it to
 * localSpace and clears the latches.
 */
using UnityEngine;

namespace Low_Level_Training.All_In_One
{
    public class Shuttle : MonoBehaviour
    {
        [SerializeField]
        private GameObject groundVfx;
        [SerializeField]
        private GameObject netVfx;
        [SerializeField]
        private Rigidbody rigid;
        [SerializeField]
        private GameObject localSpace;
        
        [SerializeField]
        const float netHeight = 0.3f;
        [SerializeField]
        const float netMargin = 1.65f;

        public bool Hit { get; private set; }
        public bool PassNet { get; private set; }
        public Vector3 groundHitPos { get; private set; }
        public float passNetHeight { get; private set; }
        
        public Rigidbody Rigid
        {
            get { return rigid; }
        }

        private void Start()
        {

        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Ground"))
            {
                // Hit latches, so later bounces neither replay the effect nor overwrite
                // groundHitPos until Initialize.
                if(groundVfx == null || Hit) return;

                var particles = groundVfx.GetComponent<ParticleSystem>();
                var main = particles.main;
                main.startColor = new Color(1, 0, 0);
                groundVfx.GetComponent<ParticleSystem>().Play();
                
                Hit = true;
                groundHitPos = transform.localPosition;
            }
            if (other.CompareTag("Net"))
            {
                if (netVfx == null || PassNet) return;
                // World-space y, unlike groundHitPos, which is local.
                passNetHeight = transform.position.y;
                
                PassNet = true;
            }
        }
        private void OnTriggerStay(Collider other)
        {
            if (other.CompareTag("Net"))
            {
                // Runs only after landing and while no net crossing has been recorded.
                if (!Hit || PassNet) return;
                
                // Net height shifted by one physics step of vertical motion: vy = -5 with
                // fixedDeltaTime 0.02 lowers 0.3 to 0.2, so y = 0.5 goes on.
                if (transform.position.y <= netHeight + rigid.velocity.y * Time.fixedDeltaTime) return;
                // Contacts with z inside [-1.65, 1.65] stop here; only those beyond the band reach
                // the marker below.
                if (transform.position.z >= -netMargin && transform.position.z <= netMargin) return;
                
                passNetHeight = -1; //BackNetに当たって後方に進んだ時に-1を返す
                Debug.Log($"Back Net Collided !, {name}");
            }
        }

        public void Initialize()
        {
            transform.localPosition = localSpace.transform.localPosition;
            rigid.velocity = Vector3.zero;
            var particles = groundVfx.GetComponent<ParticleSystem>();
            var main = particles.main;
            main.startColor = new Color(1, 0, 0);
            groundVfx.GetComponent<ParticleSystem>().Play();
            Hit = false;
            PassNet = false;
            // 0 means nothing recorded, distinct from -1; groundHitPos keeps its old value.
            passNetHeight = 0;

        }
    }
}
