/*
 * Shuttle that reacts to trigger contacts: touching Ground sets Hit and plays its particle effect
 * in red, touching Net plays the same effect in yellow. Initialize stops the body and clears Hit.
 */
using UnityEngine;

namespace Low_Level_Training.Hit_Forward
{
    public class Shuttle : MonoBehaviour
    {
        [SerializeField]
        private GameObject shuttleVfx;
        [SerializeField]
        private Rigidbody rigid;
        [SerializeField]
        private GameObject localSpace;

        public bool Hit { get; private set; }

        public Rigidbody Rigid
        {
            get { return rigid; }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Ground"))
            {
                // Set before the null check so landing is recorded even with no effect assigned.
                Hit = true;
                if (shuttleVfx == null) return;
                var particles = shuttleVfx.GetComponent<ParticleSystem>();
                var main = particles.main;
                main.startColor = new Color(1, 0, 0);
                shuttleVfx.GetComponent<ParticleSystem>().Play();
            }
            if (other.CompareTag("Net"))
            {
                if (shuttleVfx == null) return;
                var particles = shuttleVfx.GetComponent<ParticleSystem>();
                var main = particles.main;
                main.startColor = new Color(1, 1, 0);
                shuttleVfx.GetComponent<ParticleSystem>().Play();
            }
        }

        public void Initialize()
        {
            // Position is left where it is; only motion and Hit are reset.
            rigid.velocity = Vector3.zero;
            Hit = false;
        }
    }
}
