/*
 * Drives one racket-holding humanoid in a two-player rally. The policy sees body-part motion in
 * orientation-cube axes, plus shuttle, racket head, hips and opponent positions in originTransform
 * space. A 16-value continuous action becomes a sideways hip slide and joint targets and strengths
 * through JointDriveController. Initialize must run before anything else, because every
 * bodyPartsDict lookup relies on the parts it registers. Each action earns a small shaping reward
 * for sliding toward the shuttle, while RallyManager adds the end-of-rally reward, ends the
 * episode and re-serves; an optional per-physics-step penalty punishes jerky torso and arm
 * rotation.
 */
using System;
using Badminton.Utility;
using TMPro;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;
using UnityEngine;
using Random = UnityEngine.Random;
using BodyPart = Unity.MLAgentsExamples.BodyPart;
using Quaternion = UnityEngine.Quaternion;
using Unity.MLAgents.Policies;

namespace High_Level_Training.Rally_Translate_Low_Level
{
    public class BadmintonAgent : Agent
    {
        /// <summary>
        /// Used only when evaluated is set: pressing Space shows its recorded drop points.
        /// </summary>
        [SerializeField] private DistributionPlot distributionPlot;
        /// <summary>
        /// Supplies the opponent's transform, looked up by this agent's team id.
        /// </summary>
        [SerializeField] private RallyManager _rallyManager;
        /// <summary>
        /// Its TeamId decides which agent RallyManager returns as the opponent.
        /// </summary>
        [SerializeField] private BehaviorParameters _behaviorParameter;
        
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;
        [SerializeField] private Racket racket;
        [SerializeField] private Transform targetTransform;
        
        /// <summary>
        /// Sideways slide speed in units per second, scaled by the first action value.
        /// </summary>
        [SerializeField] private float maxSpeed;
        /// <summary>
        /// Half-width of the band the hips may occupy on their local x axis; the position is
        /// clamped to [-playerRange_x, playerRange_x] after every move.
        /// </summary>
        [SerializeField] private float playerRange_x;

        [SerializeField] private float targetRange_x;
        [SerializeField] private float targetRange_z_rear;
        [SerializeField] private float targetRange_z_front;
        /// <summary>
        /// The target's local x and z with the height dropped to 0, captured once in Start.
        /// </summary>
        private Vector3 targetPosition;
        
        [SerializeField] private Rigidbody hipRigid;

        private const float maxTorque = 50f;
        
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

        /// <summary>
        /// Body-part velocities and offsets are expressed in this cube's axes rather than in world
        /// axes.
        /// </summary>
        OrientationCubeController m_OrientationCube;

        public Transform OriginTransform => originTransform;
        /// <summary>
        /// Reference frame for the shuttle, racket, hips and opponent observations; RallyManager
        /// also aims serves for this agent in its axes.
        /// </summary>
        [SerializeField] private Transform originTransform;

        // Local reference to jdController
        JointDriveController m_JdController;
        /// <summary>
        /// Set to true in Start when the behavior runs as inference only.
        /// </summary>
        [SerializeField] private bool stopLoop;
        private void Start()
        {
            stopLoop = GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.InferenceOnly;
            targetPosition = new Vector3(targetTransform.localPosition.x, 0f, targetTransform.localPosition.z);
            // Caps the hip rigidbody's linear speed at 5 units per second.
            hipRigid.maxLinearVelocity = 5f;
        }

        /// <summary>
        /// When true, FixedUpdate adds the joint-jerk penalty on every physics step.
        /// </summary>
        [SerializeField] private bool penalizeMovement = false;

        /// <summary>
        /// Enables the Space-key drop-point plot in Update.
        /// </summary>
        [SerializeField] private bool evaluated = false;
        
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space) && evaluated)
            {
                Debug.Log("space key pressed");
                distributionPlot.ShowDropPoints();
            }
        }

        /// <summary>
        /// Registers eleven body parts with the joint drive controller; any later bodyPartsDict
        /// lookup for a part not registered here fails. Ends by applying the torso masses.
        /// </summary>
        public override void Initialize()
        {
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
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
            m_JdController.SetupBodyPart(grip);
            SetResetParameters();
        }

        /// <summary>
        /// Zeroes the stored angular velocities, so the first jerk penalty of an episode compares
        /// against rest. Then resets the torso masses and clears the racket's recorded hit
        /// velocity. The shuttle is not placed here; RallyManager re-serves it right after ending
        /// the episode.
        /// </summary>
        public override void OnEpisodeBegin()
        {
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;
            SetResetParameters();
            racket.Initialize();
        }

        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }
        
        /// <summary>
        /// Places the shuttle at a uniform random point in the spawnArea footprint (half its local
        /// scale each way around its local position) and launches it at speed 15. The direction (x
        /// in [-0.5, 0.5], y in [1, 3], z -3) is normalized first, so the speed does not depend on
        /// the sample: (0,3,-3) climbs at 45°, (0,1,-3) at about 18°.
        /// </summary>
        private void InitializeShuttleWithRandomPosition()
        {
            float x = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float z = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
        
            Vector3 offset = new Vector3(x, 0, z);

            shuttle.transform.localPosition = spawnArea.localPosition + offset;
            shuttle.Initialize();

            float shootDirection_x = Random.Range(-0.5f, 0.5f);
            float shootDirection_y = Random.Range(1f, 3f);

            Vector3 normalizedDirection = new Vector3(shootDirection_x, shootDirection_y, -3f).normalized;
            
            // Converts the direction from the shuttle parent's space into world space before the
            // launch.
            Vector3 worldDirection = shuttle.transform.parent.TransformDirection(normalizedDirection);
            shuttle.ShootOnStart(worldDirection * 15f);
        }
        
        /// <summary>
        /// Adds 9 floats for every part: velocity, angular velocity and offset from the hips, all
        /// in cube axes. Parts other than hips and handL also add a 4-float local rotation and 1
        /// strength value scaled by the controller's force limit, for 14 in total.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Velocity relative to the body
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));

            //Angular Velocity relative to the body
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

            //Position of the body relative to the hip, in agent cube space
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection((bp.rb.position - hips.position)));

            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                //Rotation relative to the body
                sensor.AddObservation(bp.rb.transform.localRotation);
                //Strength of the joint normalized to the max force
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }
        
        /// <summary>
        /// Emits 6 parts × 14 = 84 body floats plus five 3-vectors in originTransform space, 99
        /// values in all. The order and count must stay aligned with the observation size the
        /// behavior is configured for.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            var dictionary = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(dictionary[chest], sensor);
            CollectObservationBodyPart(dictionary[spine], sensor);

            CollectObservationBodyPart(dictionary[armR], sensor);
            CollectObservationBodyPart(dictionary[forearmR], sensor);
            CollectObservationBodyPart(dictionary[handR], sensor);
            CollectObservationBodyPart(dictionary[grip], sensor);

            //Position of the shuttle relative to origin.
            sensor.AddObservation(originTransform.InverseTransformPoint(shuttle.transform.position));
            //Velocity of the shuttle relative to origin.
            sensor.AddObservation(originTransform.InverseTransformDirection(shuttle.Rigid.velocity));
            
            // Logs the shuttle's origin-space velocity with this agent's team id on every
            // observation.
            Debug.Log($"agent {_behaviorParameter.TeamId} : {originTransform.InverseTransformDirection(shuttle.Rigid.velocity)}");
                
            sensor.AddObservation(originTransform.InverseTransformPoint(racket.RacketHeadTransform.position));
            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));
            // Opponent position chosen by team id: team 0 sees agentTransform2, and any other id
            // sees agentTransform1.
            sensor.AddObservation(originTransform.InverseTransformPoint(_rallyManager.GetOpponentAgent(_behaviorParameter.TeamId).position));
        }

        /// <summary>
        /// Reads the actions with a pre-incremented index, so the call order fixes the layout. Slot
        /// 0 is the slide, 1 chest, 2 spine, 3–5 upper arm, 6 forearm, 7–8 hand, 9 grip, then
        /// strengths 10–15 in the same part order.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;
            
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;
            
            // Translate works in the hips' own axes by default; the hips move along local x by
            // action × maxSpeed × deltaTime.
            hips.Translate(continuousActions[++i] * maxSpeed * Time.deltaTime, 0f, 0f);
            
            // Both positions are only rotated into origin axes, not translated; because just their
            // difference is compared, the origin's position cancels out.
            var shuttleRelativeLocalPosition_x = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            var racketRelativeLocalPosition_x = originTransform.InverseTransformDirection(racket.transform.position).x;

            // Gives +0.001 when the slide is nonzero, points the same way as the shuttle relative
            // to the racket, and the shuttle is not yet hit; otherwise, including a zero action,
            // it gives -0.0005. Example: action 0.4, shuttle x 1.2, racket x 0.3 → both positive →
            // +0.001.
            if (continuousActions[i] != 0f && Mathf.Sign(continuousActions[i]) == Mathf.Sign(shuttleRelativeLocalPosition_x - racketRelativeLocalPosition_x) && !shuttle.Hit)
            {
                AddReward(0.001f);
            }
            else
            {
                AddReward(-0.0005f);
            }
            
            // Clamping after the move keeps the hips inside the band; y is pinned to 0.9 and z to
            // 0, so the body only slides sideways.
            var clampedPosition = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            
            hips.transform.localPosition = new Vector3(clampedPosition, 0.9f, 0f);

            // Joint targets and strengths are handed to the controller as the raw action values.
            bpDict[chest].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bpDict[spine].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            
            bpDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bpDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0f);
            
            bpDict[grip].SetJointTargetRotation(continuousActions[++i], 0f, 0f);

            bpDict[chest].SetJointStrength(continuousActions[++i]);
            bpDict[spine].SetJointStrength(continuousActions[++i]);
            bpDict[armR].SetJointStrength(continuousActions[++i]);
            bpDict[forearmR].SetJointStrength(continuousActions[++i]);
            bpDict[handR].SetJointStrength(continuousActions[++i]);
            bpDict[grip].SetJointStrength(continuousActions[++i]);
        }

        /// <summary>
        /// Keyboard control: Horizontal drives the slide (slot 0) and Vertical the third upper-arm
        /// target (slot 5).
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            continuousActionsOut[0] = Input.GetAxis("Horizontal");
            continuousActionsOut[5] = Input.GetAxis("Vertical");
        }
        
        public void GetRewardOnHit()
        {
        }

        private void FixedUpdate()
        {
            // Runs per physics step, independent of how often decisions are requested.
            if (penalizeMovement)
            {
                AddReward(GetPenaltyFromJointMovement());
            }
        
            var currentHeight = shuttle.transform.localPosition.y;
        }
        
        private Vector3 m_WorldDirToWalk = Vector3.right;
        
        /// <summary>
        /// Linear mode gives 1 at contact, falling to 0 at 0.5 units (0.2 away → 0.6), and 0 beyond
        /// that. Exponential gives exp(-0.1·d²), so d = 2 gives about 0.67. Any other mode behaves
        /// like Linear.
        /// </summary>
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            var distanceToTarget = Vector3.Distance(targetPosition, endEffectorPosition);
            
            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (distanceToTarget > 0.5f)
                    {
                        return 0.0f;
                    }
                
                    return (0.5f - distanceToTarget) * 2f;
                case DistanceCalcMode.Exponential:
                    return Mathf.Exp(-0.1f * distanceToTarget * distanceToTarget);
                default:
                    if (distanceToTarget > 0.5f)
                    {
                        return 0.0f;
                    }
                
                    return (0.5f - distanceToTarget) * 2f;
            }
        }
        
        /// <summary>
        /// Returns speed as a fraction of the passed maxSpeed, which hides the field of the same
        /// name, clamped to [0, 1]: 3 of 6 → 0.5, 9 of 6 → 1.
        /// </summary>
        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            var speed = velocity.magnitude;
            return Mathf.Clamp(speed / maxSpeed, 0f, 1f);
        }
        
        /// <summary>
        /// Gives 0.5 for upward velocity and 0.5 for positive-z velocity, in the axes of the vector
        /// passed in: (0, 2, -1) → 0.5, (1, 2, 3) → 1.
        /// </summary>
        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float reward = 0f;
            
            if (velocity.y > 0)
            {
                reward += 0.5f;
            }
            
            if (velocity.z > 0)
            {
                reward += 0.5f;
            }
            
            return reward;
        }

        /// <summary>
        /// Zero at or above the threshold; below it the penalty grows linearly to -0.5 at height 0,
        /// e.g. height 1 with threshold 2 → -0.25.
        /// </summary>
        private float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
            {
                return 0f;
            }
            
            return -0.5f * (1f - (height / threshold));
        }

        /// <summary>
        /// Previous angular velocities of the four penalized parts, carried between physics steps
        /// and zeroed at episode start.
        /// </summary>
        private Vector3 oldChestAngularVelocity;
        private Vector3 oldSpineAngularVelocity;
        private Vector3 oldArmAngularVelocity;
        private Vector3 oldLowerArmAngularVelocity;
        /// <summary>
        /// Sums the squared change in angular velocity since the last call for chest, spine, upper
        /// arm and forearm, scales the sum by -0.001, then stores the current values. Example: the
        /// upper arm goes from (0,0,0) to (1,2,0) while the others hold steady → 5 → -0.005.
        /// </summary>
        private float GetPenaltyFromJointMovement()
        {
            var dictionary = m_JdController.bodyPartsDict;

            var chestAngularVelocity = dictionary[chest].rb.angularVelocity;
            var spineAngularVelocity = dictionary[spine].rb.angularVelocity;
            var armAngularVelocity = dictionary[armR].rb.angularVelocity;
            var lowerArmAngularVelocity = dictionary[forearmR].rb.angularVelocity;

            var changeChestrotationalVelocity = Vector3.SqrMagnitude(oldChestAngularVelocity - chestAngularVelocity);
            var changeSpinerotationalVelocity = Vector3.SqrMagnitude(oldSpineAngularVelocity - spineAngularVelocity);
            var changeArmrotationalVelocity = Vector3.SqrMagnitude(oldArmAngularVelocity - armAngularVelocity);
            var changelowerArmrotationalVelocity = Vector3.SqrMagnitude(oldLowerArmAngularVelocity - lowerArmAngularVelocity);

            oldChestAngularVelocity = chestAngularVelocity;
            oldSpineAngularVelocity = spineAngularVelocity;
            oldArmAngularVelocity = armAngularVelocity;
            oldLowerArmAngularVelocity = lowerArmAngularVelocity;
            
            return -0.001f * (changeChestrotationalVelocity + changeSpinerotationalVelocity + changeArmrotationalVelocity + changelowerArmrotationalVelocity);
        }
        
        /// <summary>
        /// Forces the chest and spine rigidbody masses to 8 on every reset.
        /// </summary>
        public void SetTorsoMass()
        {
            m_JdController.bodyPartsDict[chest].rb.mass = 8;
            m_JdController.bodyPartsDict[spine].rb.mass = 8;
        }

        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }
}
