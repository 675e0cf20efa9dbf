/*
 * Trains a humanoid upper body with ML-Agents to strike a shuttle toward a target spot. Each
 * episode resets the body parts registered with the JointDriveController, reapplies torso masses,
 * drops the shuttle at a random point inside the spawn area's footprint, moves the agent to a
 * fixed spot and reinitializes the racket. Observations cover the chest, spine and right arm plus
 * the shuttle, racket head and target, all expressed in the orientation cube's frame. Fourteen
 * continuous actions set joint targets and strengths. FixedUpdate scores the rally once the
 * shuttle falls below local height zero, then ends the episode unless stopLoop is set.
 */
using Low_Level_Training.Hit_Forward;

namespace Experiment_Low_Level_Training
{
    using Unity.MLAgents;
    using Unity.MLAgents.Actuators;
    using Unity.MLAgents.Policies;
    using Unity.MLAgents.Sensors;
    using Unity.MLAgentsExamples;
    using UnityEngine;

    public class BadmintonAgent : Agent
    {
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;
        [SerializeField] private Racket racket;
        [SerializeField] private Transform targetTransform;
        /// <summary>
        /// Target spot at ground level. Start sets it once from targetTransform, and FixedUpdate
        /// compares it with the shuttle's landing point.
        /// </summary>
        private Vector3 targetPosition;
        [SerializeField] private Rigidbody hipRigid;
        const float maxTorque = 50f;
        Vector3 m_WorldDirToWalk = Vector3.right;

        [Header("Body Parts")]
        public Transform hips;
        public Transform chest;
        public Transform spine;
        public Transform head;
        public Transform armL;
        public Transform forearmL;
        public Transform handL;
        public Transform armR;
        public Transform forearmR;
        public Transform handR;

        private OrientationCubeController m_OrientationCube;
        private JointDriveController m_JdController;

        /// <summary>
        /// When true, a landed shuttle does not end the episode. Start forces this on for
        /// heuristic-only behavior.
        /// </summary>
        [SerializeField] private bool stopLoop;
        /// <summary>
        /// Turns on the per-step penalty for velocity changes of the chest, spine and right arm.
        /// </summary>
        [SerializeField] private bool penalizeMovement;

        /// <summary>
        /// Velocities from the previous penalized physics step. They start at zero, so the first
        /// penalty compares against a body at rest.
        /// </summary>
        private Vector3 oldChestVelocity;
        private Vector3 oldSpineVelocity;
        private Vector3 oldArmVelocity;
        private Vector3 oldLowerArmVelocity;

        void Start()
        {
            // In heuristic-only mode, FixedUpdate never calls EndEpisode when the shuttle lands.
            stopLoop = GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.HeuristicOnly;

            // Only x and z are kept; y is zeroed so the target lies on the ground plane.
            targetPosition = new Vector3(targetTransform.localPosition.x, 0f, targetTransform.localPosition.z);
        }

        // Update is called once per frame
        void Update()
        {

        }

        public override void Initialize()
        {
            // Both components must be present, because every later method reads bodyPartsDict,
            // which the SetupBodyPart calls below fill and which is keyed by each Transform.
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            m_JdController = GetComponent<JointDriveController>();

            //Setup each body part
            m_JdController.SetupBodyPart(hips);
            m_JdController.SetupBodyPart(chest);
            m_JdController.SetupBodyPart(spine);
            m_JdController.SetupBodyPart(head);
            m_JdController.SetupBodyPart(armL);
            m_JdController.SetupBodyPart(forearmL);
            m_JdController.SetupBodyPart(handL);
            m_JdController.SetupBodyPart(armR);
            m_JdController.SetupBodyPart(forearmR);
            m_JdController.SetupBodyPart(handR);

            // Torso masses are set here and again at the start of every episode.
            SetResetParameters();
        }


        /// <summary>
        /// Resets every registered body part, reapplies the torso masses, respawns the shuttle,
        /// moves the whole agent to a fixed local spot, and reinitializes the racket last.
        /// </summary>
        public override void OnEpisodeBegin()
        {
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                bodyPart.Reset(bodyPart);
            }

            SetResetParameters();

            InitializeShuttleWithRandomPosition();

            // Fixed start position: 0.9 up and 3.5 back along local z.
            this.transform.localPosition = new Vector3(0, 0.9f, -3.5f);
            racket.Initialize();
        }

        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        private void InitializeShuttleWithRandomPosition()
        {
            // The spawn area's local scale serves as its size, so a scale x of 4 gives offsets
            // from -2 to 2. The y offset is zero, so the shuttle starts at the spawn area's own
            // height.
            var x = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            var z = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            var randomOffset = new Vector3(x, 0, z);
            shuttle.transform.localPosition = spawnArea.localPosition + randomOffset;
            shuttle.Initialize();
        }




        /// <summary>
        /// Add relevant information on each body part to observations.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Get velocities in the context of our orientation cube's space
            //Note: You can get these velocities in world space as well but it may not train as well.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

            //Get position relative to hips in the context of our orientation cube's space
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            // Hips and both hands add only 9 floats. Every other part also adds its local rotation
            // (4) and its strength divided by maxJointForceLimit (1), for 14 in total.
            if (bp.rb.transform != hips && bp.rb.transform != handL && bp.rb.transform != handR)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }


        /// <summary>
        /// Produces 68 floats: 14 each for chest, spine, armR and forearmR, plus 3 each for shuttle
        /// position, shuttle velocity, racket head position and target position. The observation
        /// size in Behavior Parameters has to match this count.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            var bpDict = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(bpDict[chest], sensor);
            CollectObservationBodyPart(bpDict[spine], sensor);
            CollectObservationBodyPart(bpDict[armR], sensor);
            CollectObservationBodyPart(bpDict[forearmR], sensor);

            // Points go through InverseTransformPoint, so they are relative to the cube's origin.
            // The velocity goes through InverseTransformDirection, so it is only rotated.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(racket.RacketHeadTransform.position));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));
        }

        /// <summary>
        /// Reads the actions in a fixed order by pre-incrementing from -1. Indices 0–2 are the
        /// chest, 3–5 the spine, 6–8 the right arm (rotation, height, swing) and 9 the forearm.
        /// Indices 10–13 are the joint strengths of chest, spine, arm and forearm. Reordering any
        /// call shifts every later mapping.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;

            // C# evaluates arguments left to right, so the three ++i reads take consecutive
            // indices.
            bpDict[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bpDict[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            var r_rotation = continuousActions[++i];
            var r_height = continuousActions[++i];
            var r_swing = continuousActions[++i];

            bpDict[armR].SetJointTargetRotation(r_rotation, r_height, r_swing);
            // The forearm receives only one axis; its other two targets are held at zero.
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bpDict[chest].SetJointStrength(continuousActions[++i]);
            bpDict[spine].SetJointStrength(continuousActions[++i]);
            bpDict[armR].SetJointStrength(continuousActions[++i]);
            bpDict[forearmR].SetJointStrength(continuousActions[++i]);
        }

        /// <summary>
        /// Fills only two slots for manual testing. Index 5 is the spine's third target-rotation
        /// value and index 8 is the right-arm swing.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;

            // Axis input from -1 to 1 is scaled by 30 and 45 before it is written.
            continuousActionsOut[5] = Input.GetAxis("Horizontal") * 30f;
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45f;
        }



        /// <summary>
        /// Runs every physics step: it applies the optional movement penalty, then scores once the
        /// shuttle has dropped below local height zero.
        /// </summary>
        private void FixedUpdate()
        {
            if (penalizeMovement)
            {
                AddReward(GetPenaltyFromJointMovement());
            }

            // A shuttle that lands without being hit earns nothing here but still ends the
            // episode.
            if (shuttle.transform.localPosition.y < 0f) // if shuttle landed on ground
            {
                // The positive terms add up to at most 0.25 + 0.25 + 0.5 = 1. The net-height
                // penalty can subtract up to 0.5 more.
                if (shuttle.Hit)
                {
                    // Reward 1: has hit the shuttle
                    AddReward(0.25f);

                    // Reward 2: hit velocity is positive. hits forward and up
                    var velocityReward = GetRewardFromHitVelocityDirection(racket.HitVelocity);
                    // The direction reward is 0, 0.5 or 1, so this adds 0, 0.125 or 0.25.
                    AddReward(velocityReward * 0.25f);

                    // Distance is symmetric, so argument order does not matter. Landing 2 units
                    // from the target gives exp(-0.4) ≈ 0.67, halved to about 0.34.
                    var targetReward = GetRewardFromDistance(shuttle.groundHitPos, targetPosition, DistanceCalcMode.Exponential);
                    AddReward(targetReward * 0.5f);

                    if (shuttle.PassNet)
                    {
                        // A pass over the net below a height of 1.7 is penalized.
                        var netPassHeightPenalty = GetPenaltyFromNetPassHeight(shuttle.passNetHeight, 1.7f);
                        AddReward(netPassHeightPenalty);
                    }
                }


                if (!stopLoop)
                {
                    EndEpisode();
                }
            }
        }

        /// <summary>
        /// Linear mode pays only within 0.5 units, falling from 1 at distance 0 to 0 at 0.5.
        /// Exponential mode decays smoothly and never reaches zero. Any other mode value uses the
        /// linear rule.
        /// </summary>
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            var distance = Vector3.Distance(targetPosition, endEffectorPosition);

            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (distance > 0.5f)
                    {
                        return 0f;
                    }

                    // Example: a distance of 0.25 gives (0.5 - 0.25) * 2 = 0.5.
                    return (0.5f - distance) * 2f;
                case DistanceCalcMode.Exponential:
                    // Distance 0 gives 1; distance 3 gives exp(-0.9) ≈ 0.41.
                    return Mathf.Exp(-0.1f * distance * distance);
                default:
                    if (distance > 0.5f)
                    {
                        return 0f;
                    }

                    return (0.5f - distance) * 2f;
            }
        }


        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }

        /// <summary>
        /// Pays half a point for an upward component and half for a positive z component.
        /// Components of exactly zero earn nothing.
        /// </summary>
        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            var reward = 0f;
            if (velocity.y > 0f)
            {
                reward += 0.5f;
            }

            if (velocity.z > 0f)
            {
                reward += 0.5f;
            }

            return reward;
        }

        private float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
            {
                return 0f;
            }

            // The penalty grows linearly as the pass drops below the threshold. With threshold
            // 1.7, a height of 0.85 gives -0.5 * (1 - 0.5) = -0.25, and a height of 0 gives -0.5.
            return -0.5f * (1 - height / threshold);
        }

        /// <summary>
        /// Penalizes jerky motion by summing the squared velocity changes of the chest, spine,
        /// right arm and forearm since the previous call.
        /// </summary>
        private float GetPenaltyFromJointMovement()
        {
            var dict = m_JdController.bodyPartsDict;

            //static bodyPart
            var chestVelocity = dict[chest].rb.velocity;
            var spineVelocity = dict[spine].rb.velocity;

            //dynamic bodyPart
            var armVelocity = dict[armR].rb.velocity;
            var lowerArmVelocity = dict[forearmR].rb.velocity;

            var chestDifference = Vector3.SqrMagnitude(oldChestVelocity - chestVelocity);
            var spineDifference = Vector3.SqrMagnitude(oldSpineVelocity - spineVelocity);

            var armDifference = Vector3.SqrMagnitude(oldArmVelocity - armVelocity);
            var lowerArmDifference = Vector3.SqrMagnitude(oldLowerArmVelocity - lowerArmVelocity);

            // These are stored only when the penalty runs, so each comparison is with the last
            // penalized step.
            oldChestVelocity = chestVelocity;
            oldSpineVelocity = spineVelocity;
            oldArmVelocity = armVelocity;
            oldLowerArmVelocity = lowerArmVelocity;

            // Example: a 2 m/s change in arm velocity alone gives 4 * -0.001 = -0.004.
            return -0.001f * (chestDifference + spineDifference + armDifference + lowerArmDifference);
        }


        /// <summary>
        /// Sets the chest and spine rigidbody masses to 8 on every call.
        /// </summary>
        public void SetTorsoMass()
        {
            m_JdController.bodyPartsDict[chest].rb.mass = 8f;
            m_JdController.bodyPartsDict[spine].rb.mass = 8f;
        }


        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }

}
