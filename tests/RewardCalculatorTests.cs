/*
 * Checks RewardCalculator's distance, racket-speed, hit-direction and net-height terms with small
 * worked inputs, each compared to 4 decimal places.
 */
using Badminton.Utility;
using UnityEngine;
using Xunit;

namespace BadmintonTests
{
    public class RewardCalculatorTests
    {
        /// <summary>
        /// Worked examples: linear gives 1 − 2·0.2 = 0.6, and 0.6 gives 0. Exponential at 2 gives
        /// exp(−0.1·4) ≈ 0.67032. An undefined mode value 7 at 0.3 is expected to give the linear
        /// 0.4.
        /// </summary>
        [Theory]
        [InlineData(0.2f, DistanceCalcMode.Linear, 0.6f)]
        [InlineData(0.6f, DistanceCalcMode.Linear, 0f)]
        [InlineData(2f, DistanceCalcMode.Exponential, 0.67032f)]
        [InlineData(0.3f, (DistanceCalcMode)7, 0.4f)]
        public void DistanceRewardIsLinearInsideHalfAMetreOrExponential(float distance, DistanceCalcMode mode, float expected)
        {
            var reward = RewardCalculator.GetRewardFromDistance(new Vector3(1f, 0f, 2f), new Vector3(1f, 0f, 2f + distance), mode);

            Assert.Equal(expected, reward, 4);
        }

        /// <summary>
        /// Speed (0, 3, 4) has length 5, and 5/10 = 0.5. Length 50 would give 5, which is capped at
        /// 1.
        /// </summary>
        [Theory]
        [InlineData(3f, 4f, 10f, 0.5f)]
        [InlineData(30f, 40f, 10f, 1f)]
        public void RacketVelocityRewardIsSpeedOverMaximumClamped(float y, float z, float maxSpeed, float expected)
        {
            Assert.Equal(expected, RewardCalculator.GetRewardFromRacketVelocity(new Vector3(0f, y, z), maxSpeed), 4);
        }

        /// <summary>
        /// The x part of 5 has no effect on the result. Only the signs of y and z count.
        /// </summary>
        [Theory]
        [InlineData(1f, 1f, 1f)]
        [InlineData(1f, -1f, 0.5f)]
        [InlineData(-1f, 1f, 0.5f)]
        [InlineData(-1f, -1f, 0f)]
        public void HitDirectionGivesAHalfForUpwardAndAHalfForForward(float y, float z, float expected)
        {
            Assert.Equal(expected, RewardCalculator.GetRewardFromHitVelocityDirection(new Vector3(5f, y, z)));
        }

        /// <summary>
        /// At the threshold the penalty is 0. At half the threshold, 0.85, it is −0.25.
        /// </summary>
        [Theory]
        [InlineData(1.7f, 0f)]
        [InlineData(0.85f, -0.25f)]
        public void NetPassBelowTheThresholdIsPenalised(float height, float expected)
        {
            Assert.Equal(expected, RewardCalculator.GetPenaltyFromNetPassHeight(height, 1.7f), 4);
        }
    }
}
