/*
 * Trains a ragdoll to strike a launched shuttle with its torso, right arm, wrist and grip joints.
 * Shots are rewarded for climbing, travelling in +z, reaching the opponent court and landing near
 * a target. Each episode OnEpisodeBegin resets the body, spawns and launches the shuttle and
 * clears the racket's HitVelocity; the Racket trigger then records the hit and redirects the
 * shuttle. FixedUpdate watches the shuttle and, once its local height drops below zero, pays
 * rewards if it was hit, then ends the episode unless running heuristic-only. Observations use the
 * orientation cube's frame, and actions drive joint targets and strengths through
 * JointDriveController.
 */
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;
using UnityEngine;

namespace Low_Level_Training.To_Court_Wrist
{
    public class BadmintonAgent : Agent
    {
        /// <summary>
        /// Receives each landing point while evaluated is set, up to 1000 of them, and draws them
        /// on demand.
        /// </summary>
        [SerializeField] private DistributionPlot distributionPlot;
        /// <summary>
        /// Only its local position and local x/z scale are read: the shuttle spawns uniformly
        /// inside that footprint at the area's local y.
        /// </summary>
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;
        [SerializeField] private Racket racket;

        [SerializeField] private Transform targetTransform;
        /// <summary>
        /// Half-width of the x range RandomizeTarget draws from; the z draw lies between
        /// targetRange_z_front and targetRange_z_rear.
        /// </summary>
        [SerializeField] private float targetRange_x;
        [SerializeField] private float targetRange_z_rear;
        [SerializeField] private float targetRange_z_front;
        /// <summary>
        /// Ground-level copy of the target used by the distance reward; Start and RandomizeTarget
        /// set it with y forced to 0.
        /// </summary>
        private Vector3 targetPosition;

        [SerializeField] private Rigidbody hipRigid;

        const float maxTorque = 50f;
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
        /// <summary>
        /// Grip is registered as an extra body part, so it is reset each episode, observed, and
        /// given one rotation axis plus a strength action.
        /// </summary>
        public Transform grip;

        OrientationCubeController m_OrientationCube;

        
        //This will be used as a stabilized model space reference point for observations
        //Because ragdolls can move erratically during training, using a stabilized reference transform improves learning
        JointDriveController m_JdController;

        Vector3 m_WorldDirToWalk = Vector3.right;

        /// <summary>
        /// Overwritten in Start: true only when the behaviour is heuristic-only, which keeps the
        /// episode running after the shuttle lands.
        /// </summary>
        [SerializeField] bool stopLoop;
        [SerializeField] bool penalizeMovement;
        /// <summary>
        /// Enables landing-point collection and the space-key plot.
        /// </summary>
        [SerializeField] bool evaluated;

        /// <summary>
        /// Applied to Time.timeScale in Start; 1 is real time and 0 freezes simulated time.
        /// </summary>
        [SerializeField] float runTimeScale;

        // For job practice performance penalization /////////////
        Vector3 oldChestAngularVelocity;

        /// <summary>
        /// Angular velocities from the previous GetPenaltyFromJointMovement call, cleared to zero
        /// when an episode begins.
        /// </summary>
        Vector3 oldSpineAngularVelocity;
        Vector3 oldArmAngularVelocity;
        Vector3 oldLowerArmAngularVelocity;

        void Start()
        {
            stopLoop = GetComponent<Unity.MLAgents.Policies.BehaviorParameters>().BehaviorType == Unity.MLAgents.Policies.BehaviorType.HeuristicOnly;
            // y is flattened to 0 so the distance reward compares ground positions only.
            targetPosition = new Vector3(targetTransform.localPosition.x, 0, targetTransform.localPosition.z);

            Time.timeScale = runTimeScale;

        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space) && evaluated)
            {
                Debug.Log("space key pressed");

                distributionPlot.ShowDropPoints();
            }
        }

        /// <summary>
        /// Body parts must be registered before any episode, because OnEpisodeBegin, the
        /// observations and the actions all look them up in bodyPartsDict by transform.
        /// </summary>
        public override void Initialize()
        {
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

            m_JdController.SetupBodyPart(grip);

            // Torso masses are set to 8 here and again at every episode start.
            SetResetParameters();
        }

        public override void OnEpisodeBegin()
        {
            // Spherical coordinates with y as the polar axis: theta is measured from vertical and
            // phi from +z toward +x. For theta 90, phi 0 and r 2 the point is (0, 0, 2).
            float theta = Random.Range(0f, 90f);
            float phi = Random.Range(-90f, 90f);
            float r = Random.Range(1f, 5f);

            Debug.Log($"(theta, phi,r) = ({theta},{phi},{r})");

            float y0 = r * Mathf.Cos(theta * Mathf.Deg2Rad);
            float z0 = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Cos(phi * Mathf.Deg2Rad);
            float x0 = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Sin(phi * Mathf.Deg2Rad);
            
            Debug.Log($"(x,y,z) = ({x0},{y0},{z0})");

            // Resets every registered part, including the head and left arm that no action drives.
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                bodyPart.Reset(bodyPart);
            }
            // Zeroing these means the first penalty of an episode counts each joint's full angular
            // velocity as change.
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;

            SetResetParameters();

            InitializeShuttleWithRandomPosition();

            transform.localPosition = new Vector3(0, 0.9f,-3.5f);

            // Clears HitVelocity so the landing reward cannot read a previous episode's swing.
            racket.Initialize();
        }

        void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        void InitializeShuttleWithRandomPosition()
        {
            // Offsets span half the spawn area's local scale either side of its centre; a 4 by 4
            // area gives x and z in [-2, 2].
            float x = UnityEngine.Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float z = UnityEngine.Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            Vector3 randomPos = new Vector3(x, 0f, z);

            shuttle.transform.localPosition = spawnArea.localPosition + randomPos;

            shuttle.Initialize();

            // (0, 1, -3) normalized is about (0, 0.316, -0.949). It is turned from the shuttle
            // parent's axes into world space, so after scaling by 15 the launch is about 4.7 up
            // and 14.2 along the parent's -z, whatever the court's rotation.
            Vector3 direction = shuttle.transform.parent.TransformDirection(new Vector3(0f, 1f, -3f).normalized);
            shuttle.ShootOnStart(direction * 15);
        }

        /// <summary>
        /// Draws x in [-targetRange_x, targetRange_x] and z between the front and rear values, with
        /// y at 0. It writes both targetPosition and the transform so the reward and the observed
        /// target agree.
        /// </summary>
        void RandomizeTarget()
        {
            float t_x = UnityEngine.Random.Range(-targetRange_x, targetRange_x);
            float t_z = UnityEngine.Random.Range(targetRange_z_front, targetRange_z_rear);

            targetPosition = new Vector3(t_x, 0, t_z);

            targetTransform.localPosition = targetPosition;
        }

        /// <summary>
        /// Adds 9 values per part (velocity, angular velocity and offset from the hips, each in
        /// orientation-cube space). Parts other than hips and handL add 5 more, a local rotation
        /// quaternion and a strength ratio, giving 14.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Get velocities in the context of our orientation cube's space
            //Note: You can get these velocities in world space as well but it may not train as well.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

            //Position of the body part relative to the position of the hips.
            //Under this circumstance, the target difference value i( = observation position) is constant.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                sensor.AddObservation(bp.rb.transform.localRotation); // 4 observations
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit); // 1 observations
            }
        }

        /// <summary>
        /// Six parts at 14 values each make 84, and shuttle position, shuttle velocity, racket head
        /// and target add 3 each, for 96 values. This count and order must match the behaviour's
        /// configured observation size.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            var dictionaryBparts = m_JdController.bodyPartsDict;

            //Observe body parts
            #region body parts
            CollectObservationBodyPart(dictionaryBparts[chest], sensor); //15
            CollectObservationBodyPart(dictionaryBparts[spine], sensor); //15

            //right arm rotations //15
            CollectObservationBodyPart(dictionaryBparts[armR], sensor);
            CollectObservationBodyPart(dictionaryBparts[forearmR], sensor);
            CollectObservationBodyPart(dictionaryBparts[handR], sensor);

            //grip
            CollectObservationBodyPart(dictionaryBparts[grip], sensor);
            #endregion

            //Shuttle pos & velocity 16
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(shuttle.Rigid.velocity));

            //Racket Head pos 8
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(racket.RacketHeadTransform.position));

            //Target pos 8
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));
        }

        //실제 학습 진행 시
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            //Joint rotation, mass distribution
            int i = -1;
            // i starts at -1, each ++i advances before use, and C# evaluates arguments left to
            // right. Actions therefore map as chest 0-2, spine 3-5, upper arm 6-8, forearm 9, hand
            // 10-11 and grip 12, then strengths 13-18 in the same part order, 19 in all.
            var bpDict = m_JdController.bodyPartsDict;
            var continuousActions = actionBuffers.ContinuousActions;

            //Chest, spine axes rotation control
            bpDict[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]); // 3
            bpDict[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]); // 3

            //Right arm Hinge rotation
            bpDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            // Forearm and grip take one rotation axis and the hand takes two; the remaining axes
            // are passed as 0.
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);

            bpDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0);
            bpDict[grip].SetJointTargetRotation(continuousActions[++i], 0, 0);


            //Joint mass control
            bpDict[chest].SetJointStrength(continuousActions[++i]);
            bpDict[spine].SetJointStrength(continuousActions[++i]); //sizes will differ according to the body's uses of each (1 for each)
            bpDict[armR].SetJointStrength(continuousActions[++i]);

            bpDict[forearmR].SetJointStrength(continuousActions[++i]);
            bpDict[handR].SetJointStrength(continuousActions[++i]);
            // Reordering any of these calls shifts every later index and changes what a trained
            // policy's outputs drive.
            bpDict[grip].SetJointStrength(continuousActions[++i]);
        }

        //For Evaluation
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            // Only slot 12 (grip rotation) and slot 8 (upper arm third axis) are written here.
            var continuousActionsOut = actionsOut.ContinuousActions;

            // GetAxis returns values in [-1, 1], so these actions span ±30 and ±45.
            continuousActionsOut[12] = Input.GetAxis("Horizontal") * 30;
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45;
        }

        /// <summary>
        /// Runs every physics step: the movement penalty accrues each step, while landing rewards
        /// wait until the shuttle's local y goes below 0.
        /// </summary>
        private void FixedUpdate()
        {
            //The way to forcibly forbid some actions is to penalize them.
            //To make this more human like, encourage the agent to move less frequently when training progresses.

            if (penalizeMovement)
            {
                AddReward(GetPenaltyFromJointMovement());
            }
            // A shuttle that falls below 0 without being hit earns nothing but still ends the
            // episode.
            if (shuttle.transform.localPosition.y < 0)
            {             
                if(shuttle.Hit)
                {
                    float basicReward = 0.25f;

                    float rewardFromHitVelocityDirectionScale = GetRewardFromHitVelocityDirection(racket.HitVelocity);
                    Debug.Log($"hit velocity : {racket.HitVelocity}");

                    float bonusReward = 0f;
                    if (shuttle.ReachOpponentCourt)
                    {
                        bonusReward = 0.5f;
                    }

                    // Half of the shot reward: basic 0.25, the direction scale (0, 0.5 or 1) times
                    // 0.25, and 0.5 for reaching the opponent court. An upward, forward hit that
                    // reaches the court gives (0.25 + 0.25 + 0.5) * 0.5 = 0.5; an upward-only hit
                    // that misses gives 0.1875.
                    AddReward((basicReward + rewardFromHitVelocityDirectionScale * 0.25f + bonusReward) * 0.5f);

                    // Exponential mode never returns 0, so every hit earns some of this: landing
                    // on target gives 0.5, and 3 m away gives exp(-0.9) * 0.5 ≈ 0.20.
                    float rewardFromTargetDistance = GetRewardFromDistance(shuttle.groundHitPos, targetPosition, DistanceCalcMode.Exponential);
                    AddReward(rewardFromTargetDistance * 0.5f);

                    Debug.Log(GetCumulativeReward());

                    // Points are stored only while fewer than 1000 exist; the 1000th triggers a
                    // single log of the in-court ratio and a plot.
                    if (evaluated && distributionPlot.GetPositionsCount() < 1000)
                    {
                        distributionPlot.AddPosition(shuttle.groundHitPos, shuttle.ReachOpponentCourt);

                        if (distributionPlot.GetPositionsCount() == 1000)
                        {
                            Debug.Log($"distribution : {distributionPlot.GetIn_DistRatio()}");

                            distributionPlot.ShowDropPoints();
                        }
                    }
                }
                
                // In heuristic-only mode the episode is not ended, so play continues after the
                // landing.
                if (!stopLoop)
                {
                    EndEpisode();
                }
            }

        }

        // 0.5m distance 이내에 들어가면 reward를 얻을 수 있다
        /// <summary>
        /// Returns a 0 ~ 1 value based on the distance between the given two vectors.
        /// The closer the distance is, the larger this returned value is.
        /// </summary>
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            float dist = Vector3.Distance(targetPosition, endEffectorPosition);

            switch (mode)
            {
                // Linear mode gives 1 at zero distance, falling to 0 at 0.5 m; 0.2 m gives (0.5 -
                // 0.2) * 2 = 0.6.
                case DistanceCalcMode.Linear:
                    if (dist > 0.5f)
                        return 0;
                    return (0.5f - dist) * 2.0f; //* 2 to clamp the max reward under 1.0f
                case DistanceCalcMode.Exponential:

                    // exp(-0.1 * d * d) is 1 at d = 0 and about 0.37 at d ≈ 3.16 m, and never
                    // reaches 0.
                    return Mathf.Exp(-0.1f * dist * dist);
                // Any other mode falls back to the linear rule.
                default:
                    if (dist > 0.5f)
                        return 0;
                    return (0.5f - dist) * 2.0f; //* 2 to clamp the max reward under 1.0f
            }
        }
        
        // 11.67 m/s at max is a reasonable reference value to properly make rewards
        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            // Ratio of speed to maxSpeed, clamped to [0, 1]; with maxSpeed 11.67, a 5.8 m/s racket
            // scores about 0.5.
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }

        //scale positive reward to emphasize hit direction correctness
        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {   
            // Each positive component adds 0.5: moving upward and toward +z gives 1, one of them
            // gives 0.5, and neither or a zero HitVelocity gives 0.
            float scale = 0f;
            if (velocity.y > 0) scale += 0.5f;
            if (velocity.z > 0) scale += 0.5f;
            return scale;
        }

        private float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
            {
                return 0;
            }

            // Scales linearly from -0.5 at height 0 to 0 at the threshold; half the threshold
            // gives -0.25.
            return -0.5f * (1 - (height / threshold));
        }

        /// <summary>
        /// 손목 운동의 경우 관절 각각의 변위를 상당히 낮게 다루어도 괜찮을 것이다
        /// movement(angular) != mass controll. The perspective needed here is the former one.
        /// 예를 들어 프로스포츠 프로들이 운동 연습에 몰두할 때 동작이 격해질까? 이런 질문을 해볼 필요가 있다
        /// </summary>
        private float GetPenaltyFromJointMovement()
        {
            var dict = m_JdController.bodyPartsDict; // copy value from original by reference

            Vector3 newChestAngularVelocity = dict[chest].rb.angularVelocity;
            Vector3 newSpineAngularVelocity = dict[spine].rb.angularVelocity;
            Vector3 newArmAngularVelocity = dict[armR].rb.angularVelocity;
            Vector3 newLowerArmAngularVelocity = dict[forearmR].rb.angularVelocity;

            // Squared change in angular velocity since the previous call, for chest, spine and
            // upper and lower right arm only; hand and grip are not penalized.
            float accuChestVar = (oldChestAngularVelocity - newChestAngularVelocity).sqrMagnitude;
            float accuSpineVar = (oldSpineAngularVelocity - newSpineAngularVelocity).sqrMagnitude;
            float accuArmVar = (oldArmAngularVelocity - newArmAngularVelocity).sqrMagnitude;
            float accuLowerArmVar = (oldLowerArmAngularVelocity - newLowerArmAngularVelocity).sqrMagnitude;

            oldChestAngularVelocity = newChestAngularVelocity;
            oldSpineAngularVelocity = newSpineAngularVelocity;
            oldArmAngularVelocity = newArmAngularVelocity;
            oldLowerArmAngularVelocity = newLowerArmAngularVelocity;

            // Scaled by -0.001, so a 2 rad/s change on one joint costs 0.004 for that step.
            return -0.001f * (accuChestVar + accuSpineVar + accuArmVar + accuLowerArmVar);
        }
        
        /// <summary>
        /// Applied after body parts are reset at episode start, so the torso always returns to mass
        /// 8.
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
