/*
 * Drives a badminton ragdoll agent with ML-Agents: each decision it slides the hips sideways and
 * sets target rotations and strengths for the chest, spine and right-arm joints from a 20-value
 * continuous action vector. It observes those body parts plus the shuttle, racket head, hips and a
 * target point. Each episode resets the body parts through the JointDriveController, reapplies
 * torso masses, fires the shuttle from a random spot in the spawn area and clears the racket's
 * recorded hit velocity. Small rewards come each decision from lateral movement and, optionally,
 * each physics step from a joint-jerk penalty. When the shuttle drops below local height zero,
 * FixedUpdate grants hit, direction and court rewards and ends the episode unless heuristic-only
 * mode is active.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Policies;
using Unity.MLAgentsExamples;

namespace Low_Level_Training.Lateral_Move_version3
{
    public class BadmintonAgent : Agent
    {
        [SerializeField] private DistributionPlot distributionPlot;
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;
        [SerializeField] Racket racket;

        [SerializeField] private Transform targetTransform;
        /// <summary>
        /// Multiplies the first action value to get lateral hip speed per second, so an action of
        /// 0.5 with maxSpeed 4 moves the hips 2 units per second.
        /// </summary>
        [SerializeField] private float maxSpeed;
        /// <summary>
        /// Half-width of the strip the hips are clamped into after each lateral move.
        /// </summary>
        [SerializeField] private float playerRange_x;
        [SerializeField] private float targetRange_x;
        /// <summary>
        /// Together with targetRange_z_front this bounds the z range RandomizeTarget draws from.
        /// </summary>
        [SerializeField] private float targetRange_z_rear;
        [SerializeField] private float targetRange_z_front;

        private Vector3 targetPosition;
        [SerializeField] Rigidbody hipRigid;

        const float maxTorque = 50f;   // biomechanical movement strength 제한
        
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
        [SerializeField] Transform originTransform;
        JointDriveController m_JdController;
        Vector3 m_WorldDirToWalk = Vector3.right;

        /// <summary>
        /// Whatever value is set in the inspector is overwritten in Start from the behavior type.
        /// </summary>
        [SerializeField] private bool stopLoop;
        [SerializeField] bool penalizeMovement;

        [SerializeField] private bool evaluated = false;
        [SerializeField] float runTimeScale;
        /// <summary>
        /// Angular velocities from the previous penalty call; GetPenaltyFromJointMovement compares
        /// against these and then overwrites them.
        /// </summary>
        Vector3 oldChestAngularVelocity;
        Vector3 oldSpineAngularVelocity;
        Vector3 oldArmAngularVelocity;
        Vector3 oldLowerArmAngularVelocity;

        /** -------------- CROSS VALIDATION PART -------------- */
        
        
        private void Start()
        {
            // In heuristic-only mode the episode is not ended when the shuttle falls (see
            // FixedUpdate), so manual testing can keep going.
            stopLoop = GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.HeuristicOnly;
            // The target is kept on the ground plane by dropping its y component.
            targetPosition = new Vector3(targetTransform.localPosition.x, 0, targetTransform.localPosition.z);

            // 셔틀이 너무 빠른 경우 런타임 오류 발생 => maxVelocity 조절 필요
            hipRigid.maxLinearVelocity = 5f;

            // Time.timeScale is global, so this changes the simulation speed for every object in
            // the scene.
            Time.timeScale = runTimeScale;
            
        }
        
        // test 1. distribution 출력
        private void Update()
        {
            // The drop-point plot is shown only when the evaluated flag is set in the inspector.
            if (Input.GetKeyDown(KeyCode.Space) && evaluated) // evaluated 조건 반드시 확인!!
            {
                Debug.Log("space key pressed");
                distributionPlot.ShowDropPoints();
            }
        }
        
        /** -------------- END OF CROSS VALIDATION PART -------------- */

        public override void Initialize()
        {
            // ragdoll controller
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            // Later code indexes bodyPartsDict by these Transforms, so each part used in
            // observations, actions or penalties must be registered here first.
            m_JdController = GetComponent<JointDriveController>();
            
            
            // ragdoll setup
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
            
            // Masses are applied once at setup and again at every episode start.
            SetResetParameters();

        }
        
        public override void OnEpisodeBegin()
        {
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                // Resets each registered part, including hips and left-arm parts that the agent
                // never actuates.
                bodyPart.Reset(bodyPart);
            }
            
            // Clearing the stored angular velocities makes the first jerk penalty of an episode
            // compare against rest rather than the last episode's motion.
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;
            SetResetParameters();
            // The shuttle is fired before the agent is repositioned and before the racket's
            // HitVelocity is cleared.
            InitializeShuttleWithRandomPosition();
            transform.localPosition = new Vector3(0f, 0.9f, -3.5f);
            racket.Initialize(); // clear collision checker
        }
        
        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }
        
        private void InitializeShuttleWithRandomPosition()
        {
            // Reset shuttle base position
            float randomX = UnityEngine.Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            // The spawn area's local scale is used as its size, so a scale of 4 on x gives offsets
            // from -2 to 2 around its local position.
            float randomZ = UnityEngine.Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            var randomPosition = new Vector3(randomX, 0f, randomZ);
            
            shuttle.transform.localPosition = spawnArea.localPosition + randomPosition;
            shuttle.Initialize();
                
            // Shoot shuttle "To Up Front(Enemy side)" Position
            float dirX = UnityEngine.Random.Range(-0.5f, 0.5f);
            // (dirX, 1, -3) is normalized and turned into a world direction through the shuttle's
            // parent; with dirX 0 this is about (0, 0.316, -0.949), giving a launch velocity of
            // about (0, 4.74, -14.2) after the factor of 15.
            var shootDirection = shuttle.transform.parent.TransformDirection(new Vector3(dirX, 1f, -3f).normalized);
            shuttle.ShootOnStart(shootDirection * 15f); // You can adjust the speed as needed
        }
        
        private void RandomizeTarget()
        {
            float randomX = UnityEngine.Random.Range(-targetRange_x, targetRange_x);
            // z is drawn between the front and rear limits, and x symmetrically within plus or
            // minus targetRange_x.
            float randomZ = UnityEngine.Random.Range(targetRange_z_front, targetRange_z_rear);
            targetPosition = new Vector3(randomX, 0f, randomZ);
            targetTransform.localPosition = targetPosition;
        }
        
        
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            // Velocity, angular velocity and offset from the hips are all expressed in the
            // orientation cube's frame, giving 9 floats per part.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            // Parts other than hips and handL add 5 more floats (a 4-value rotation and normalized
            // strength), so each of the six parts observed below contributes 14.
            if (bp.rb.transform != hips && bp.rb.transform != handL) // cause some problems, so diregard!
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                // Strength is divided by the controller's force limit so it is expressed relative
                // to that limit.
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }
        
        /// <summary>
        /// Agent observation (start)
        /// </summary>
        /// <param name="sensor"></param>
        public override void CollectObservations(VectorSensor sensor)
        {
            var bodyParts = m_JdController.bodyPartsDict;
            
            // The order of these calls fixes the observation layout: 6 parts at 14 floats is 84,
            // and the five vectors below add 15, for 99 floats in total.
            CollectObservationBodyPart(bodyParts[chest], sensor);   
            CollectObservationBodyPart(bodyParts[spine], sensor);
            CollectObservationBodyPart(bodyParts[armR], sensor);
            CollectObservationBodyPart(bodyParts[forearmR], sensor);
            CollectObservationBodyPart(bodyParts[handR], sensor);
            CollectObservationBodyPart(bodyParts[grip], sensor);
            
            // Shuttle, racket head and hips are measured in originTransform's frame, while the
            // target point uses the orientation cube's frame.
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(originTransform.transform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(racket.RacketHeadTransform.position));
            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));
        }
        
        /*  6-dimension of joint*/   
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bodyParts = m_JdController.bodyPartsDict;
                            
            // i starts at -1 and every read uses ++i, so the read order defines the action layout:
            // 0 lateral move, 1 to 13 joint targets, 14 to 19 joint strengths.
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;
            
            // Translate uses the hips' own local axes, moving along their x by action times
            // maxSpeed times the frame time.
            hips.transform.Translate(continuousActions[++i] * maxSpeed * Time.deltaTime, 0f, 0f);
            
            // Local Object space
            float shuttleX = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            // Both positions pass through the same originTransform call, so their x values can be
            // compared for which side the shuttle is on.
            float racketX = originTransform.InverseTransformDirection(racket.transform.position).x;
            // Moving toward the shuttle before any hit earns 0.001; for example action 0.3 with
            // shuttleX - racketX of 1.2 has matching signs. A zero action, the wrong direction, or
            // any step after the hit costs 0.0005.
            if (continuousActions[i] != 0 && Mathf.Sign(continuousActions[i]) == Mathf.Sign(shuttleX - racketX) && !shuttle.Hit) // 0이 아닌 행동을 했으면
            {
                AddReward(1f*0.001f);  // reward 값 임의로 조정
                Debug.Log("correct direction");
            }
            else
            {
                AddReward(-1f*0.0005f);
            }
            
            // Clamp
            float clampX = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            // Besides clamping x (x of 2.4 with playerRange_x 2 becomes 2), this pins the hips to
            // height 0.9 and z 0 in local space.
            hips.transform.localPosition = new Vector3(clampX, 0.9f, 0);
            
            
            // moving torso & arms
            bodyParts[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bodyParts[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bodyParts[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            // The forearm and grip use only their x axis and the hand x and y; the unused axes are
            // passed as zero.
            bodyParts[forearmR].SetJointTargetRotation(continuousActions[++i], 0.0f, 0.0f); // x
            bodyParts[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0.0f); // x, y
            bodyParts[grip].SetJointTargetRotation(continuousActions[++i], 0.0f, 0.0f); // x
            
            // stiffness
            bodyParts[chest].SetJointStrength(continuousActions[++i]);
            bodyParts[spine].SetJointStrength(continuousActions[++i]);
            bodyParts[armR].SetJointStrength(continuousActions[++i]);
            bodyParts[forearmR].SetJointStrength(continuousActions[++i]);
            bodyParts[handR].SetJointStrength(continuousActions[++i]);
            bodyParts[grip].SetJointStrength(continuousActions[++i]);
            
            // check 
            for(int idx = 0; idx < 19; idx++)
            {
                // Logs every step for indices 0 to 18.
                Debug.Log($"action[{idx}], {continuousActions[idx]}");
            }
        }
        
        /** Agent action 연산 heuristically하게 제어하여 검증 */
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            // Only the lateral move and index 8, the second rotation axis of armR, are driven by
            // keys; index 8 receives 45 times the vertical axis, and the other entries stay as
            // ActionBuffers provides them.
            continuousActionsOut[0] = Input.GetAxis("Horizontal");
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45f;
        }
        
        /** Intrinsic Reward (start) */
        private void FixedUpdate()
        {
            if (penalizeMovement)
            {
                // This penalty runs every physics step, independent of the decision interval.
                AddReward(GetPenaltyFromJointMovement());
            }
            
            // The shuttle falling below local height zero is the only end-of-rally condition in
            // the shown code.
            if (shuttle.transform.localPosition.y < 0) // fall = done
            {
                if (shuttle.Hit) // agent가 최소 한번이라도 hit 했다면
                {
                    // A hit earns 0.25, plus 0.25 scaled by the direction score of the racket
                    // velocity at impact, plus 0.5 more if the shuttle reached the opponent court.
                    AddReward(0.25f);
                    
                    // Provide reward on hit
                    float dirReward = Badminton.Utility.RewardCalculator.GetRewardFromHitVelocityDirection(racket.HitVelocity);
                    AddReward(0.25f * dirReward);
                    
                    if (shuttle.ReachOpponentCourt)
                    {
                        AddReward(0.5f);
                    }
                    
                }

                if (!stopLoop)
                {
                    EndEpisode();    
                }
            }
        }

        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            float distance = Vector3.Distance(targetPosition, endEffectorPosition);
            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    // Linear mode scores only within 0.5 units: distance 0.2 gives (0.5 - 0.2) * 2
                    // = 0.6 and distance 0 gives 1.
                    return distance > 0.5f ? 0f : (0.5f - distance) * 2f; // -> [0, 1] 사이 점수
                case DistanceCalcMode.Exponential:
                    // Exponential mode decays smoothly and never reaches zero: distance 1 gives
                    // exp(-0.1), about 0.905.
                    return Mathf.Exp(-0.1f * distance * distance); // UnityML-Guid_page 60-61 참고
                default:
                    return distance > 0.5f ? 0f : (0.5f - distance) * 2f;
            }
        }
        
        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            // The maxSpeed parameter hides the field of the same name; a speed of 6 against
            // maxSpeed 12 gives 0.5, and anything at or above maxSpeed gives 1.
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);  // Normlaize velocity magnitude -> [0f, 1f]
        }
        
        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float reward = 0f;
            // The score is 0, 0.5 or 1; a racket moving both up and forward along z at impact
            // scores 1.
            if (velocity.y > 0f) reward += 0.5f;   // Favor rising up (both left and right)
            if (velocity.z > 0f) reward += 0.5f;   // Favor hitting forward
            return reward;
        }
        
        private float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold) return 0f;
            // The penalty grows linearly as the shuttle passes lower: height 0.5 with threshold 1
            // gives -0.25, and height 0 gives -0.5.
            return -0.5f * (1f - height / threshold);
        }
        
        private float GetPenaltyFromJointMovement()
        {
            var bodyParts = m_JdController.bodyPartsDict;
            
            Vector3 chestAngularVelocity = bodyParts[chest].rb.angularVelocity;
            Vector3 spineAngularVelocity = bodyParts[spine].rb.angularVelocity;
            Vector3 armAngularVelocity = bodyParts[armR].rb.angularVelocity;
            Vector3 lowerArmAngularVelocity = bodyParts[forearmR].rb.angularVelocity;

            // Each term is the squared change in angular velocity since the previous call, so
            // steady rotation costs nothing and sudden changes are punished.
            float deltaOmegaChest = (Vector3.SqrMagnitude(oldChestAngularVelocity - chestAngularVelocity));
            float deltaOmegaSpine = (Vector3.SqrMagnitude(oldSpineAngularVelocity - spineAngularVelocity));
            float deltaOmegaArm = (Vector3.SqrMagnitude(oldArmAngularVelocity - armAngularVelocity));
            float deltaOmegaLowerArm = (Vector3.SqrMagnitude(oldLowerArmAngularVelocity - lowerArmAngularVelocity));

            // Storing the current values makes each call depend on the last one, so it is meant to
            // run once per physics step.
            oldChestAngularVelocity = chestAngularVelocity;
            oldSpineAngularVelocity = spineAngularVelocity;
            oldArmAngularVelocity = armAngularVelocity;
            oldLowerArmAngularVelocity = lowerArmAngularVelocity;
            
            // A chest change of (2, 0, 0) with no other change sums to 4 and gives -0.004.
            return -1f * (1e-3f) * (deltaOmegaChest + deltaOmegaSpine + deltaOmegaArm + deltaOmegaLowerArm);
        }
        /** Intrinsic Reward (end) */
        
        /// -- Physical State Control ----------------
        /// <summary>
        /// 비물리적 상태 제어 함수
        /// </summary>
        public void SetTorsoMass()
        {
            // Both torso segments are fixed at mass 8 every time the reset parameters are applied.
            m_JdController.bodyPartsDict[chest].rb.mass = 8;
            m_JdController.bodyPartsDict[spine].rb.mass = 8;
        }
        
        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }
}
