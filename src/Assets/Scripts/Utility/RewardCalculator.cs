/*
 * Static reward and penalty formulas for distance, racket speed, hit direction and net clearance,
 * callable without an agent instance.
 */
namespace Badminton.Utility
{
    using UnityEngine;

    public static class RewardCalculator
    {
        /// <summary>
        /// Linear mode pays 1 at distance 0, falling to 0 at 0.5 and beyond. Exponential mode gives
        /// exp(-0.1·d²), about 0.67 at d = 2. Any other mode falls back to linear.
        /// </summary>
        public static float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            var distance = Vector3.Distance(targetPosition, endEffectorPosition);

            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (distance > 0.5f)
                    {
                        return 0f;
                    }

                    return (0.5f - distance) * 2f;
                case DistanceCalcMode.Exponential:
                    return Mathf.Exp(-0.1f * distance * distance);
                default:
                    if (distance > 0.5f)
                    {
                        return 0f;
                    }

                    return (0.5f - distance) * 2f;
            }
        }


        public static float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            // A speed of 10 with maxSpeed 20 gives 0.5; any speed above maxSpeed gives 1.
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }

        /// <summary>
        /// Returns 0, 0.5 or 1: half a point for positive y and half for positive z.
        /// </summary>
        public static float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            var reward = 0f;
            if (velocity.y > 0f)
            {
                reward += 0.5f;
            }

            if (velocity.z > 0f)
            {
                reward += 0.5f;
            }

            return reward;
        }

        /// <summary>
        /// Zero at or above the threshold; below it, falls linearly to -0.5 at height 0.
        /// </summary>
        public static float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
            {
                return 0f;
            }

            return -0.5f * (1 - height / threshold);
        }
    }


}
