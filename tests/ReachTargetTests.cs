/*
 * Tests two single-agent experiment scenes. The arm test checks where the target is placed and
 * that a hand near it earns 1. It also checks that the hand, cube and target are reset after that,
 * and that Space or a 250-step limit ends later episodes. The rover test checks that two actions
 * push the hips and that being near the target earns 1.
 */
using Unity.MLAgents.Policies;
using UnityEngine;
using Xunit;

namespace BadmintonTests
{
    public class ReachTargetTests
    {
        [Fact]
        public void ArmReachingItsTargetIsRewardedAndSpaceEndsTheEpisode()
        {
            var scene = new TestScene("Experiment_LocateArm.BadmintonAgent");
            var player = scene.Scene.Players[0];
            var target = player.Target.transform;
            var hand = player.BodyParts["handR"].transform;
            // One tick sets up the scene, and the hand's position after it is the rest pose used
            // later.
            scene.Tick();
            var rest = hand.position;

            // The target must lie within 0.2 of (0.7, 1.35, 0.2) on each axis.
            var offset = target.localPosition - new Vector3(0.7f, 1.35f, 0.2f);
            Assert.InRange(Mathf.Abs(offset.x), 0f, 0.2f);
            Assert.InRange(Mathf.Abs(offset.y), 0f, 0.2f);
            Assert.InRange(Mathf.Abs(offset.z), 0f, 0.2f);

            var reached = target.position;
            // The hand is placed 0.05 off the target on x, close enough for the full reward of 1.
            hand.position = reached + new Vector3(0.05f, 0f, 0f);
            Assert.Equal(1f, scene.RunToEpisodeEnd(scene.Agent));
            // Ending the episode puts the hand back at its rest position.
            Assert.Equal(rest, hand.position);
            var cube = player.Cube.transform;
            Assert.Equal(player.BodyParts["hips"].transform.position, cube.position);
            // The old target point has zero x in the cube's local frame after the reset.
            Assert.Equal(0f, cube.InverseTransformPoint(reached).x, 4);
            Assert.NotEqual(reached, target.position);

            // Holding Space for one tick, 100 ticks into the second episode, ends it.
            scene.Tick(100);
            Input.SetKey(KeyCode.Space, true);
            scene.Tick();
            Input.SetKey(KeyCode.Space, false);
            Assert.Equal(2, scene.Agent.Episodes.Count);
            scene.RunToEpisodeEnd(scene.Agent);
            // The third episode, left alone, runs to its 250-step end.
            Assert.Equal(250, scene.Agent.Episodes[2].Steps);
        }

        [Fact]
        public void RoverIsPushedByItsForceActionsAndRewardedAtTheTarget()
        {
            var scene = new TestScene("Experiment_Rover.BadmintonAgent");
            var hips = scene.Scene.Players[0].BodyParts["hips"].transform;
            var target = scene.Scene.Players[0].Target.transform;
            scene.Tick();
            // The target is placed within ±4 on x at a fixed height of 0.5.
            Assert.InRange(target.localPosition.x, -4f, 4f);
            Assert.Equal(0.5f, target.localPosition.y);

            var before = hips.GetComponent<Rigidbody>().velocity;
            scene.Tick();
            var actions = scene.Agent.LastActions;
            // One step of actions changes the hips' x and z velocity by the action times 50 times
            // the fixed step.
            var pushed = new Vector3(actions[0], 0f, actions[1]) * 50f * Time.fixedDeltaTime;
            Assert.Equal((before + pushed).x, hips.GetComponent<Rigidbody>().velocity.x, 4);
            Assert.Equal((before + pushed).z, hips.GetComponent<Rigidbody>().velocity.z, 4);

            hips.GetComponent<Rigidbody>().velocity = Vector3.zero;
            // With the hips stopped and placed 0.5 off the target on x, the episode ends with a
            // reward of 1.
            hips.localPosition = target.localPosition + new Vector3(0.5f, 0f, 0f);
            Assert.Equal(1f, scene.RunToEpisodeEnd(scene.Agent));
        }
    }
}
