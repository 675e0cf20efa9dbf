/*
 * Trains a humanoid to move its hips across the floor and drive its torso and right arm so that
 * the racket meets a shuttle launched at each episode start, rewarding how close the racket's
 * velocity at contact comes to a per-episode target. Initialize registers body parts with the
 * JointDriveController. OnEpisodeBegin samples targetVelocity from spherical angles, clears the
 * joint-velocity history, resets torso masses, launches the shuttle and clears the racket's
 * recorded hit velocity. Each step, CollectObservations emits a fixed-order vector and
 * OnActionReceived takes 15 continuous actions through a running index. FixedUpdate ends the
 * episode when the shuttle drops below local height 0 or is hit, and rewardEarned grants the hit
 * reward once per episode.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;
using Unity.MLAgents.Policies;
using TMPro;

namespace Low_Level_Training.Lateral_Move_version15
{
    public class BadmintonAgent : Agent
    {
        [SerializeField] private DistributionPlot distributionPlot;
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;
        [SerializeField] private Racket racket;
        [SerializeField] private Transform targetTransform;
        /// <summary>
        /// Hip speed in units per second at a full command on either axis; each step moves the hips
        /// by command × maxSpeed × Time.deltaTime.
        /// </summary>
        [SerializeField] float maxSpeed;
        /// <summary>
        /// Half-extents of the rectangle that the hips' local x and z are clamped to.
        /// </summary>
        [SerializeField] float playerRange_x;
        [SerializeField] float playerRange_z;
        /// <summary>
        /// Copied from targetTransform in Start, with y set to 0.
        /// </summary>
        Vector3 targetPosition;

        [SerializeField] Rigidbody hipRigid;

        const float maxTorque = 50f;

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
        public Transform grip;
        
        OrientationCubeController m_OrientationCube;
        [SerializeField] private Transform originTransform;
        JointDriveController m_JdController;
        
        /// <summary>
        /// When true, a hit leaves the episode running, and rewardEarned then keeps the distance
        /// reward from being paid on every physics step.
        /// </summary>
        [SerializeField] private bool stopLoop;
        [SerializeField] private bool penalizeMovement;
        /// <summary>
        /// Enables the Space-key drop-point plot in Update.
        /// </summary>
        [SerializeField] private bool evaluated;
        [SerializeField] private float runTimeScale;
        /// <summary>
        /// Degrees from vertical: height is r·cos(theta), so 0 is straight up and 90 is level.
        /// </summary>
        [SerializeField] private float theta_max;
        [SerializeField] private float theta_min;
        /// <summary>
        /// Degrees to either side of straight depth; the horizontal part splits into depth by
        /// cos(phi) and lateral by sin(phi).
        /// </summary>
        [SerializeField] private float phi_range;
        /// <summary>
        /// Bounds the target speed, since the sampled vector's length equals r for any angles.
        /// </summary>
        [SerializeField] private float r_max;
        [SerializeField] private float r_min;

        [SerializeField] private TextMeshProUGUI targetVelocityText;
        [SerializeField] private TextMeshProUGUI hitVelocityText;
        [SerializeField] private TextMeshProUGUI rewardText;

        /// <summary>
        /// Redrawn each episode, observed every step and compared with racket.HitVelocity at
        /// contact.
        /// </summary>
        private Vector3 targetVelocity;
        private bool rewardEarned;

        /// <summary>
        /// Baseline for GetPenaltyFromJointMovement, zeroed each episode.
        /// </summary>
        private Vector3 oldChestAngularVelocity;
        private Vector3 oldSpineAngularVelocity;
        private Vector3 oldArmAngularVelocity;
        private Vector3 oldLowerArmAngularVelocity;
        
        void Start()
        {
            targetPosition = new Vector3(targetTransform.localPosition.x, 0f, targetTransform.localPosition.z);
            // Limits the hip rigidbody's physics velocity to 5 units per second.
            hipRigid.maxLinearVelocity = 5f;
            // Applies to the whole scene, because Time.timeScale is global.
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

        public override void Initialize()
        {
            // Observations of body parts are expressed in this child cube's frame.
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            m_JdController = GetComponent<JointDriveController>();
            
            // Setup body parts
            m_JdController.SetupBodyPart(hips);
            // Head and left-arm transforms are left out, and no code here looks them up in
            // bodyPartsDict.
            m_JdController.SetupBodyPart(chest);
            m_JdController.SetupBodyPart(spine);
            m_JdController.SetupBodyPart(armR);
            m_JdController.SetupBodyPart(forearmR);
            m_JdController.SetupBodyPart(handR);
            m_JdController.SetupBodyPart(grip);
            
            // Runs after registration because SetTorsoMass indexes bodyPartsDict by chest and
            // spine.
            SetResetParameters();
        }

        public override void OnEpisodeBegin()
        {
            // Re-arms the one-time hit reward.
            rewardEarned = false;
            
            float theta = UnityEngine.Random.Range(theta_min, theta_max);
            float phi = UnityEngine.Random.Range(-phi_range, phi_range);
            float r = UnityEngine.Random.Range(r_min, r_max);
            
            // For example theta 30, phi 90 and r 8 give height about 6.93, depth 0 and lateral 4,
            // stored as (lateral, height, depth).
            float Height = r * Mathf.Cos(theta * Mathf.Deg2Rad);
            float Depth = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Cos(phi * Mathf.Deg2Rad);
            float Lateral = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Sin(phi * Mathf.Deg2Rad);
            targetVelocity = new Vector3(Lateral, Height, Depth);
            
            // Without this reset the first joint-movement penalty would measure against the last
            // episode's final velocities.
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;
            SetResetParameters();
            
            InitializeShuttleWithRandomPosition();
            
            // Zeroes HitVelocity so no value from the previous episode is left in place.
            racket.Initialize();
        }
        
        /// <summary>
        /// Sets the shuttle's local position and initializes it without launching it.
        /// </summary>
        void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        void InitializeShuttleWithRandomPosition()
        {
            // The spawn rectangle is spawnArea's localScale in x and z, centred on its
            // localPosition; a scale z of 2 gives offsets in [-1, 1], with no height offset.
            float randX = UnityEngine.Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float randZ = UnityEngine.Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            Vector3 randPos = new Vector3(randX, 0f, randZ);
            shuttle.transform.localPosition = spawnArea.localPosition + randPos;
            shuttle.Initialize();
            
            // The rise is drawn from 2 to 3 and the local z is fixed at -3; normalizing fixes the
            // speed at 15 whatever is drawn, and (0, 3, -3) becomes about (0, 10.6, -10.6).
            float randVx = UnityEngine.Random.Range(-0.5f, 0.5f);
            float randVy = UnityEngine.Random.Range(2f, 3f);
            Vector3 shootDir = originTransform.TransformDirection(new Vector3(randVx, randVy, -3f).normalized);
            shuttle.ShootOnStart(shootDir * 15f);
        }
        
        /// <summary>
        /// Adds 9 floats per part (velocity, angular velocity, offset from hips, all in the
        /// orientation cube's frame) and, when the rigidbody's transform is neither hips nor handL,
        /// a local-rotation quaternion and a strength ratio for 5 more.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //velocity
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            //angular velocity
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            //relative position
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));                                   

            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                //nothing have additional joints
                sensor.AddObservation(bp.rb.transform.localRotation);
                // Strength as a share of maxJointForceLimit.
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }

        /// <summary>
        /// 6 parts × 14 plus five 3-vectors gives 99 floats when none of the six parts is hips or
        /// handL; grip is observed even though no action drives it.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            var bpDict = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(bpDict[chest], sensor);
            CollectObservationBodyPart(bpDict[spine], sensor);
            CollectObservationBodyPart(bpDict[armR], sensor);
            CollectObservationBodyPart(bpDict[forearmR], sensor);
            CollectObservationBodyPart(bpDict[handR], sensor);
            CollectObservationBodyPart(bpDict[grip], sensor);
            
            // The shuttle, racket-head and hip positions use InverseTransformPoint, which removes
            // origin's position and rotation; the shuttle velocity and the target use
            // InverseTransformDirection, which removes only rotation.
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(originTransform.transform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(racket.RacketHeadTransform.position));
            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));

            sensor.AddObservation(originTransform.InverseTransformDirection(targetVelocity));
        }

        /// <summary>
        /// Action layout: 0 is x move and 1 is z move; 2 chest, 3 spine, 4–6 armR, 7 forearmR and
        /// 8–9 handR are target rotations; 10–14 are strengths for chest, spine, armR, forearmR and
        /// handR. Arguments are evaluated left to right, so each pre-increment takes the next slot.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;
            int i = -1;

            ActionSegment<float> action = actionBuffers.ContinuousActions;
            //left/right move command
            float xMoveCommand = action[++i];
            float zMoveCommand = action[++i];
            xMoveCommand = Mathf.Clamp(xMoveCommand, -1f, 1f);
            zMoveCommand = Mathf.Clamp(zMoveCommand, -1f, 1f);
            
            //move player
            hips.transform.Translate(xMoveCommand * maxSpeed * Time.deltaTime, 0f, zMoveCommand * maxSpeed * Time.deltaTime);
            // Clamping after Translate keeps the hips inside the rectangle, and height is pinned
            // at 0.9: with playerRange_z 1.5, a z of -1.6 becomes -1.5.
            float posX = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            float posZ = Mathf.Clamp(hips.transform.localPosition.z, -playerRange_z, playerRange_z);
            hips.transform.localPosition = new Vector3(posX, 0.9f, posZ);

            //move reward
            var shuttleX = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            // Positions are rotated into origin's frame without removing its offset; since both
            // get the same rotation, their x difference is the lateral gap along origin's axes.
            var racketX = originTransform.InverseTransformDirection(racket.transform.position).x;
            // Index 0 is named directly because i has moved past it. A non-zero x command toward
            // the shuttle before the hit earns 0.001, and anything else costs 0.0005.
            // Mathf.Sign(0) is 1, so when the x values are equal only positive commands are
            // rewarded.
            if (action[0] != 0f && Mathf.Sign(action[0]) == Mathf.Sign(shuttleX - racketX) && !shuttle.Hit)
            {
                AddReward(0.001f);
            }
            else
            {
                AddReward(-0.0005f);
            }

            // Rotation values start at slot 2, after both move commands.
            bpDict[chest].SetJointTargetRotation(action[++i], 0.0f, 0.0f);
            bpDict[spine].SetJointTargetRotation(action[++i], 0.0f, 0.0f);
            
            bpDict[armR].SetJointTargetRotation(action[++i], action[++i], action[++i]);
            bpDict[forearmR].SetJointTargetRotation(action[++i], 0.0f, 0.0f);
            bpDict[handR].SetJointTargetRotation(action[++i], action[++i], 0.0f);

            // The strengths use slots 10–14, in the same part order as the rotations above.
            bpDict[chest].SetJointStrength(action[++i]);
            bpDict[spine].SetJointStrength(action[++i]);
            
            bpDict[armR].SetJointStrength(action[++i]);
            bpDict[forearmR].SetJointStrength(action[++i]);
            bpDict[handR].SetJointStrength(action[++i]);
        }

        /// <summary>
        /// Keyboard axes fill only the two move slots.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            ActionSegment<float> continuousActions = actionsOut.ContinuousActions;
            continuousActions[0] = Input.GetAxis("Horizontal");
            continuousActions[1] = Input.GetAxis("Vertical");
        }
        
        private void FixedUpdate()
        {
            // Falling below local height 0 ends the episode, and a shuttle that was not hit gets
            // no contact reward.
            if (shuttle.transform.localPosition.y < 0f)
            {
                EndEpisode();
            }

            if (shuttle.Hit)
            {
                if (!rewardEarned)
                {
                    // Treats the two velocities as points and rewards their distance with
                    // exp(-0.1·d²): an exact match gives 1, a difference of length 2 gives about
                    // 0.67 and a difference of length 5 gives about 0.08.
                    var distReward = GetRewardFromDistance(racket.HitVelocity, targetVelocity, DistanceCalcMode.Exponential);
                    AddReward(distReward);
                    rewardEarned = true;
                }

                // With stopLoop on, the episode continues after the hit.
                if (!stopLoop)
                {
                    EndEpisode();
                }
            }
        }
        
        /// <summary>
        /// Computes 1 - sqrt(1 - c²), which is 1 - |sin| of the angle: c 0.8 gives 0.4 and c 0
        /// gives 0, and c -1 also gives 1 because only c² is used.
        /// </summary>
        float GetRewardFromCosSim(float cosSim)
        {
            return (-1f * Mathf.Sqrt(1 - cosSim * cosSim)) + 1;
        }

        /// <summary>
        /// exp(-1.5·dif): equal speeds give 1 and a gap of 1 gives about 0.22.
        /// </summary>
        float GetMagnitudeSimReward(float dif)
        {
            return Mathf.Exp(-1.5f * dif);
        }

        /// <summary>
        /// Linear mode: 1 at distance 0, falling to 0 at 0.5 and beyond (0.3 gives 0.4).
        /// Exponential mode: exp(-0.1·d²). Any other mode behaves as linear.
        /// </summary>
        float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            float distance = Vector3.Distance(targetPosition, endEffectorPosition);

            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (distance > 0.5f) return 0;
                    return (0.5f - distance) * 2f;
                case DistanceCalcMode.Exponential:
                    return Mathf.Exp((-0.1f) * distance * distance);
                default:
                    if (distance > 0.5f) return 0;
                    return (0.5f - distance) * 2f;
            }
        }

        /// <summary>
        /// The parameter hides the maxSpeed field; speed over maxSpeed is clamped to [0, 1].
        /// </summary>
        float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }

        /// <summary>
        /// 0.5 for upward y plus 0.5 for positive z.
        /// </summary>
        float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float reward = 0;
            if (velocity.y > 0f) reward += 0.5f;
            if (velocity.z > 0f) reward += 0.5f;
            
            return reward;
        }

        /// <summary>
        /// Zero at or above the threshold, otherwise linear down to -0.5 at height 0; a quarter of
        /// the threshold gives -0.375.
        /// </summary>
        float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold) return 0;

            return -0.5f * (1f - (height / threshold));
        }

        /// <summary>
        /// Squared change in angular velocity since the previous call for chest, spine, armR and
        /// forearmR, summed and scaled by -0.001; each call overwrites the stored velocities, so
        /// the result depends on how often it is called.
        /// </summary>
        float GetPenaltyFromJointMovement()
        {
            var bpDict = m_JdController.bodyPartsDict;
            
            var newChestAngularVelocity = bpDict[chest].rb.angularVelocity;
            var newSpineAngularVelocity = bpDict[spine].rb.angularVelocity;
            var newArmAngularVelocity = bpDict[armR].rb.angularVelocity;
            var newLowerArmAngularVelocity = bpDict[forearmR].rb.angularVelocity;

            var chestJointMovement = Vector3.SqrMagnitude(oldChestAngularVelocity - newChestAngularVelocity);
            var spineJointMovement = Vector3.SqrMagnitude(oldSpineAngularVelocity - newSpineAngularVelocity);
            var armJointMovement = Vector3.SqrMagnitude(oldArmAngularVelocity - newArmAngularVelocity);
            var lowerArmJointMovement = Vector3.SqrMagnitude(oldLowerArmAngularVelocity - newLowerArmAngularVelocity);

            //update
            oldChestAngularVelocity = newChestAngularVelocity;
            oldSpineAngularVelocity = newSpineAngularVelocity;
            oldArmAngularVelocity = newArmAngularVelocity;
            oldLowerArmAngularVelocity = newLowerArmAngularVelocity;
            
            return -0.001f * (chestJointMovement + spineJointMovement + armJointMovement + lowerArmJointMovement);
        }
        
        /// <summary>
        /// Overrides chest and spine masses with 8 each time it runs.
        /// </summary>
        public void SetTorsoMass()
        {
            m_JdController.bodyPartsDict[chest].rb.mass = 8f;
            m_JdController.bodyPartsDict[spine].rb.mass = 8f;
        }

        private Vector3 m_WorldDirToWalk = Vector3.right;
        
        /// <summary>
        /// Called from Initialize and every OnEpisodeBegin.
        /// </summary>
        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }
}
