using System;
using System.Reflection;
using Unity.MLAgents;
using UnityEngine;
using Xunit;

namespace BadmintonTests
{
    public class HumanoidTests
    {
        // What an agent's reward rule reads at the landing, as last seen before the landing step.
        private class Landing
        {
            public bool Hit;
            public bool Court;
            public bool PassNet;
            public float NetHeight;
            public Vector3 Ground;
            public Vector3 HitVelocity;
            public Vector3 Target;
            public Vector3 TargetVelocity;
            public Vector3 Position;
            public float Speed;
        }

        /// <summary>
        /// A missing property yields the default, so a rule that never uses that field sees false
        /// or zero.
        /// </summary>
        private static T Read<T>(object source, string name)
        {
            var property = source.GetType().GetProperty(name);
            return property == null ? default : (T)property.GetValue(source);
        }

        /// <summary>
        /// Adds 0.5 for upward and 0.5 for forward (+z). (0,1.4,1.2) gives 1.
        /// </summary>
        private static float Direction(Vector3 v) => (v.y > 0f ? 0.5f : 0f) + (v.z > 0f ? 0.5f : 0f);

        /// <summary>
        /// Clearing height as a share of 1.7, clamped to 0..1. A height of 0.85 gives 0.5.
        /// </summary>
        private static float NetShare(float height) => height < 0f ? 0f : height >= 1.7f ? 1f : height / 1.7f;

        /// <summary>
        /// Squared ground distance from the target. With coef 0.1, 2 m away gives e^-0.4 ≈ 0.670.
        /// </summary>
        private static float Near(Landing l, float coef) => Mathf.Exp(-coef * (l.Ground - l.Target).sqrMagnitude);

        // Serves (or drops) the shuttle, swings the racket on its path and runs to the landing, in a training area
        // placed off the world origin as a scene of several areas has them.
        private static (TestScene Scene, Landing Landing, float Reward) HitAndLand(string environment, Vector3 swing)
        {
            var scene = new TestScene(environment);
            // Moving the root off the origin exposes any rule that mixes world and local
            // positions.
            scene.Scene.Root.transform.position = new Vector3(0f, 0f, -10f);
            var shuttle = scene.Scene.Shuttle.GetComponent<MonoBehaviour>();
            var racket = scene.Scene.Players[0].Racket;
            scene.Tick();
            scene.RunUntil(() => scene.Shuttle.localPosition.z < -1.5f && scene.Shuttle.localPosition.y < 2.3f, "the shuttle reaching the agent");
            scene.Swing(0, swing);
            var landing = new Landing();
            var reward = scene.RunToEpisodeEnd(scene.Agent, () =>
            {
                landing.Hit = Read<bool>(shuttle, "Hit");
                landing.Court = Read<bool>(shuttle, "ReachOpponentCourt");
                landing.PassNet = Read<bool>(shuttle, "PassNet");
                landing.NetHeight = Read<float>(shuttle, "passNetHeight");
                landing.Ground = Read<Vector3>(shuttle, "groundHitPos");
                landing.HitVelocity = Read<Vector3>(racket, "HitVelocity");
                // The target is compared on the ground plane, so its height is dropped.
                var target = scene.Scene.Players[0].Target.transform.localPosition;
                landing.Target = new Vector3(target.x, 0f, target.z);
                landing.Position = scene.Shuttle.position;
                landing.Speed = Read<float>(shuttle, "InitialSpeed");
                // A private field, absent in some agents, in which case zero is used.
                var goal = scene.Agent.GetType().GetField("targetVelocity", BindingFlags.Instance | BindingFlags.NonPublic);
                landing.TargetVelocity = goal == null ? Vector3.zero : (Vector3)goal.GetValue(scene.Agent);
            });
            return (scene, landing, reward);
        }

        [Theory]
        [InlineData("Low_Level_Training.To_Court.BadmintonAgent")]
        [InlineData("Low_Level_Training.To_Court_Wrist.BadmintonAgent")]
        [InlineData("Low_Level_Training.Net.BadmintonAgent")]
        [InlineData("Low_Level_Training.Locate_Arm.BadmintonAgent")]
        [InlineData("Low_Level_Training.Target.BadmintonAgent")]
        [InlineData("Low_Level_Training.Rover_Locate_Arm.BadmintonAgent")]
        [InlineData("Low_Level_Training.All_In_One.BadmintonAgent")]
        [InlineData("Low_Level_Training.Hit_Forward.BadmintonAgent")]
        [InlineData("Experiment_Low_Level_Training.BadmintonAgent")]
        public void HitBackIsRewardedByTheAgentsOwnRule(string environment)
        {
            var (scene, l, reward) = HitAndLand(environment, new Vector3(0f, 1.4f, 1.2f));

            Assert.True(l.Hit);
            Assert.Equal(new Vector3(0f, 1.4f, 1.2f), l.HitVelocity);
            // The clearing height only counts when the shuttle passed the net.
            var net = l.PassNet ? NetShare(l.NetHeight) : 0f;
            float expected;
            // The second-to-last name segment picks the rule, so the Experiment environment falls
            // to the default case.
            switch (environment.Split('.')[environment.Split('.').Length - 2])
            {
                case "To_Court":
                    expected = 0.25f + 0.25f * Direction(l.HitVelocity) + (l.Court ? 0.5f : 0f);
                    break;
                case "To_Court_Wrist":
                    expected = (0.25f + 0.25f * Direction(l.HitVelocity) + (l.Court ? 0.5f : 0f)) * 0.5f + 0.5f * Near(l, 0.1f);
                    break;
                case "Net":
                    expected = 0.5f * (0.5f + 0.5f * Direction(l.HitVelocity)) + 0.5f * net;
                    break;
                case "Locate_Arm":
                    expected = 1f;
                    break;
                case "Target":
                case "Rover_Locate_Arm":
                    var coef = environment.Contains("Target") ? 0.1f : 0.01f;
                    // The target bonus only counts when the net share is full, that is, at a
                    // clearing height of 1.7 or more.
                    expected = 0.25f * (0.5f + 0.5f * Direction(l.HitVelocity)) + 0.25f * net + (net == 1f ? 0.5f * Near(l, coef) : 0f);
                    break;
                case "All_In_One":
                    expected = 0.25f + 0.25f * Direction(l.HitVelocity) + 0.25f * net + (net == 1f ? 0.25f * Near(l, 0.1f) : 0f);
                    break;
                case "Hit_Forward":
                    expected = 0.5f + 0.5f * Direction(l.HitVelocity);
                    break;
                default:
                    // The penalty grows as the shuttle passes lower under 1.7. At 0.85 it is
                    // -0.25.
                    var below = l.PassNet && l.NetHeight < 1.7f ? -0.5f * (1f - l.NetHeight / 1.7f) : 0f;
                    expected = 0.25f + 0.25f * Direction(l.HitVelocity) + 0.5f * Near(l, 0.1f) + below;
                    break;
            }
            Assert.Equal(expected, reward, 4);
            Assert.True(l.Court || !environment.Contains("To_Court"));
            Assert.True(l.PassNet || !environment.Contains("Net"));
            Assert.False(Read<bool>(scene.Scene.Shuttle.GetComponent<MonoBehaviour>(), "Hit"));
            // After the episode the shuttle is reset above the height of 1.
            Assert.True(scene.Shuttle.localPosition.y > 1f);
        }

        [Theory]
        [InlineData("Low_Level_Training.Lateral_Move_version3.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move_version4.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move_version5.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move_version9.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move_version13.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move_version14.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move_version15.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move.LateralMove.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move.Rigid.BadmintonAgent")]
        public void LateralMoverHitIsRewardedByItsRuleAndAMissEndsTheNextEpisode(string environment)
        {
            var (scene, l, reward) = HitAndLand(environment, new Vector3(0f, 1.4f, 1.8f));

            Assert.True(l.Hit);
            float expected;
            // "LateralMove" and "Rigid" take the default rule.
            switch (environment.Split('.')[environment.Split('.').Length - 2])
            {
                case "Lateral_Move_version9":
                    expected = (0.25f + 0.25f * Direction(l.HitVelocity) + (l.Court ? 0.5f : 0f)) * 0.5f + 0.5f * Near(l, 0.1f);
                    break;
                case "Lateral_Move_version13":
                    // Scored by the shuttle's last position past 0.1 in the player's side frame,
                    // not by the court flag.
                    expected = 0.25f + 0.25f * Direction(l.HitVelocity) + (scene.Scene.Players[0].Side.transform.InverseTransformPoint(l.Position).z > 0.1f ? 0.5f : 0f);
                    break;
                case "Lateral_Move_version14":
                    var cos = Vector3.Dot(l.HitVelocity, l.TargetVelocity) / (l.HitVelocity.magnitude * l.TargetVelocity.magnitude);
                    // 0.5 plus a quarter of direction match and speed match, so an exact match
                    // gives 1.
                    expected = 0.5f + 0.25f * (cos + Mathf.Exp(-1.5f * Mathf.Abs(l.HitVelocity.magnitude - l.TargetVelocity.magnitude)));
                    break;
                case "Lateral_Move_version15":
                    expected = Mathf.Exp(-0.1f * (l.HitVelocity - l.TargetVelocity).sqrMagnitude);
                    break;
                default:
                    expected = 0.25f + 0.25f * Direction(l.HitVelocity) + (l.Court ? 0.5f : 0f);
                    break;
            }
            Assert.Equal(expected, reward, 4);
            // "version1" also matches versions 13 to 15, whose rules do not use the court flag.
            Assert.True(l.Court || environment.Contains("version1"));
            // Launch speed is five times the hit speed, capped at 60. |(0,1.4,1.8)| ≈ 2.280 gives
            // 11.40.
            Assert.Equal(Mathf.Min(60f, 5f * l.HitVelocity.magnitude), l.Speed, 4);

            Assert.False(scene.Scene.Shuttle.GetComponent<Shuttle>().Hit);
            // The following episode, with no swing, must score nothing.
            Assert.Equal(0f, scene.RunToEpisodeEnd(scene.Agent));
        }

        [Theory]
        [InlineData("Low_Level_Training.Translate_version3.BadmintonAgent")]
        [InlineData("Low_Level_Training.Translate_version4.BadmintonAgent")]
        [InlineData("Low_Level_Training.Translate_version9.BadmintonAgent")]
        public void TranslatorHitIsRewardedForMatchingTheTargetVelocity(string environment)
        {
            var (scene, l, reward) = HitAndLand(environment, new Vector3(0.5f, 1.2f, 1.4f));
            float Rule(Vector3 hit, Vector3 target)
            {
                var cos = Vector3.Dot(hit, target) / (hit.magnitude * target.magnitude);
                var magnitude = Mathf.Exp(-1.5f * Mathf.Abs(hit.magnitude - target.magnitude));
                // Version 9 uses a Gaussian on the squared difference. The others average 1 - sin
                // of the angle, which is 0 once pointing away, with speed match.
                return environment.Contains("version9")
                    ? Mathf.Exp(-0.1f * (hit - target).sqrMagnitude)
                    : 0.5f * ((cos < 0f ? 0f : 1f - Mathf.Sqrt(1f - cos * cos)) + magnitude);
            }

            Assert.True(l.Hit);
            Assert.NotEqual(Vector3.zero, l.TargetVelocity);
            Assert.Equal(Rule(l.HitVelocity, l.TargetVelocity), reward, 4);

            Assert.False(scene.Scene.Shuttle.GetComponent<Shuttle>().Hit);
            Assert.Equal(0f, scene.RunToEpisodeEnd(scene.Agent));

            scene.RunUntil(() => scene.Shuttle.localPosition.z < -1.5f && scene.Shuttle.localPosition.y < 2.3f, "the next shuttle reaching the agent");
            var goal = (Vector3)scene.Agent.GetType().GetField("targetVelocity", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scene.Agent);
            // Opposite the goal, cos is -1, so only the speed term (or, for version 9, the
            // distance 2 + |goal|) counts.
            var backward = -2f * goal.normalized;
            scene.Swing(0, backward);
            Assert.Equal(Rule(backward, goal), scene.RunToEpisodeEnd(scene.Agent), 4);
        }


        [Fact]
        public void ShuttleKeepsTheStateOfOneServeUntilInitialized()
        {
            var scene = new TestScene("Low_Level_Training.To_Court.BadmintonAgent");
            var shuttle = scene.Scene.Shuttle.GetComponent<Shuttle>();
            scene.Tick();

            scene.Shuttle.position = new Vector3(0.5f, 2f, -1f);
            shuttle.ShootOnStart(new Vector3(0f, 0f, 20f));
            // The clearing height is recorded once per serve and does not change as the shuttle
            // flies on.
            scene.Tick(4);
            Assert.True(shuttle.PassNet);
            Assert.Equal(2f, shuttle.passNetHeight, 1);
            scene.Tick(4);
            Assert.Equal(2f, shuttle.passNetHeight, 1);

            scene.Shuttle.position = new Vector3(0.5f, 0.1f, 3f);
            shuttle.Rigid.velocity = new Vector3(0f, -3f, 0f);
            scene.Tick();
            Assert.True(shuttle.ReachOpponentCourt);
            Assert.Equal(3f, shuttle.groundHitPos.z, 4);
            Assert.InRange(shuttle.groundHitPos.y, 0f, 0.05f);
            Assert.False(shuttle.Hit);

            // After Initialize clears velocity and flags, a shuttle on the racket registers a hit
            // on the next tick.
            scene.Shuttle.position = scene.Scene.Players[0].Racket.transform.position;
            shuttle.Initialize();
            Assert.Equal(Vector3.zero, shuttle.Rigid.velocity);
            Assert.False(shuttle.PassNet || shuttle.ReachOpponentCourt);
            scene.Tick();
            Assert.True(shuttle.Hit);
        }

        [Fact]
        public void ServeAndHitSlowDownToFourTenthsOverSixTenthsOfASecond()
        {
            var scene = new TestScene("Low_Level_Training.To_Court.BadmintonAgent");
            var shuttle = scene.Scene.Shuttle.GetComponent<Shuttle>();
            scene.Tick(15);
            // The serve leaves at 15 and is at 10.5 (0.7 × 15) after fifteen ticks.
            Assert.Equal(15f, shuttle.InitialSpeed);
            Assert.Equal(10.5f, shuttle.Rigid.velocity.magnitude, 3);

            scene.RunUntil(() => scene.Shuttle.localPosition.z < -1.5f, "the serve reaching the agent");
            scene.Swing(0, new Vector3(0f, 1.4f, 1.8f));
            scene.Tick(14);
            // 5 × 2.280 ≈ 11.40 at the hit gives 7.98 at 0.7 and 4.56 at 0.4.
            Assert.Equal(5f * new Vector3(0f, 1.4f, 1.8f).magnitude * 0.7f, shuttle.Rigid.velocity.magnitude, 3);
            scene.Tick(15);
            Assert.Equal(5f * new Vector3(0f, 1.4f, 1.8f).magnitude * 0.4f, shuttle.Rigid.velocity.magnitude, 3);
            scene.Tick();
            var slowed = shuttle.Rigid.velocity;
            scene.Tick(5);
            // Once slowed, the z velocity stays fixed.
            Assert.Equal(slowed.z, shuttle.Rigid.velocity.z, 4);
        }

        [Fact]
        public void LateralMoveIsRewardedTowardTheShuttleAndPenalisedAway()
        {
            var scene = new TestScene("Low_Level_Training.Lateral_Move.LateralMove.BadmintonAgent", Unity.MLAgents.Policies.BehaviorType.HeuristicOnly);
            var hips = scene.Scene.Players[0].BodyParts["hips"].transform;
            scene.Tick(2);
            // Sign of the shuttle's x offset from the racket, so +1 or -1.
            var toward = Mathf.Sign(scene.Shuttle.position.x - scene.Scene.Players[0].Racket.transform.position.x);

            Input.SetAxis("Horizontal", toward);
            var x = hips.localPosition.x;
            var reward = scene.Agent.GetCumulativeReward();
            scene.Tick();
            Assert.Equal(0.001f, scene.Agent.GetCumulativeReward() - reward, 5);
            // The hips move sideways at 3 per second of full input.
            Assert.Equal(x + toward * 3f * Time.fixedDeltaTime, hips.localPosition.x, 4);

            Input.SetAxis("Horizontal", -toward);
            reward = scene.Agent.GetCumulativeReward();
            scene.Tick();
            // Moving away costs half of what moving toward earns.
            Assert.Equal(-0.0005f, scene.Agent.GetCumulativeReward() - reward, 5);
        }


        [Theory]
        [InlineData("Low_Level_Training.Net.BadmintonAgent")]
        [InlineData("Low_Level_Training.Target.BadmintonAgent")]
        [InlineData("Low_Level_Training.Rover_Locate_Arm.BadmintonAgent")]
        public void PenalizedMovementCostsTheSquaredChangeOfJointVelocity(string environment)
        {
            var scene = new TestScene(environment, Unity.MLAgents.Policies.BehaviorType.HeuristicOnly);
            // The private flag switches the movement cost on.
            scene.Agent.GetType().GetField("penalizeMovement", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(scene.Agent, true);
            scene.Tick(2);

            scene.Scene.Players[0].BodyParts["chest"].GetComponent<Rigidbody>().velocity = new Vector3(2f, 0f, 0f);
            var reward = scene.Agent.GetCumulativeReward();
            scene.Tick();

            // A chest velocity of 2 costs 0.001 × 2² = 0.004 in one step.
            Assert.Equal(-0.004f, scene.Agent.GetCumulativeReward() - reward, 5);
        }
    }
}
