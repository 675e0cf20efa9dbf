using System.Linq;
using UnityEngine;
using Xunit;

namespace BadmintonTests
{
    public class DropPointTests
    {
        [Theory]
        [InlineData("Low_Level_Training.To_Court.BadmintonAgent")]
        [InlineData("Low_Level_Training.To_Court_Wrist.BadmintonAgent")]
        [InlineData("Low_Level_Training.Lateral_Move_version9.BadmintonAgent")]
        [InlineData("Low_Level_Training.Rally.EnvironmentManager")]
        public void EvaluatedAgentCollectsLandingsAndShowsThemAtAThousand(string environment)
        {
            var scene = new TestScene(environment, evaluated: true);
            var plot = scene.Scene.Root.GetComponentInChildren<DistributionPlot>();
            var shuttle = scene.Scene.Shuttle.GetComponent<Shuttle>();
            // Preloads 999 points: 500 out at z = -2 and 499 in at z = 3. The agent's landing then
            // becomes the 1000th.
            for (var i = 0; i < 999; i++)
            {
                plot.AddPosition(new Vector3(0f, 0f, i < 500 ? -2f : 3f), i >= 500);
            }
            scene.Tick();
            if (!environment.Contains("Rally"))
            {
                // Space draws the markers early and logs the preloaded ratio. The rally
                // environment is skipped because there Space serves.
                Input.SetKey(KeyCode.Space, true);
                scene.Tick();
                Input.SetKey(KeyCode.Space, false);
                Assert.Equal(999, plot.transform.Cast<Transform>().Count());
                Assert.Contains($"in court ratio : {499f / 999f} (999 points)", scene.Log);
            }

            scene.RunUntil(() => scene.Shuttle.position.z < -1.5f && scene.Shuttle.position.y < 2.3f && scene.ShuttleRigid.velocity.z < 0f, "the serve reaching the agent");
            scene.Swing(0, new Vector3(0f, 1.4f, 1.5f));
            var court = false;
            var ground = Vector3.zero;
            scene.RunToEpisodeEnd(scene.Agent, () =>
            {
                court = shuttle.ReachOpponentCourt;
                ground = shuttle.groundHitPos;
            });

            Assert.True(court);
            // A landing in court makes the ratio exactly 500/1000.
            Assert.Equal(1000, plot.GetPositionsCount());
            Assert.Equal(0.5f, plot.GetIn_DistRatio(), 4);
            var markers = plot.transform.Cast<Transform>().ToList();
            Assert.Equal(1000, markers.Count);
            Assert.Equal(500, markers.Count(m => m.name == "DropPoint_In"));
            // The newest marker sits where the agent's shuttle hit the ground.
            Assert.Equal(ground, markers[999].position);
            Assert.Equal(new Vector3(0f, 0f, -2f), markers.First(m => m.name == "DropPoint_Out").position);
            Assert.Contains("in court ratio : 0.5 (1000 points)", scene.Log);
        }
    }
}
