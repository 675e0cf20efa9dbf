/*
 * Places a shuttle on the z axis and launches it back toward z = 0, using either random or fixed
 * start height, distance, angle and launch length. The launch vector lies in the y–z plane, with
 * dist·sin(phi) upward and dist·cos(phi) along z, scaled by multiplier and passed to
 * ShuttleManager.ShootOnStart.
 */
namespace Badminton_Shrink
{
    using UnityEngine;

    public class ShuttleShooter : MonoBehaviour
    {
        [SerializeField] private ShuttleManager shuttle;
        /// <summary>
        /// Scales the launch vector; in the fixed shot, dist 4 times 5 gives a vector of length 20.
        /// </summary>
        private float multiplier = 5f;

        // shooting parameters
        private const float max_z_max_range = 5.5f;
        private const float min_z_max_range = 4.0f;
        private const float max_z_min_range = 3f;
        private const float min_z_min_range = 2f;
        private const float phi_th_hi = 45f;
        private const float phi_th_low = 15f;
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {

        }

        public void ShootShuttle_2d_Random(bool positive)
        {
            shuttle.Initialize();
            var z = Random.Range(1f, 6f);
            var height = Random.Range(1f, 1.5f);

            // p runs from 0 at z = 1 to 1 at z = 6, so the lowest launch angle falls from 45° to
            // 15° as the start moves out, while the top stays 60°; z = 3.5 gives phi in [30, 60].
            var p = Mathf.InverseLerp(1f, 6f, z);
            var phi = Random.Range(Mathf.Lerp(phi_th_hi, phi_th_low, p), 60f);

            // Farther starts get longer launches: at p = 0.5, dist is drawn from [3, 4.25].
            var max = Mathf.Lerp(max_z_min_range, max_z_max_range, p);
            var min = Mathf.Lerp(min_z_min_range, min_z_max_range, p);
            var dist = Random.Range(min, max);

            if (positive)
            {
                shuttle.transform.position = new Vector3(0f, height, z);
            }
            else
            {
                shuttle.transform.position = new Vector3(0f, height, -z);
            }

            var y = dist * Mathf.Sin(phi * Mathf.Deg2Rad);
            var n = dist * Mathf.Cos(phi * Mathf.Deg2Rad);

            // A start at +z launches toward −z; the negative side mirrors it.
            if (positive)
            {
                var dir = new Vector3(0, y, -n) * multiplier;
                shuttle.ShootOnStart(dir);
            }
            else
            {
                var dir = new Vector3(0, y, n) * multiplier;
                shuttle.ShootOnStart(dir);
            }
        }

        public void ShootShuttle_2d_Fixed(bool positive)
        {
            var z = 4f;
            var height = 1.25f;

            // At 50° with dist 4, y ≈ 3.06 and the z part ≈ 2.57 before scaling.
            var phi = 50f;

            var dist = 4;


            if (positive)
            {
                shuttle.transform.position = new Vector3(0f, height, z);
            }
            else
            {
                shuttle.transform.position = new Vector3(0f, height, -z);
            }

            var y = dist * Mathf.Sin(phi * Mathf.Deg2Rad);
            var n = dist * Mathf.Cos(phi * Mathf.Deg2Rad);

            if (positive)
            {
                var dir = new Vector3(0, y, -n) * multiplier;
                shuttle.ShootOnStart(dir);

            }
            else
            {
                var dir = new Vector3(0, y, n) * multiplier;
                shuttle.ShootOnStart(dir);
            }
        }
    }

}
