/*
 * Trains a jointed body under Unity ML-Agents to return a shuttle upward and forward with a
 * racket. Each episode resets the joints, clears the stored previous body-part velocities, places
 * the shuttle randomly in a spawn area, moves the agent to a fixed start and re-initialises the
 * racket. 14 continuous actions set target rotations and strengths for chest, spine, right arm and
 * forearm through the JointDriveController. Every FixedUpdate may subtract a penalty for abrupt
 * velocity changes; once the shuttle's local height drops below zero, a hit earns 0.5 plus up to
 * 0.5 for direction, and the episode ends unless running heuristic-only.
 */
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using UnityEngine;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;

namespace Low_Level_Training.Hit_Forward
{
    public class BadmintonAgent : Agent
    {
        /// <summary>
        /// Its localScale x and z are the size of the spawn region, centred on its localPosition.
        /// </summary>
        [SerializeField]
        private Transform spawnArea;
        [SerializeField]
        private Shuttle shuttle;
        [SerializeField]
        private Racket racket;
        [SerializeField]
        private Transform targetTransform;

        /// <summary>
        /// Target's local x and z with y set to 0; filled in Start.
        /// </summary>
        private Vector3 targetPosition;
        [SerializeField]
        private Rigidbody hipRigid;

        // 角速度制限
        const float maxTorque = 50;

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
        /// Replaced in Start by whether the behavior is heuristic-only; when true, episodes are not
        /// ended by FixedUpdate.
        /// </summary>
        [SerializeField]
        private bool stopLoop;
        /// <summary>
        /// When set, every physics step subtracts a penalty from GetPenaltyFromJointMovement.
        /// </summary>
        [SerializeField]
        private bool penalizeMovement;

        /// <summary>
        /// Velocities of the four driven parts from the previous FixedUpdate, used to measure how
        /// sharply they change; zeroed at each episode start.
        /// </summary>
        private Vector3 oldChestVelocity;
        private Vector3 oldSpineVelocity;
        private Vector3 oldArmVelocity;
        private Vector3 oldLowerArmVelocity;

        private Vector3 m_WorldDirToWalk = Vector3.right;  // in world space

        private void Start()
        {
            stopLoop = GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.HeuristicOnly;
            targetPosition = new Vector3(targetTransform.localPosition.x, 0, targetTransform.localPosition.z);
        }

        private void Update()
        {
        }

        //Initialize the agent
        public override void Initialize()
        {
            // The cube found here defines the frame every observation is expressed in.
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();

            // bodyPartsDict is keyed by these transforms, so each part indexed elsewhere must be
            // registered here.
            m_JdController = GetComponent<JointDriveController>();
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
            SetResetParameters();
        }

        //Loop over body parts and reset them to initial conditions.
        public override void OnEpisodeBegin()
        {
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                bodyPart.Reset(bodyPart);
            }

            // Zeroed so the first penalty of an episode isn't measured against velocities from the
            // previous episode.
            oldArmVelocity = Vector3.zero;
            oldChestVelocity = Vector3.zero;
            oldLowerArmVelocity = Vector3.zero;
            oldSpineVelocity = Vector3.zero;

            SetResetParameters();
            // Placement sets the shuttle's position before calling its Initialize, then the agent
            // is moved and the racket reset.
            InitializeShuttleWithRandomPosition();
            transform.localPosition = new Vector3(0, 0.9f, -3.5f);
            racket.Initialize();
        }

        void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        void InitializeShuttleWithRandomPosition()
        {
            // A spawn area scaled 6 on z gives zVal in [-3, 3]; the shuttle keeps the spawn area's
            // local height because the offset's y is 0.
            var xVal = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            var zVal = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            var newLocalPos = new Vector3(xVal, 0, zVal);
            
            shuttle.transform.localPosition =  spawnArea.localPosition + newLocalPos;
            shuttle.Initialize();
        }

        //Loop over body parts to add them to observation.
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Get velocities in the context of our orientation cube's space
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            // Offset from the hips in cube space, independent of where the body stands in the
            // world.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            // Hips and hands skip the rotation and strength values, so they give 9 observations
            // instead of 14.
            if (bp.rb.transform != hips && bp.rb.transform != handL && bp.rb.transform != handR)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }

        /// <summary>
        /// 4 × 14 body values plus 12 for shuttle position and velocity, racket head and target
        /// makes 68; the policy depends on this exact order.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            var dict = m_JdController.bodyPartsDict;
            CollectObservationBodyPart(dict[chest], sensor); //chest
            CollectObservationBodyPart(dict[spine], sensor); //spine
            CollectObservationBodyPart(dict[armR], sensor); //armR
            CollectObservationBodyPart(dict[forearmR], sensor); //forearmR
            
            //Add pos of target relative to orientation cube
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(racket.RacketHeadTransform.position));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));
        }

        /// <summary>
        /// Indices 0–2 chest, 3–5 spine, 6–8 right arm, 9 forearm x, then 10–13 the four strengths;
        /// the ++i arguments are read left to right.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;
            var i = -1;

            var continuousActions = actionBuffers.ContinuousActions;

            // Pick a new target joint rotation
            bpDict[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bpDict[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            bpDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            // The forearm rotates on its x axis only; its y and z targets are held at 0.
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);

            // Update joint strength settings
            bpDict[chest].SetJointStrength(continuousActions[++i]);
            bpDict[spine].SetJointStrength(continuousActions[++i]);
            bpDict[armR].SetJointStrength(continuousActions[++i]);
            bpDict[forearmR].SetJointStrength(continuousActions[++i]);
        }

        /// <summary>
        /// Keyboard sets index 5 (spine third axis, scaled by 30) and index 8 (right arm third
        /// axis, scaled by 45).
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            continuousActionsOut[5] = Input.GetAxis("Horizontal") * 30f;
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45f;
        }

        private void FixedUpdate()
        {
            // Runs before the landing check, so the final step of an episode is also penalised.
            if (penalizeMovement)
            {
                AddReward(GetPenaltyFromJointMovement());
            }

            // Scoring happens once the shuttle's local height is negative.
            if (shuttle.transform.localPosition.y < 0)
            {
                if (shuttle.Hit)
                {
                    AddReward(0.5f);
                    // Direction adds 0, 0.25 or 0.5, so a hit is worth 0.5 to 1.0 and a miss earns
                    // nothing.
                    AddReward(0.5f * GetRewardFromHitVelocityDirection(racket.HitVelocity));
                }

                // In heuristic-only mode the episode continues for manual testing.
                if (!stopLoop)
                {
                    EndEpisode();
                }
            }
        }

        /// <summary>
        /// Linear: 1 at zero distance falling to 0 at 0.5 m, e.g. 0.1 m gives 0.8. Exponential:
        /// exp(-0.1 d²), e.g. 1 m gives about 0.90.
        /// </summary>
        float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            var _dist = Vector3.Distance(targetPosition, endEffectorPosition);

            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (_dist > 0.5f)
                    {
                        return 0;
                    }
                    else
                    {
                        return (0.5f - _dist) * 2;
                    }
                case DistanceCalcMode.Exponential:
                    return Mathf.Exp(-0.1f * _dist * _dist);
                // Modes other than the two listed are scored as Linear.
                default:
                    if (_dist > 0.5f)
                    {
                        return 0;
                    }
                    else
                    {
                        return (0.5f - _dist) * 2;
                    }
            }
        }

        /// <summary>
        /// Fraction of maxSpeed clamped to [0, 1]; 30 at maxSpeed 20 gives 1.
        /// </summary>
        float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0, 1);
        }
        
        /// <summary>
        /// 0.5 for upward and 0.5 for positive-z velocity: a ball going up but backward scores 0.5.
        /// </summary>
        float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            var _reward = 0.0f;
            if (velocity.y > 0.0f)
            {
                _reward += 0.5f;
            }
            if (velocity.z > 0.0f)
            {
                _reward += 0.5f;
            }

            return _reward;
        }

        /// <summary>
        /// Zero at or above the threshold, otherwise down to -0.5 at height 0; e.g. 0.85 against
        /// 1.7 gives -0.5 × 0.5 = -0.25, and negative heights go below -0.5.
        /// </summary>
        float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
            {
                return 0;
            }

            return -0.5f * (1 - height / threshold);
        }

        /// <summary>
        /// Sum of squared velocity changes of chest, spine, right arm and forearm since the last
        /// call, scaled by -0.001; one part changing by 2 m/s gives 4, so -0.004 for that step.
        /// </summary>
        float GetPenaltyFromJointMovement()
        {
            var dict = m_JdController.bodyPartsDict;
            var chestVelocity = dict[chest].rb.velocity;
            var spineVelocity = dict[spine].rb.velocity;
            var armVelocity = dict[armR].rb.velocity;
            var lowerArmVelocity = dict[forearmR].rb.velocity;

            var chestChange = Vector3.SqrMagnitude(oldChestVelocity - chestVelocity);
            var spineChange = Vector3.SqrMagnitude(oldSpineVelocity - spineVelocity);
            var armChange = Vector3.SqrMagnitude(oldArmVelocity - armVelocity);
            var lowerArmChange = Vector3.SqrMagnitude(oldLowerArmVelocity - lowerArmVelocity);

            // Stored after the differences are taken so the next call compares against this step;
            // calling this more than once per step would shrink the measured change.
            oldChestVelocity = chestVelocity;
            oldSpineVelocity = spineVelocity;
            oldArmVelocity = armVelocity;
            oldLowerArmVelocity = lowerArmVelocity;

            // Always zero or negative.
            return -0.001f * (chestChange + spineChange + armChange + lowerArmChange);
        }

        public void SetTorsoMass()
        {
            m_JdController.bodyPartsDict[chest].rb.mass = 8.0f;
            m_JdController.bodyPartsDict[spine].rb.mass = 8.0f;
        }

        /// <summary>
        /// Run from Initialize and every OnEpisodeBegin, restoring the 8.0 torso masses.
        /// </summary>
        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }
}
