/*
 * Tests that run whole badminton scenes through TestScene with heuristic agents and check how the
 * rally managers end episodes and pay rewards. The Rally helper moves rackets into the shuttle's
 * path with Swing to play a set number of hits. It then ticks until agent 0's episode ends and
 * removes the ordinary per-step share, so only the ending reward is compared. One theory checks
 * that reward against the hit count, or against a direction and court formula for one manager.
 * Another checks that 40 seeded serves pass still rackets. The last follows one manager's episode
 * counts through a serve, two returns and a scored landing.
 */
using System.Linq;
using Unity.MLAgents.Policies;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

namespace BadmintonTests
{
    public class RallyTests
    {
        // Plays one rally: the player on whose side the shuttle comes swings it back, for the given number of hits,
        // then runs to the step that ends the first agent's episode. Returns each agent's reward on that step,
        // less the reward one ordinary step gives it, the last hitter, its racket's hit velocity and the court flag.
        private static (float[] Rewards, int Hitter, Vector3 HitVelocity, bool Court) Rally(TestScene scene, int hits)
        {
            // When hits is 0 the loop is skipped and player 0's racket is the one read below.
            var player = 0;
            for (var hit = 0; hit < hits; hit++)
            {
                // Waits until the shuttle is more than 2 from z = 0, below 5 high and moving
                // further into the side it is on, so it is heading toward that side's player.
                scene.RunUntil(() => Mathf.Abs(scene.Shuttle.position.z) > 2f && scene.Shuttle.position.y < 5f
                    && Mathf.Sign(scene.ShuttleRigid.velocity.z) == Mathf.Sign(scene.Shuttle.position.z), "the shuttle reaching a player");
                // The side decides the hitter: negative z is player 0, positive z is player 1.
                player = scene.Shuttle.position.z < 0f ? 0 : 1;
                // The z part of the swing is flipped for player 1, so each player hits toward the
                // other side.
                scene.Swing(player, new Vector3(0f, 1.4f, player == 0 ? 1.8f : -1.8f));
            }

            var agents = scene.Scene.Agents;
            // Episode counts before the end, used to detect the step that closes the rally.
            var ended = agents.Select(a => a.Episodes.Count).ToArray();
            var before = agents.Select(a => a.GetCumulativeReward()).ToArray();
            // One plain tick measures the per-step reward. The ending step also pays it, so it is
            // subtracted on return.
            scene.Tick();
            var step = agents.Select((a, i) => a.GetCumulativeReward() - before[i]).ToArray();
            var racket = scene.Scene.Players[player].Racket;
            var hitVelocity = Vector3.zero;
            var last = Vector3.zero;
            for (var i = 0; i < 3000 && agents[0].Episodes.Count == ended[0]; i++)
            {
                // These three values are read before each tick. When the loop stops they hold what
                // was there just before the ending step.
                before = agents.Select(a => a.GetCumulativeReward()).ToArray();
                // HitVelocity is read by name through reflection from the racket's runtime type
                // and then unboxed to Vector3.
                hitVelocity = (Vector3)racket.GetType().GetProperty("HitVelocity").GetValue(racket);
                last = scene.Shuttle.position;
                scene.Tick();
            }
            // IndexOf maps each agent back to its count, so each agent must have exactly one more
            // episode.
            if (agents.Any(a => a.Episodes.Count != ended[agents.IndexOf(a)] + 1))
            {
                throw new XunitException("the rally did not end both agents' episodes once");
            }
            // The last episode's total minus the cumulative reward before the ending tick is that
            // tick's reward, and removing step leaves the ending bonus.
            var rewards = agents.Select((a, i) => a.Episodes.Last().Reward - before[i] - step[i]).ToArray();
            // The court flag is true only when the shuttle's last position lies between 0 and 6.7
            // on z.
            return (rewards, player, hitVelocity, last.z > 0f && last.z < 6.7f);
        }

        [Theory]
        [InlineData("Low_Level_Training.Lateral_Move_version12.RallyManager")]
        [InlineData("Low_Level_Training.Rally_Translate.RallyManager")]
        [InlineData("High_Level_Training.Rally_HRL_version1.RallyManager")]
        [InlineData("High_Level_Training.Rally_Translate_Low_Level.RallyManager")]
        public void EachRallyIsRewardedAsItsManagerCountsIt(string manager)
        {
            var scene = new TestScene(manager, BehaviorType.HeuristicOnly);
            scene.RunUntil(() => scene.Agent.Episodes.Any(e => e.Steps > 0), "the first serve landing");

            // Three rallies are played in one scene: two hits, then one, then one.
            foreach (var hits in new[] { 2, 1, 1 })
            {
                var (rewards, hitter, hitVelocity, court) = Rally(scene, hits);

                // For this manager, only the last hitter is paid.
                if (manager.Contains("Translate_Low_Level"))
                {
                    // Each half is earned separately. Upward and forward gives 1, one of the two
                    // gives 0.5, and neither gives 0.
                    var direction = (hitVelocity.y > 0f ? 0.5f : 0f) + (hitVelocity.z > 0f ? 0.5f : 0f);
                    // Worked example: direction 1 with court true gives 0.25 + 0.25 + 0.5 = 1.
                    // Direction 0 with court false gives 0.25.
                    Assert.Equal(0.25f + 0.25f * direction + (court ? 0.5f : 0f), rewards[hitter], 4);
                    Assert.Equal(0f, rewards[1 - hitter], 4);
                }
                else
                {
                    // The other managers pay both agents the rally's hit count, so 2, then 1, then
                    // 1, to 4 decimal places.
                    Assert.Equal(hits, rewards[0], 4);
                    Assert.Equal(hits, rewards[1], 4);
                }
            }
        }

        [Theory]
        [InlineData("Low_Level_Training.Lateral_Move_version12.RallyManager")]
        [InlineData("Low_Level_Training.Rally.EnvironmentManager")]
        [InlineData("Low_Level_Training.Rally_Translate.RallyManager")]
        [InlineData("High_Level_Training.Rally_HRL_version1.RallyManager")]
        [InlineData("High_Level_Training.Rally_Translate_Low_Level.RallyManager")]
        public void ServesPassBothStillRacketsUntouched(string manager)
        {
            var scene = new TestScene(manager, BehaviorType.HeuristicOnly, seed: 7);
            var shuttle = scene.Scene.Shuttle.GetComponent<Shuttle>();
            // Stops at the first registered hit or once 40 episodes exist, within 8000 ticks.
            // RunUntil throws if neither happens.
            scene.RunUntil(() => shuttle.Hit || scene.Agent.Episodes.Count >= 40, "40 serves", 8000);
            // Shows that the run stopped on the episode count and that no still racket hit the
            // shuttle.
            Assert.False(shuttle.Hit);
        }

        [Fact]
        public void RallyEnvironmentEndsTheOpponentsEpisodeOnEachHitAndRewardsALandingInCourt()
        {
            var scene = new TestScene("Low_Level_Training.Rally.EnvironmentManager", BehaviorType.HeuristicOnly);
            var player1 = scene.Scene.Agents[0];
            var player2 = scene.Scene.Agents[1];
            var shuttle = scene.Scene.Shuttle.GetComponent<Shuttle>();
            scene.RunToEpisodeEnd(player1);
            // The serve after the first episode heads toward negative z, player 0's side.
            Assert.True(scene.ShuttleRigid.velocity.z < 0f);

            scene.RunUntil(() => scene.Shuttle.position.z < -2f && scene.Shuttle.position.y < 5f, "the serve reaching player 1");
            var ended = (player1.Episodes.Count, player2.Episodes.Count);
            scene.Swing(0, new Vector3(0f, 1.4f, 1.8f));
            // Player 0's hit ends only player 2's episode.
            Assert.Equal((ended.Item1, ended.Item2 + 1), (player1.Episodes.Count, player2.Episodes.Count));
            scene.RunUntil(() => scene.Shuttle.position.z > 2f && scene.Shuttle.position.y < 5f, "the return reaching player 2");
            scene.Swing(1, new Vector3(0f, 1.4f, -1.8f));
            // Player 1's return then ends player 1's episode, so each side's episode closes when
            // the other hits.
            Assert.Equal((ended.Item1 + 1, ended.Item2 + 1), (player1.Episodes.Count, player2.Episodes.Count));
            Assert.Equal(15f, shuttle.InitialSpeed);
            // After the return the shuttle is on the positive side moving toward negative z at the
            // asserted initial speed of 15.
            Assert.True(scene.ShuttleRigid.velocity.z < 0f && scene.Shuttle.position.z > 2f);

            scene.RunUntil(() => scene.Shuttle.position.z < -2f && scene.Shuttle.position.y < 5f, "the new serve reaching player 1");
            scene.Swing(0, new Vector3(0f, 1.2f, 1.2f));
            var court = false;
            var ground = Vector3.zero;
            // The callback runs before every tick, so court and ground hold the values from just
            // before the ending step.
            var reward = scene.RunToEpisodeEnd(player1, () =>
            {
                court = shuttle.ReachOpponentCourt;
                ground = shuttle.groundHitPos;
            });
            var target = scene.Scene.Players[0].Target.transform.localPosition;
            Assert.True(court);
            // The expected value is 0.25 + 0.75·exp(−0.1·d²), with d the ground distance from
            // landing to target. For example, d = 2 gives 0.25 + 0.75·0.67032 ≈ 0.7527.
            Assert.Equal(0.25f + 0.75f * Mathf.Exp(-0.1f * (ground - new Vector3(target.x, 0f, target.z)).sqrMagnitude), reward, 4);
        }
    }
}
