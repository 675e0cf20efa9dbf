using System;
using Badminton_Shrink;
using Unity.MLAgents.Policies;
using UnityEngine;
using Xunit;

namespace BadmintonTests
{
    public class ArmRobotTests
    {
        // Runs the served shuttle to the robot's side and swings the racket on its path (swing in the robot's frame);
        // reports the reward the hit gave.
        private static (TestScene Scene, ShuttleManager Shuttle, Racket Racket) ServeAndSwing(string environment, Vector3 swing, Action<float> rewarded)
        {
            var scene = new TestScene(environment, BehaviorType.HeuristicOnly);
            var shuttle = scene.Scene.Shuttle.GetComponent<ShuttleManager>();
            var racket = (Racket)scene.Scene.Players[0].Racket;
            var before = 0f;
            // Records the cumulative reward as the hit fires, so the difference taken after the
            // swing is the hit's reward alone.
            racket.OnHit.AddListener(velocity => before = scene.Agent.GetCumulativeReward());
            scene.Tick();
            // Local position, so the test still works when the robot's side faces either way.
            scene.RunUntil(() => scene.Shuttle.localPosition.z < -1.5f, "the serve crossing the net");
            // The swing is given in the robot's frame and turned into world space for the racket.
            scene.Swing(0, scene.Scene.Players[0].Side.transform.TransformDirection(swing));
            Assert.True(racket.Hit);
            rewarded(scene.Agent.GetCumulativeReward() - before);
            return (scene, shuttle, racket);
        }

        [Theory]
        [InlineData("Badminton_Shrink.ArmRobotAgent_2d")]
        [InlineData("Badminton_Shrink.ArmRobotAgent_2d_Mirror")]
        [InlineData("Badminton_Shrink.ArmRobotAgent_2d_Distance")]
        [InlineData("Badminton_Shrink.ArmRobotAgent_2d_Variety")]
        public void ReturnedShotIsRewardedByTheAgentsOwnRule(string environment)
        {
            var hitReward = 0f;
            var (scene, shuttle, racket) = ServeAndSwing(environment, new Vector3(0f, 2f, 3f), r => hitReward = r);
            var target = scene.Agent.LastObservations;
            // The launch velocity is twice the swing: (0,2,3) gives (0,4,6), whose speed is √52 ≈
            // 7.211.
            var hitVelocity = scene.Scene.Players[0].Side.transform.TransformDirection(new Vector3(0f, 4f, 6f));
            Assert.Equal(hitVelocity.magnitude, shuttle.InitialSpeed, 4);

            var court = false;
            var land = Vector3.zero;
            // The callback runs before each step, so these keep the last values before the episode
            // ended. By the end the court flag is cleared again, which is why it is captured here.
            var landingReward = scene.RunToEpisodeEnd(scene.Agent, () =>
            {
                court = shuttle.ReachOpponentCourt;
                land = shuttle.LandPosition;
            });

            Assert.True(court);
            Assert.False(shuttle.ReachOpponentCourt);
            var origin = scene.Scene.Players[0].Side.transform;
            // The suffix after the last underscore picks the rule, so "2d" and "Mirror" both fall
            // to the default case.
            switch (environment.Substring(environment.LastIndexOf('_') + 1))
            {
                case "Distance":
                    Assert.Equal(1f, hitReward, 4);
                    // Landing z in the robot's frame against observation 16. For example, 2 off
                    // gives e^-1 ≈ 0.368.
                    Assert.Equal(Mathf.Exp(-0.5f * Mathf.Abs(origin.InverseTransformPoint(land).z - target[16])), landingReward, 4);
                    break;
                case "Variety":
                    var targetVelocity = new Vector3(target[16], target[17], target[18]);
                    // A hit earns 1 plus how close the hit velocity is to the target velocity in
                    // observations 16 to 18.
                    Assert.Equal(1f + Mathf.Exp(-0.5f * Vector3.Distance(hitVelocity, targetVelocity)), hitReward, 4);
                    Assert.Equal(0f, landingReward);
                    break;
                default:
                    Assert.Equal(1f, hitReward, 4);
                    Assert.Equal(1f, landingReward, 4);
                    break;
            }

            Assert.False(racket.Hit);
            Assert.True(shuttle.InitialSpeed > 0f);
            // The following episode has no swing and must earn nothing.
            Assert.Equal(0f, scene.RunToEpisodeEnd(scene.Agent));
        }

        [Theory]
        [InlineData("Badminton_Shrink.ArmRobotAgent_2d_Multi")]
        [InlineData("Badminton_Shrink.ArmRobotAgent_2d_Multi_Evaluation")]
        public void TwoRobotsRallyRewardsEachHitToBothAndEndsBothEpisodes(string environment)
        {
            var scene = new TestScene(environment, BehaviorType.HeuristicOnly);
            var leader = scene.Scene.Agents[0];
            var follower = scene.Scene.Agents[1];
            var rackets = new[] { (Racket)scene.Scene.Players[0].Racket, (Racket)scene.Scene.Players[1].Racket };
            scene.Tick();
            // In the two-robot scenes the serve already counts as a hit by the second robot's
            // racket.
            Assert.True(rackets[1].Hit);

            scene.RunUntil(() => scene.Shuttle.position.z < -1.5f, "the serve crossing the net");
            // Swings here are in world space: robot 0 hits toward +z and robot 1 toward -z.
            scene.Swing(0, new Vector3(0f, 2f, 4f));
            Assert.True(rackets[0].Hit);
            Assert.False(rackets[1].Hit);
            scene.RunUntil(() => scene.Shuttle.position.z > 1.5f, "the return crossing the net");
            scene.Swing(1, new Vector3(0f, 2f, -4f));
            Assert.True(rackets[1].Hit);
            scene.RunToEpisodeEnd(leader);

            Assert.Single(follower.Episodes);
            // Both agents end one episode with the same total, so each hit's reward went to both.
            Assert.Equal(0.4f, leader.Episodes[0].Reward, 4);
            Assert.Equal(0.4f, follower.Episodes[0].Reward, 4);
        }

        [Fact]
        public void ShooterServesFromTheOpponentCourtWithinItsRanges()
        {
            var scene = new TestScene("Badminton_Shrink.ArmRobotAgent_2d");
            scene.Tick();
            var shooter = scene.Scene.Root.GetComponentInChildren<ShuttleShooter>();
            // 200 random serves sample the ranges rather than prove them.
            for (var i = 0; i < 200; i++)
            {
                shooter.ShootShuttle_2d_Random(true);
                var position = scene.Shuttle.position;
                var velocity = scene.ShuttleRigid.velocity;
                // p runs from 0 at z = 1 to 1 at z = 6. At z = 3.5, p = 0.5, the lowest angle is
                // 30° and the speed lies in 15 to 21.25.
                var p = Mathf.InverseLerp(1f, 6f, position.z);
                // Elevation is measured against -z, the direction toward the robot.
                var phi = (float)System.Math.Atan2(velocity.y, -velocity.z) * Mathf.Rad2Deg;

                Assert.InRange(position.y, 1f, 1.5f);
                Assert.InRange(position.z, 1f, 6f);
                // The 0.01 margins absorb float rounding at the bounds.
                Assert.InRange(phi, Mathf.Lerp(45f, 15f, p) - 0.01f, 60.01f);
                Assert.InRange(velocity.magnitude, 5f * Mathf.Lerp(2f, 4f, p) - 0.01f, 5f * Mathf.Lerp(3f, 5.5f, p) + 0.01f);
            }
        }

        [Fact]
        public void EveryShotAndHitSlowsDownToFourTenthsOverSixTenthsOfASecond()
        {
            var scene = new TestScene("Badminton_Shrink.ArmRobotAgent_2d", BehaviorType.HeuristicOnly);
            var shuttle = scene.Scene.Shuttle.GetComponent<ShuttleManager>();
            scene.Tick();
            var served = shuttle.InitialSpeed;
            scene.Tick(14);
            // Fifteen ticks after the serve, speed is 0.7 of the launch speed.
            Assert.Equal(served * 0.7f, scene.ShuttleRigid.velocity.magnitude, 3);

            scene.Tick(30);
            scene.Swing(0, new Vector3(0f, 3f, 4f));
            // The swing (0,3,4) has length 5, and the hit launches at twice that, so 10, then 7
            // after fifteen ticks.
            Assert.Equal(10f, shuttle.InitialSpeed, 4);
            scene.Tick(14);
            Assert.Equal(7f, scene.ShuttleRigid.velocity.magnitude, 3);
        }

        [Fact]
        public void ShuttleReportsTheNetAndTheOpponentCourtItEnters()
        {
            var scene = new TestScene("Badminton_Shrink.ArmRobotAgent_2d", BehaviorType.HeuristicOnly);
            var shuttle = scene.Scene.Shuttle.GetComponent<ShuttleManager>();
            var netTouches = 0;
            var landings = 0;
            shuttle.OnPassNet.AddListener(() => netTouches++);
            shuttle.OnShuttleLand.AddListener(() => landings++);
            scene.Tick();

            // From the same spot, a steep shot clears the net without setting PassNet.
            scene.Shuttle.position = new Vector3(0f, 1.45f, -0.5f);
            shuttle.ShootOnStart(new Vector3(0f, 30f, 30f));
            scene.Tick();
            Assert.True(scene.Shuttle.position.z > 0f);
            Assert.False(shuttle.PassNet);

            scene.Shuttle.position = new Vector3(0f, 1.45f, -0.5f);
            // A flat shot sets PassNet and raises OnPassNet exactly once, but it does not count as
            // reaching the opponent court.
            shuttle.ShootOnStart(new Vector3(0f, 0f, 60f));
            scene.Tick();
            Assert.True(shuttle.PassNet);
            Assert.Equal(1, netTouches);
            Assert.False(shuttle.ReachOpponentCourt);

            // Dropped straight down on the far side, the landing is recorded at the drop's z.
            scene.Shuttle.position = new Vector3(1f, 0.3f, 3f);
            shuttle.ShootOnStart(new Vector3(0f, -10f, 0f));
            scene.Tick(2);
            Assert.True(shuttle.ReachOpponentCourt);
            Assert.Equal(3f, shuttle.LandPosition.z, 4);
            Assert.True(landings > 0);
        }

        [Fact]
        public void MotorControllerDrivesTheJointAndMovesTheRobotAlongItsOwnAxis()
        {
            var scene = new TestScene("Badminton_Shrink.ArmRobotAgent_2d_Multi", BehaviorType.HeuristicOnly);
            scene.Tick();
            var robot = scene.Scene.Agents[1].GetComponent<ArmMotorController>();
            var joint = scene.Scene.Players[1].Joint.GetComponent<ConfigurableJoint>();
            var start = robot.transform.position;

            robot.SetJointRotation(0f, 0.5f, 0f);
            robot.SetJointForce(0f);
            // Robot 1 faces -z, so a forward move of 1 lowers z by 2 per second.
            robot.TranslateMove(0f, 1f);

            // A rotation input of 0.5 targets half the joint's Y limit.
            var expected = Quaternion.Euler(0f, 0.5f * joint.angularYLimit.limit, 0f);
            Assert.Equal(expected.y, joint.targetRotation.y, 5);
            Assert.Equal(expected.w, joint.targetRotation.w, 5);
            // Even a force input of zero leaves the drive at 50.
            Assert.Equal(50f, joint.slerpDrive.maximumForce, 4);
            Assert.Equal(start.z - 2f * Time.fixedDeltaTime, robot.transform.position.z, 4);
            Assert.Equal(start.x, robot.transform.position.x, 4);
        }
    }
}
