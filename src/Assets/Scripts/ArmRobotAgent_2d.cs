/*
 * Trains a racket arm with Unity ML-Agents to return a served shuttle. Each episode starts with a
 * random serve. The agent observes the arm and the shuttle relative to originTransform, and three
 * continuous actions drive the joint rotation, the joint force and the translation. Rewards come
 * from three sources: a shaping term on each decision step until the racket hits, a fixed bonus
 * through the racket's OnHit event, and an end-of-episode bonus checked once FixedUpdate sees the
 * shuttle drop below y = 0.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using UnityEngine.InputSystem;

namespace Badminton_Shrink
{
    public class ArmRobotAgent_2d : Agent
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

        bool controllerConnected;

        /// <summary>
        /// Holds the previous step's z gap between arm and shuttle; it starts at infinity so the
        /// first comparison in an episode always counts as shrinking.
        /// </summary>
        float old_dist = float.PositiveInfinity;


        void Start()
        {
            Time.timeScale = runTimeScale;
            // Every OnHit from the racket adds 1 to this agent's reward, apart from the per-step
            // shaping.
            controller.Racket.OnHit.AddListener((vel) =>
            {
                AddReward(1.0f);
            });

            // Gamepad presence is checked only here, so a pad plugged in after Start is never used
            // by Heuristic.
            if(!controllerConnected && Gamepad.current != null)
            {
                controllerConnected = true;
            }
        }


        public override void OnEpisodeBegin()
        {
            // Reset before the serve so the last gap of the previous episode does not make the
            // first step look like a loss of ground.
            old_dist = float.PositiveInfinity;
            shooter.ShootShuttle_2d_Random(true);
            controller.Racket.Initialize();
        }


        public override void CollectObservations(VectorSensor sensor)
        {
            // Builds 16 floats in this order: 3 for the agent position, 4 for the joint's world
            // rotation quaternion, then 3 each for racket velocity, shuttle position and shuttle
            // velocity; all but the quaternion are in originTransform's frame, and the model's
            // observation size must match.
            sensor.AddObservation(originTransform.InverseTransformPoint(transform.position));
            sensor.AddObservation(controller.JointTransform.rotation);
            Debug.Log($"local rotation : {controller.JointTransform.localRotation}");
            Debug.Log($"rotation : {controller.JointTransform.rotation}");
            sensor.AddObservation(originTransform.InverseTransformDirection(controller.Racket.Rigid.velocity));

            sensor.AddObservation(originTransform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(originTransform.InverseTransformDirection(shuttle.Rigid.velocity));
        }


        public override void OnActionReceived(ActionBuffers actions)
        {
            int action_index = -1;

            var continuous_actions = actions.ContinuousActions;
            // Actions are read in fixed order: index 0 is the joint's y rotation, 1 the joint
            // force, 2 the translation, and action_index ends at 2.
            targetRot_y = continuous_actions[++action_index];
            controller.SetJointRotation(0, targetRot_y, 0);
            controller.SetJointForce(continuous_actions[++action_index]);
            controller.TranslateMove(0, continuous_actions[++action_index]);

            // Only the z separation in originTransform's frame is compared, so lateral and height
            // offsets do not affect the shaping.
            float dist_z1 = originTransform.InverseTransformPoint(transform.position).z;
            float dist_z2 = originTransform.InverseTransformPoint(shuttle.transform.position).z;
            float dist_z = Mathf.Abs(dist_z1 - dist_z2);

            if (controller.Racket.Hit == false)
            {
                // action_index is 2 here, so the test uses the translation action. A nonzero move
                // while the gap shrinks earns 0.001, and anything else costs 0.005. Example: a gap
                // of 1.2 then 1.0 with a nonzero move gives +0.001; a gap of 1.0 then 1.1 gives
                // -0.005. Once Hit is true, no shaping is added.
                if (continuous_actions[action_index] != 0 && dist_z < old_dist) // Try to shrink distance (reward)
                {
                    AddReward(0.001f);
                }
                else // Hit failed or hit too late (penalty)
                {
                    AddReward(-0.005f);
                }
            }

            old_dist = dist_z;
        }

        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuous_actions = actionsOut.ContinuousActions;

            if (controllerConnected)
            {
                var leftInput = Gamepad.current.leftStick.ReadValue();
                // Left stick y is doubled for the rotation; without a gamepad found at Start the
                // buffer is left unchanged.
                continuous_actions[0] = 2 * leftInput.y;

                var rightInput = Gamepad.current.rightStick.ReadValue();
                continuous_actions[1] = rightInput.x;
                continuous_actions[2] = rightInput.y;
            }
        }


        void OnEpisodeEnd()
        {
            // Adds a bonus of 1 when the shuttle entered the OpponentCourt trigger and never
            // entered the CourtNet trigger.
            if (shuttle.ReachOpponentCourt && !shuttle.PassNet)
            {
                AddReward(1.0f);
            }

            EndEpisode();
        }


        private void FixedUpdate()
        {
            // Checked on every physics step; the episode ends as soon as the shuttle's world y
            // falls below zero.
            if (shuttle.transform.position.y < 0f)
            {
                OnEpisodeEnd();
            }
        }
    }
}
