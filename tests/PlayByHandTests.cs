using Badminton_Shrink;
using Unity.MLAgents.Policies;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BadmintonTests
{
    public class PlayByHandTests
    {
        [Fact]
        public void AxesSetTheHumanoidsSpineAndArmTargets()
        {
            var scene = new TestScene("Low_Level_Training.To_Court.BadmintonAgent", BehaviorType.HeuristicOnly);
            Input.SetAxis("Horizontal", 0.5f);
            Input.SetAxis("Vertical", -0.01f);
            scene.Tick();

            var actions = scene.Agent.LastActions;
            // Horizontal drives the spine to its full Z limit. Vertical maps to arm action -0.45.
            Assert.Equal(15f, actions[5]);
            Assert.Equal(-0.45f, actions[8], 5);
            var spine = scene.Scene.Players[0].BodyParts["spine"].GetComponent<ConfigurableJoint>();
            var arm = scene.Scene.Players[0].BodyParts["armR"].GetComponent<ConfigurableJoint>();
            var spineTarget = Quaternion.Euler(0f, 0f, spine.angularZLimit.limit);
            // -0.45 becomes t = (1 - 0.45)/2 = 0.275 across the arm's -limit..+limit range.
            var armTarget = Quaternion.Euler(0f, 0f, Mathf.Lerp(-arm.angularZLimit.limit, arm.angularZLimit.limit, (1f - 0.45f) * 0.5f));
            Assert.Equal(spineTarget.z, spine.targetRotation.z, 5);
            Assert.Equal(armTarget.z, arm.targetRotation.z, 5);
            Assert.Equal(armTarget.w, arm.targetRotation.w, 5);
        }

        [Fact]
        public void LeftShiftMakesTheRoverPushWithFullTorque()
        {
            var scene = new TestScene("Low_Level_Training.Rover_Locate_Arm.BadmintonAgent", BehaviorType.HeuristicOnly);
            var hips = scene.Scene.Players[0].BodyParts["hips"].GetComponent<Rigidbody>();
            Input.SetAxis("Horizontal", 0.5f);
            scene.Tick();
            Assert.Equal(0.5f, scene.Agent.LastActions[14]);
            // One step's velocity change from action 0.5 at 50 per unit.
            Assert.Equal(0.5f * 50f * Time.fixedDeltaTime, hips.velocity.x, 4);

            Input.SetKey(KeyCode.LeftShift, true);
            scene.Tick();
            // Left shift raises the action to 25, and velocity adds to the previous step's.
            Assert.Equal(25f, scene.Agent.LastActions[14]);
            Assert.Equal((0.5f + 25f) * 50f * Time.fixedDeltaTime, hips.velocity.x, 3);
        }

        [Fact]
        public void GamepadSticksTurnTheArmRobotsJointAndMoveIt()
        {
            var scene = new TestScene("Badminton_Shrink.ArmRobotAgent_2d", BehaviorType.HeuristicOnly);
            Gamepad.current = new Gamepad();
            Gamepad.current.leftStick.Value = new Vector2(0f, 0.25f);
            Gamepad.current.rightStick.Value = new Vector2(-0.5f, 1f);
            var robot = scene.Agent.transform;
            var start = robot.position;
            scene.Tick();

            // A left stick y of 0.25 gives action 0.5. The right stick's x and y follow as they
            // are.
            Assert.Equal(new[] { 0.5f, -0.5f, 1f }, scene.Agent.LastActions);
            var joint = scene.Scene.Players[0].Joint.GetComponent<ConfigurableJoint>();
            Assert.Equal(Quaternion.Euler(0f, 0.5f * joint.angularYLimit.limit, 0f).y, joint.targetRotation.y, 5);
            // 0.25 × 100 gives a force of 25.
            Assert.Equal(0.25f * 100f, joint.slerpDrive.maximumForce, 4);
            Assert.Equal(start.z + 2f * Time.fixedDeltaTime, robot.position.z, 4);
        }

        [Fact]
        public void SpaceServesToThePlayerTwoInTheRallyEnvironment()
        {
            var scene = new TestScene("Low_Level_Training.Rally.EnvironmentManager", BehaviorType.HeuristicOnly);
            var shuttle = scene.Scene.Shuttle.GetComponent<Shuttle>();
            // After the first episode the serve heads to player 1 along -z. Space then serves to
            // player 2 from within 0.5 of its spawn area.
            scene.RunToEpisodeEnd(scene.Agent);
            scene.Tick(5);
            Assert.True(scene.ShuttleRigid.velocity.z < 0f);

            Input.SetKey(KeyCode.Space, true);
            scene.Tick();

            var spawn = scene.Scene.Players[1].SpawnArea.transform.localPosition;
            Assert.InRange(scene.Shuttle.localPosition.z, spawn.z - 0.5f, spawn.z + 0.5f);
            Assert.Equal(15f, shuttle.InitialSpeed);
            Assert.True(scene.ShuttleRigid.velocity.z > 0f);
        }
    }
}
