/*
 * Drives one of two paired arm agents that rally a shuttle back and forth, taking per-step actions
 * from the policy or from a gamepad. The hit listeners set up in Start give reward to both agents
 * and pass the right to hit over to the opponent by clearing its racket's Hit flag. The shuttle
 * crossing the net clears this racket's own flag. Only the agent marked as leader serves, sets the
 * global time scale and checks when both episodes end, so the follower depends on its leader for
 * all three.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using UnityEngine.InputSystem;

namespace Badminton_Shrink
{
    public class ArmRobotAgent_2d_Multi_Evaluation : Agent
    {
        [SerializeField]
        ArmMotorController controller;

        float targetRot_y;

        [SerializeField]
        Transform originTransform;
        [SerializeField]
        ShuttleShooter shooter;
        [SerializeField]
        ShuttleManager shuttle;

        [SerializeField]
        float runTimeScale;

        /// <summary>
        /// Partner agent: it shares in this agent's hit rewards, and its racket's Hit flag and its
        /// episode are driven from here.
        /// </summary>
        [SerializeField]
        ArmRobotAgent_2d_Multi_Evaluation opponent;
        /// <summary>
        /// When set, this agent serves, sets Time.timeScale (which is global, not per object) and
        /// runs the end checks in FixedUpdate.
        /// </summary>
        [SerializeField]
        bool isLeader;

        [SerializeField]
        Transform targetTransform;

        bool controllerConnected;


        void Start()
        {
            if (isLeader)
            {
                Time.timeScale = runTimeScale;
            }
            // A hit by this racket adds 0.2 to both agents, so every hit in a rally raises both
            // totals equally.
            controller.Racket.OnHit.AddListener((vel) =>
            {
                AddReward(0.2f);
            });
            controller.Racket.OnHit.AddListener((vel) =>
            {
                opponent.AddReward(0.2f);
            });
            // Racket ignores trigger contacts while Hit is true, so clearing the opponent's flag
            // lets it register the return.
            controller.Racket.OnHit.AddListener((vel) =>
            {
                opponent.controller.Racket.Hit = false;
            });
            shuttle.OnPassNet.AddListener(() =>
            {
                controller.Racket.Hit = false;
            });
            // The gamepad is detected only once, here, so one connected later leaves Heuristic
            // writing nothing.
            if (!controllerConnected && Gamepad.current != null)
            {
                controllerConnected = true;
            }
        }

        public override void OnEpisodeBegin()
        {
            controller.Racket.Initialize();
            // Initialize clears Hit, but the follower then sets it back to true. The follower
            // therefore ignores the shuttle until the leader's hit clears its flag.
            if (isLeader)
            {
                if (Random.Range(0, 2) == 0)
                {
                    shooter.ShootShuttle_2d_Random(true);
                }
                else
                {
                    shooter.ShootShuttle_2d_Random(true);
                }
                controller.Racket.Hit = false;
            }
            else
            {
                controller.Racket.Hit = true;
            }
        }


        public override void CollectObservations(VectorSensor sensor)
        {
            sensor.AddObservation(originTransform.InverseTransformPoint(transform.position));
            sensor.AddObservation(controller.JointTransform.localRotation);
            sensor.AddObservation(originTransform.InverseTransformDirection(controller.Racket.Rigid.velocity));

            sensor.AddObservation(originTransform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(originTransform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(originTransform.InverseTransformPoint(opponent.transform.position));
            // A value of 1 means this racket may hit. The full observation is 20 floats: 3 + 4
            // (quaternion) + 3 + 3 + 3 + 3 + 1.
            sensor.AddObservation(controller.Racket.Hit ? 0 : 1);
        }


        public override void OnActionReceived(ActionBuffers actions)
        {
            // Pre-increment reads actions 0, 1 and 2 in order as joint rotation, joint force and
            // translation.
            int action_index = -1;

            var continuous_actions = actions.ContinuousActions;
            targetRot_y = continuous_actions[++action_index];
            controller.SetJointRotation(0, targetRot_y, 0);
            controller.SetJointForce(continuous_actions[++action_index]);
            controller.TranslateMove(0, continuous_actions[++action_index]);

            // The fourth action is read only while the racket may still hit. It places the target
            // on the origin's local z axis, so a value of 0.5 puts it at origin-space (0, 0, 0.5).
            if (!controller.Racket.Hit)
            {
                targetTransform.position = originTransform.TransformPoint(0, 0, continuous_actions[++action_index]);
            }
        }

        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuous_actions = actionsOut.ContinuousActions;

            // The stick's -1..1 range is doubled to -2..2 for the rotation action. With no gamepad
            // the buffer is left as passed in.
            if (controllerConnected)
            {
                var leftInput = Gamepad.current.leftStick.ReadValue();
                continuous_actions[0] = 2 * leftInput.y;

                var rightInput = Gamepad.current.rightStick.ReadValue();
                continuous_actions[1] = rightInput.x;
                continuous_actions[2] = rightInput.y;
            }
        }


        /// <summary>
        /// Ending both agents together keeps their episodes and serves in step.
        /// </summary>
        void OnEpisodeEnd()
        {
            EndEpisode();
            opponent.EndEpisode();
        }


        /// <summary>
        /// Only the leader checks these conditions. The episode ends when the shuttle drops below y
        /// = 0 or the leader's total passes 10. With only the 0.2-per-hit rewards shown, that takes
        /// about 50 hits by either racket.
        /// </summary>
        private void FixedUpdate()
        {
            if (shuttle.transform.position.y < 0f && isLeader)
            {
                OnEpisodeEnd();
            }
            if (GetCumulativeReward() > 10f && isLeader)
            {
                OnEpisodeEnd();
            }
        }
    }
}
