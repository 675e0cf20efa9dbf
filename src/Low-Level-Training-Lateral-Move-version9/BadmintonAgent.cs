/*
 * Trains a badminton agent that slides its hips sideways and drives six upper-body joints to hit a
 * launched shuttle toward a target. OnEpisodeBegin resets torso masses, spawns and fires the
 * shuttle, and clears the racket's hit velocity. CollectObservations adds the target's position to
 * the joint, shuttle, racket-head and hip data. OnActionReceived reads 16 continuous actions,
 * charges for movement effort and rewards motion toward the shuttle. When the shuttle's local y
 * falls below zero, FixedUpdate splits a hit's reward between hit quality and how close the
 * landing is to the target, records drop points while evaluating, and ends the episode unless
 * stopLoop is set.
 */
using Badminton;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using UnityEngine.InputSystem;
using Unity.MLAgentsExamples;
using Unity.MLAgents.Policies;
using System.Linq;

namespace Low_Level_Training.Lateral_Move_version9
{
    public class BadmintonAgent : Agent
    {
        [SerializeField] private DistributionPlot distributionPlot;

        /// <summary>
        /// Its localScale x and z set the full width and depth of the spawn region, and its
        /// localPosition is the region's centre.
        /// </summary>
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;
        [SerializeField] private Racket racket;
        [SerializeField] private Transform targetTransform;
        /// <summary>
        /// Lateral hip speed per second at an action of 1, the largest value the clamped movement
        /// action allows.
        /// </summary>
        [SerializeField] private float maxSpeed;

        /// <summary>
        /// OnActionReceived clamps hips localPosition.x to [-playerRange_x, playerRange_x] on every
        /// step.
        /// </summary>
        [SerializeField] private float playerRange_x;

        /// <summary>
        /// Bounds for RandomizeTarget: x in [-targetRange_x, targetRange_x], z between the front
        /// and rear values.
        /// </summary>
        [SerializeField] private float targetRange_x;
        [SerializeField] private float targetRange_z_rear;
        [SerializeField] private float targetRange_z_front;
        /// <summary>
        /// Ground-plane copy of the target's local position taken in Start; RandomizeTarget moves
        /// the target without updating it.
        /// </summary>
        private Vector3 targetPosition;
        
        [SerializeField] private Rigidbody hipRigid;

        const float maxTorque = 50f; // Maximum torque for joint drives

        [Header("Body Parts")] public Transform hips;
        public Transform chest;
        public Transform spine;
        public Transform head;
        public Transform armL;
        public Transform forearmL;
        public Transform handL;
        public Transform armR;
        public Transform forearmR;
        public Transform handR;
        public Transform grip;

        OrientationCubeController m_OrientationCube;
        [SerializeField] private Transform originTransform;
        JointDriveController m_JdController;

        /// <summary>
        /// Start overwrites this. It is true exactly for inference-only behavior, which keeps
        /// FixedUpdate from ending episodes.
        /// </summary>
        [SerializeField] private bool stopLoop;
        [SerializeField] private bool penalizeMovement;
        /// <summary>
        /// Enables recording of drop points and the space-key plot display.
        /// </summary>
        [SerializeField] private bool evaluated;
        /// <summary>
        /// Assigned to the global Time.timeScale in Start, affecting the whole scene.
        /// </summary>
        [SerializeField] private float runTimeScale;

        private Vector3 m_WorldDirToWalk = Vector3.right;

        /// <summary>
        /// Previous-call angular velocities for the movement penalty, zeroed at each episode start.
        /// </summary>
        Vector3 oldChestAngularVelocity;
        Vector3 oldSpineAngularVelocity;
        Vector3 oldArmAngularVelocity;
        Vector3 oldLowerArmAngularVelocity;

        void Start()
        {
            stopLoop = (GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.InferenceOnly);
            targetPosition = new Vector3(targetTransform.localPosition.x, 0, targetTransform.localPosition.z);
            // Logs the target's position in originTransform's frame, the same value the last
            // observation reports.
            Debug.Log($"target position input inverse: {originTransform.InverseTransformPoint(targetTransform.position)}");
            hipRigid.maxLinearVelocity = 5f;
            Time.timeScale = runTimeScale;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space) && evaluated)
            {
                Debug.Log("space key pressed");
                distributionPlot.ShowDropPoints();
            }
        }

        /// <summary>
        /// Runs once before the first episode. It registers the seven driven parts so every later
        /// bodyPartsDict lookup finds them, then applies the reset parameters.
        /// </summary>
        public override void Initialize()
        {
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();

            //Setup each body part
            m_JdController = GetComponent<JointDriveController>();
            m_JdController.SetupBodyPart(hips);
            m_JdController.SetupBodyPart(chest);
            m_JdController.SetupBodyPart(spine);
            m_JdController.SetupBodyPart(armR);
            m_JdController.SetupBodyPart(forearmR);
            m_JdController.SetupBodyPart(handR);
            m_JdController.SetupBodyPart(grip);

            SetResetParameters();
        }

        /// <summary>
        /// Resetting the stored angular velocities keeps the movement penalty from spanning two
        /// episodes.
        /// </summary>
        public override void OnEpisodeBegin()
        {
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;

            SetResetParameters();
            InitializeShuttleWithRandomPosition();
            racket.Initialize();
        }

        /// <summary>
        /// Places the shuttle at a given local position and initializes it without launching it.
        /// </summary>
        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        private void InitializeShuttleWithRandomPosition()
        {
            float randomX = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float randomZ = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            Vector3 localPosition = new Vector3(randomX, 0, randomZ);

            // The offset is added to spawnArea's localPosition and assigned as the shuttle's
            // localPosition, so the spawn region is read in the shuttle's parent frame. With a
            // scale x of 4, the x offset lies in [-2, 2].
            shuttle.transform.localPosition = spawnArea.localPosition + localPosition;
            shuttle.Initialize();

            // Shoot the shuttle for episode defined that you should initialize shuttle position and velocity yourself
            float shootPowerRatio_X = Random.Range(-0.5f, 0.5f);
            float shootPowerRatio_Y = Random.Range(1f, 3.0f);
            // z is always -3 and y is always positive, so the shot goes upward along negative z.
            // After normalizing, the scale of 15 fixes the speed at 15; (0, 1, -3) becomes about
            // (0, 4.74, -14.23).
            Vector3 shootPowerRatio = new Vector3(shootPowerRatio_X, shootPowerRatio_Y, -3f).normalized;

            // Rotating by the shuttle's parent keeps the shot in the same frame as the spawn
            // point, so the shuttle needs a parent transform.
            Vector3 shootDirection = shuttle.transform.parent.TransformDirection(shootPowerRatio);
            shuttle.ShootOnStart(shootDirection * 15f);
        }

        /// <summary>
        /// Moves the target within the configured ranges; targetPosition keeps the value read in
        /// Start.
        /// </summary>
        private void RandomizeTarget()
        {
            float randomX = Random.Range(-targetRange_x, targetRange_x);
            float randomZ = Random.Range(targetRange_z_front, targetRange_z_rear);
            targetTransform.localPosition = new Vector3(randomX, 0, randomZ);
        }

        /// <summary>
        /// Per part: 9 values (velocity, angular velocity and offset from the hips, all in the
        /// orientation cube's frame), plus the local rotation quaternion and the strength over
        /// maxJointForceLimit for any part other than the hips or handL.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Get velocities in the context of our orientation cube's space
            //Note: You can get these velocities in world space as well but it may not train as well.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

            //Get position relative to hips in the context of our orientation cube's space
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }

        /// <summary>
        /// Loop over body parts to add them to observation.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            // If no observed part is the hips or handL, the six parts give 6 × 14 = 84 values. The
            // five vectors below add 15, so the configured observation size must be 99.
            var bodyPartsDict = m_JdController.bodyPartsDict;
            CollectObservationBodyPart(bodyPartsDict[chest], sensor);
            CollectObservationBodyPart(bodyPartsDict[spine], sensor);
            CollectObservationBodyPart(bodyPartsDict[armR], sensor);
            CollectObservationBodyPart(bodyPartsDict[forearmR], sensor);
            CollectObservationBodyPart(bodyPartsDict[handR], sensor);
            CollectObservationBodyPart(bodyPartsDict[grip], sensor);

            //position of shuttle
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(shuttle.transform.position)); // if "originTransform" exists

            //velocity of shuttle
            sensor.AddObservation(originTransform.transform.InverseTransformDirection(shuttle.Rigid.velocity)); // if "originTransform" exists

            //position of rack
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(racket.RacketHeadTransform.position)); // if "originTransform" exists

            //position of agent
            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position)); // if "originTransform" exists

            //position of target position
            sensor.AddObservation(originTransform.InverseTransformPoint(targetTransform.position)); // if "originTransform" exists
        }

        /// <summary>
        /// Action layout: index 0 is the slide; 1 to 9 are target rotations for chest, spine, armR
        /// (three), forearmR, handR (two) and grip; 10 to 15 are strengths for the same parts in
        /// the same order.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            int i = -1;
            var bodyPartsDict = m_JdController.bodyPartsDict;
            var continuousActions = actionBuffers.ContinuousActions;

            var x = continuousActions[++i];

            // penalize action
            AddReward(-0.0005f * Mathf.Abs(x));

            // The effort penalty above uses the unclamped action, so an action of 3 costs 0.0015
            // even though movement stops growing past an action of 1.
            x = Mathf.Clamp(x, -1f, 1f);

            // Moves along the hips' own x axis, scaled by the frame time.
            hips.transform.Translate(x * maxSpeed * Time.deltaTime, 0f, 0f);

            // implement direction reward
            float shuttlePosX = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            // Because InverseTransformDirection is linear, shuttlePosX - racketPosX is the x
            // component of the racket-to-shuttle vector in originTransform's rotated axes.
            float racketPosX = originTransform.InverseTransformDirection(racket.transform.position).x;

            // With action 0.7, shuttle x 1.2 and racket x 0.4, the signs match and the step earns
            // 0.001. A zero action, a wrong direction or any step after the hit costs 0.0005.
            if (continuousActions[i] != 0 && Mathf.Sign(continuousActions[i]) == Mathf.Sign(shuttlePosX - racketPosX) && !shuttle.Hit)
            {
                AddReward(0.001f);
            }
            else
            {
                AddReward(-0.0005f);
            }

            

            // prevent player from going out of their range


            var tmpX = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            // Pins the hips to height 0.9 and local z 0 and keeps x in range; with playerRange_x
            // 2, an x of 2.05 becomes 2.
            hips.transform.localPosition = new Vector3(tmpX, 0.9f, 0f);

            // Each ++i takes the next action, so reordering these calls changes which action
            // drives which joint.
            bodyPartsDict[chest].SetJointTargetRotation(continuousActions[++i], 0, 0);

            bodyPartsDict[spine].SetJointTargetRotation(continuousActions[++i], 0, 0);

            bodyPartsDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            bodyPartsDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);

            bodyPartsDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0);

            bodyPartsDict[grip].SetJointTargetRotation(continuousActions[++i], 0, 0);

            // Strengths occupy indices 10 to 15 in the same part order as the rotations.
            bodyPartsDict[chest].SetJointStrength(continuousActions[++i]);

            bodyPartsDict[spine].SetJointStrength(continuousActions[++i]);

            bodyPartsDict[armR].SetJointStrength(continuousActions[++i]);

            bodyPartsDict[forearmR].SetJointStrength(continuousActions[++i]);

            bodyPartsDict[handR].SetJointStrength(continuousActions[++i]);

            bodyPartsDict[grip].SetJointStrength(continuousActions[++i]);
        }

        /// <summary>
        /// Keyboard control writes only index 0, the slide, and index 8, handR's second rotation
        /// axis, which takes the vertical axis times 45.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            continuousActionsOut[0] = Input.GetAxis("Horizontal");
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45;
        }

        /// <summary>
        /// Each physics tick applies the optional joint-movement penalty, then handles the
        /// shuttle's local y falling below zero as a landing.
        /// </summary>
        void FixedUpdate()
        {
            if (penalizeMovement)
            {
                AddReward(GetPenaltyFromJointMovement());
            }

            if (shuttle.transform.localPosition.y < 0f)
            {
                // Logged on every tick the landing block runs.
                Debug.Log($"target transform position : {targetTransform.position}");
                if (shuttle.Hit)
                {
                    // hitVelocityReward is 0, 0.5 or 1, so this half of the reward ranges from
                    // 0.125 to 0.5. An upward, forward hit into the opposing court gives (0.25 +
                    // 0.25 + 0.5) × 0.5 = 0.5.
                    float hitReward = 0.25f;
                    float hitVelocityReward = GetRewardFromHitVelocityDirection(racket.HitVelocity);
                    float courtReward = shuttle.ReachOpponentCourt ? 0.5f : 0f;

                    AddReward((hitReward + hitVelocityReward * 0.25f + courtReward) * 0.5f);

                    // Closeness between the landing point and the target's local position, halved.
                    // It gives 0.5 at distance 0 and about 0.2 at distance 3, so a perfect landing
                    // totals 1.
                    float targetReward = GetRewardFromDistance(shuttle.groundHitPos, targetTransform.localPosition, DistanceCalcMode.Exponential);

                    AddReward(targetReward * 0.5f);

                    Debug.Log(GetCumulativeReward());

                    // While evaluating, hit landings are recorded until distributionPlot reports
                    // 1000. On reaching exactly 1000, the in-distribution ratio is logged and the
                    // plot shown, and the guard stops further additions.
                    if(evaluated && distributionPlot.GetPositionsCount() < 1000)
                    {
                        distributionPlot.AddPosition(shuttle.groundHitPos, shuttle.ReachOpponentCourt);

                        if(distributionPlot.GetPositionsCount() == 1000)
                        {
                            Debug.Log($"distribution : {distributionPlot.GetIn_DistRatio()}");
                            distributionPlot.ShowDropPoints();
                        }
                    }
                }

                // With stopLoop set, the episode continues, and this block is reached again on
                // each later tick while the shuttle stays below zero.
                if (!stopLoop)
                {
                    EndEpisode();
                }

            }
        }

        /// <summary>
        /// Linear mode: 1 at distance 0, 0.5 at 0.25 and 0 beyond 0.5. Exponential mode: exp(-0.1
        /// d²), never zero. The default branch repeats the linear rule.
        /// </summary>
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            float distance = Vector3.Distance(targetPosition, endEffectorPosition);

            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    return distance > 0.5f ? 0 : (0.5f - distance) * 2;
                case DistanceCalcMode.Exponential:
                    return Mathf.Exp(-1.0f * 0.1f * distance * distance);
                default:
                    return distance > 0.5f ? 0 : (0.5f - distance) * 2;
            }
        }

        /// <summary>
        /// Speed as a fraction of the maxSpeed parameter, which shadows the field, clamped to [0,
        /// 1]; 6 against 12 gives 0.5.
        /// </summary>
        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0, 1);
        }

        /// <summary>
        /// Scores 0.5 each for upward and for positive-z velocity, giving 0, 0.5 or 1.
        /// </summary>
        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float result = 0;

            if (velocity.y > 0)
            {
                result += 0.5f;
            }
            if (velocity.z > 0)
            {
                result += 0.5f;
            }

            return result;
        }

        /// <summary>
        /// Zero at or above the threshold, otherwise a linear penalty reaching -0.5 at height 0;
        /// height 1 with threshold 2 gives -0.25.
        /// </summary>
        private float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
            {
                return 0;
            }
            else
            {
                return -0.5f * (1 - height / threshold);
            }
        }

        /// <summary>
        /// Returns punishment from excessive joint movements.
        /// </summary>
        float GetPenaltyFromJointMovement()
        {
            // Squared change in angular velocity of the chest, spine, right arm and forearm since
            // the last call, summed and scaled by -0.001. A change of (0, 2, 0) on one part costs
            // 0.004.
            var bodyPartsDict = m_JdController.bodyPartsDict;
            var currentChestAngularVelocity = bodyPartsDict[chest].rb.angularVelocity;
            var currentSpineAngularVelocity = bodyPartsDict[spine].rb.angularVelocity;
            var currentArmAngularVelocity = bodyPartsDict[armR].rb.angularVelocity;
            var currentLowerArmAngularVelocity = bodyPartsDict[forearmR].rb.angularVelocity;

            var ChestAngularVelocityDelta = (currentChestAngularVelocity - oldChestAngularVelocity).sqrMagnitude;
            var SpineAngularVelocityDelta = (currentSpineAngularVelocity - oldSpineAngularVelocity).sqrMagnitude;
            var ArmAngularVelocityDelta = (currentArmAngularVelocity - oldArmAngularVelocity).sqrMagnitude;
            var LowerArmAngularVelocityDelta = (currentLowerArmAngularVelocity - oldLowerArmAngularVelocity).sqrMagnitude;

            // Advancing the stored values makes each call measure change since the previous one,
            // so it should run once per tick.
            oldChestAngularVelocity = currentChestAngularVelocity;
            oldSpineAngularVelocity = currentSpineAngularVelocity;
            oldArmAngularVelocity = currentArmAngularVelocity;
            oldLowerArmAngularVelocity = currentLowerArmAngularVelocity;

            return -0.001f * (ChestAngularVelocityDelta
                + SpineAngularVelocityDelta
                + ArmAngularVelocityDelta
                + LowerArmAngularVelocityDelta);
        }

        /// <summary>
        /// Chest and spine rigidbodies are set to mass 8 at initialization and at every episode
        /// start.
        /// </summary>
        public void SetTorsoMass()
        {
            m_JdController.bodyPartsDict[chest].rb.mass = 8;
            m_JdController.bodyPartsDict[spine].rb.mass = 8;
        }

        //The list of body parts and their properties that can be modified in a curriculum file
        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }
}
