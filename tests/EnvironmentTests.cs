using System.Collections.Generic;
using System.Linq;
using BadmintonExample;
using Xunit;

namespace BadmintonTests
{
    public class EnvironmentTests
    {
        public static IEnumerable<object[]> Environments => SceneBuilder.Environments.Keys.Select(name => new object[] { name });

        [Theory]
        [MemberData(nameof(Environments))]
        public void EveryEnvironmentRunsEpisodesWithItsObservationAndActionSizes(string environment)
        {
            var scene = new TestScene(environment);
            var expected = SceneBuilder.Environments[environment];

            // Two finished episodes show that a reset still gives the same sizes, with a 5000-step
            // cap.
            scene.RunUntil(() => scene.Agent.Episodes.Count >= 2, "two episodes", 5000);

            // Every agent is checked, not only the first, since some scenes hold two.
            Assert.All(scene.Scene.Agents, agent =>
            {
                Assert.Equal(expected.Observations, agent.LastObservations.Length);
                Assert.Equal(expected.Actions, agent.LastActions.Length);
            });
        }
    }
}
