/*
 * Trains a badminton agent whose hips are pushed sideways by a physics force on their Rigidbody
 * while the torso and right arm are driven through a JointDriveController. Each episode restores
 * the body parts and torso masses, launches the shuttle from a random point in the spawn area and
 * resets the racket. The policy sees five upper-body parts plus shuttle, racket head, hips and
 * target positions. It outputs a lateral force, then joint targets and strengths. Per-decision
 * rewards favour moving toward the shuttle; FixedUpdate adds hit rewards once the shuttle falls
 * below local height zero.
 */
using System;
using Badminton.Utility;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgentsExamples;
#region consider

#endregion

namespace Low_Level_Training.Lateral_Move.Rigid {
    public class BadmintonAgent : Agent {
        #region AgentData

        [SerializeField]
        private DistributionPlot distributionPlot;
        [SerializeField]
        private Transform spawnArea;
        [SerializeField]
        private Shuttle shuttle;
        [SerializeField]
        private Racket racket;
        [SerializeField]
        private Transform targetTransform;

        /// 속도
        [SerializeField]
        private float maxVelocity;
        /// <summary>
        /// Action 0 times maxMovePower is the force along world x on each decision. Action 0.5 with
        /// the default 5 gives a force of 2.5.
        /// </summary>
        [SerializeField]
        private float maxMovePower = 5f;
        
        /// <summary>
        /// playerRange_x is a half-width for hips local x. The z range runs from playerRange_z_rear
        /// as the lower bound to playerRange_z_front as the upper bound.
        /// </summary>
        [SerializeField]
        private float playerRange_x;
        [SerializeField]
        private float playerRange_z_front;
        [SerializeField]
        private float playerRange_z_rear;

        private Vector3 m_WorldDirToWalk = Vector3.right;
        private Vector3 targetPosition;
        [SerializeField]
        private Rigidbody hipRigid;
        #endregion

        const float maxTorque = 50;
        #region agent body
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
        [SerializeField]
        private Transform originTransform;
        #endregion

        JointDriveController m_JdController;

        #region agent data

        /// <summary>
        /// Start overwrites this: it is true only for an InferenceOnly behavior, and then
        /// FixedUpdate never ends the episode.
        /// </summary>
        [SerializeField]
        bool stopLoop;
        [SerializeField]
        bool penalizeMovement;
        /// <summary>
        /// Only enables the Space-key drop-point display in Update.
        /// </summary>
        [SerializeField]
        bool evaluated;
        [SerializeField]
        float runTimeScale;

        private void Start() {
            stopLoop = GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.InferenceOnly;
            targetPosition = new Vector3(targetTransform.localPosition.x, 0f, targetTransform.localPosition.z);
            // Bounds how fast the force-driven hips can slide: 5 units per second regardless of
            // the accumulated force.
            hipRigid.maxLinearVelocity = 5f;
            // Time.timeScale affects the whole simulation, not only this agent.
            Time.timeScale = runTimeScale;
        }

        private void Update() {
            if ((Input.GetKeyDown(KeyCode.Space) && evaluated) == true) {
                Debug.Log("space key pressed");
                distributionPlot.ShowDropPoints();
            }
        }
        #endregion

        /// <summary>
        /// Every transform later used as a bodyPartsDict key must be registered here first.
        /// </summary>
        public override void Initialize() {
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
            m_JdController.SetupBodyPart(grip );
            
            // Applies torso masses before the first episode; OnEpisodeBegin repeats this.
            SetResetParameters();
        }

        #region agent overrides
        public override void OnEpisodeBegin() {
            // Resets every registered part, including hips, head and the left arm, which no action
            // drives.
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values) {
                bodyPart.Reset(bodyPart);
            }
            
            // Clearing these prevents the first penalty of an episode from measuring the jump from
            // the previous episode's final velocities.
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;
            
            SetResetParameters();

            #region replacement
            // The shuttle is launched before the agent root and racket are put back at their start
            // pose.
            InitializeShuttleWithRandomPosition();

            /// transform의 기준점의 초기화
            transform.localPosition = new Vector3(0, 0.9f, -3.5f);
            racket.Initialize();
            #endregion
        }

        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition) {
            shuttle.transform.localPosition = fixedPosition;

            shuttle.Initialize();
        }

        private void InitializeShuttleWithRandomPosition() {
            // The half-extents come from spawnArea's localScale. A z scale of 2 gives randomZ in
            // [-1, 1], centred on spawnArea.localPosition.
            float randomX = UnityEngine.Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float randomZ = UnityEngine.Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            Vector3 randomOffset = new Vector3(randomX, 0, randomZ);

            /// shuttle 위치 초기화
            shuttle.transform.localPosition = spawnArea.localPosition + randomOffset;

            shuttle.Initialize();

            /// 랜덤한 x 방향으로의 속도 부여
            float randomDirX = UnityEngine.Random.Range(-0.5f, 0.5f);
            // Normalizing (randomDirX, 1, -3) keeps the launch speed at 15 whatever the sideways
            // tilt. randomDirX 0.5 gives roughly (0.16, 0.31, -0.94) before originTransform
            // rotates it into world space.
            Vector3 dir = originTransform.TransformDirection(new Vector3(randomDirX, 1, -3).normalized);
            shuttle.ShootOnStart(dir * 15);
        }
        
        /// <summary>
        /// Add relevant information on each body part to observations.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor) {
            // Nine floats per part in the orientation cube's frame. Every part except hips and
            // handL also adds a 4-float local rotation and strength over maxJointForceLimit, for
            // 14 in all.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));
            if (bp.rb.transform != hips && bp.rb.transform != handL) {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }

        public override void CollectObservations(VectorSensor sensor) {
            // 5 × 14 part floats plus five 3-vectors make 85 observations. This order is the input
            // layout a trained model depends on.
            var bodyPartsDict = m_JdController.bodyPartsDict;
            CollectObservationBodyPart(bodyPartsDict[chest], sensor);
            CollectObservationBodyPart(bodyPartsDict[spine], sensor);
            CollectObservationBodyPart(bodyPartsDict[armR], sensor);
            CollectObservationBodyPart(bodyPartsDict[forearmR], sensor);
            CollectObservationBodyPart(bodyPartsDict[handR], sensor);

            // The shuttle, racket head and hips are in originTransform's local space; the target
            // is in the orientation cube's.
            sensor.AddObservation(originTransform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(originTransform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(originTransform.InverseTransformPoint(racket.RacketHeadTransform.position));
            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));
            
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));
            
        }

        public override void OnActionReceived(ActionBuffers actionBuffers) {
            
            var bodyPartsDict = m_JdController.bodyPartsDict;
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;
            // Unlike a direct translate, this force acts through mass and collisions, along world
            // x rather than the hips' local axis. i is now 0 and is reused by the direction check.
            hipRigid.AddForce(continuousActions[++i] * maxMovePower, 0, 0);

            #region reward by direction
            // InverseTransformDirection on world positions strips only originTransform's rotation.
            // Both values use it, so their difference is the world x gap in that rotated frame.
            float shuttleLocalPos_x = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            float racketLocalPos_x = originTransform.InverseTransformDirection(racket.transform.position).x;
            
            // Adds 0.001 when the force direction matches the sign of the shuttle-minus-racket
            // gap, the action is non-zero and the shuttle is unhit. Otherwise it costs 0.0005.
            // Example: a gap of -0.4 with action -0.8 earns reward; after the hit, every step
            // costs 0.0005.
            if ((
                continuousActions[i] != 0 &&
                Mathf.Sign(continuousActions[i]) == Mathf.Sign((shuttleLocalPos_x - racketLocalPos_x)) &&
                /// shuttle에 맞기 전까지
                !shuttle.Hit
            )) {
                AddReward(0.001f);
                Debug.Log("correct direction");
            } else {
                AddReward(-0.0005f);
            }
            #endregion

            // Writing the transform directly keeps the hips in the player box and fixes their
            // height at 0.9 after the force is applied.
            float clampedXPos = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            float clampedZPos = Mathf.Clamp(hips.transform.localPosition.z, playerRange_z_rear, playerRange_z_front);
            hips.transform.localPosition = new Vector3(clampedXPos,0.9f, clampedZPos);
            
            // Indices follow C#'s left-to-right argument order: chest 1–3, spine 4–6, armR 7–9,
            // forearmR 10, handR 11–12, then strengths 13–17. That makes 18 continuous actions.
            bodyPartsDict[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bodyPartsDict[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            bodyPartsDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bodyPartsDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);
            bodyPartsDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0);

            bodyPartsDict[chest].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[spine].SetJointStrength(continuousActions[++i]);
            
            bodyPartsDict[armR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[forearmR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[handR].SetJointStrength(continuousActions[++i]);
            
        }

        public override void Heuristic(in ActionBuffers actionsOut) {
            var continuousActionsOut = actionsOut.ContinuousActions;

            // Only slot 0 is filled, so manual play tests just the lateral force.
            float value = Input.GetAxis("Horizontal");
            Debug.Log($"value : {value}");
            continuousActionsOut[0] = value;
        }


        /// <summary>
        /// Runs every physics step, so the penalty and terminal check fire per step rather than per
        /// decision.
        /// </summary>
        private void FixedUpdate() {
            if (penalizeMovement) {
                AddReward(
                    GetPenaltyFromJointMovement()
                );
            }

            // When the shuttle's local y goes below 0, a hit earns 0.25, plus 0.25 × the
            // hit-direction portion, plus 0.5 for reaching the opponent court. Portion 1 with the
            // court reached gives 1.0; no hit earns nothing here.
            if (shuttle.transform.localPosition.y < 0f) {
                if (shuttle.Hit) {
                    AddReward(0.25f);
                    var rewardPortion = RewardCalculator.GetRewardFromHitVelocityDirection(racket.HitVelocity);
                    AddReward(0.25f * rewardPortion);
                    if (shuttle.ReachOpponentCourt) {
                        AddReward(0.5f);
                    }
                }

                // When stopLoop is true, the episode keeps running and this block repeats on each
                // later physics step while the shuttle stays below zero.
                if (!stopLoop) {
                    Debug.Log("ending episode");
                    EndEpisode();
                }
            }
        }

        #region agent penalization
        /// <summary>
        /// Each time step, returns the penalization that the agent should apply to itself to discourage jittery movements.
        /// Must be called last, since all the oldAngularVelocities need to be up to date.
        /// </summary>
        float GetPenaltyFromJointMovement() {
            // Penalizes the squared change in chest, spine, armR and forearmR angular velocity,
            // scaled by -0.001. A forearm change of (1, 1, 0) alone gives -0.002. The stored
            // values update only when penalizeMovement is on.
            var bodyPartsDict = m_JdController.bodyPartsDict;
            var chestAngularVelocity = bodyPartsDict[chest].rb.angularVelocity;
            var spineAngularVelocity = bodyPartsDict[spine].rb.angularVelocity;
            var armAngularVelocity = bodyPartsDict[armR].rb.angularVelocity;
            var lowerArmAngularVelocity = bodyPartsDict[forearmR].rb.angularVelocity;

            float chestAVChangeNorm = Vector3.SqrMagnitude(oldChestAngularVelocity - chestAngularVelocity);
            float spineAVChangeNorm = Vector3.SqrMagnitude(oldSpineAngularVelocity - spineAngularVelocity);
            float armAVChangeNorm = Vector3.SqrMagnitude(oldArmAngularVelocity - armAngularVelocity);
            float lowerArmAVChangeNorm = Vector3.SqrMagnitude(oldLowerArmAngularVelocity - lowerArmAngularVelocity);

            oldChestAngularVelocity = chestAngularVelocity;
            oldSpineAngularVelocity = spineAngularVelocity;
            oldArmAngularVelocity = armAngularVelocity;
            oldLowerArmAngularVelocity = lowerArmAngularVelocity;

            return -0.001f*(chestAVChangeNorm + spineAVChangeNorm + armAVChangeNorm + lowerArmAVChangeNorm);
        }
        #endregion

        /// <summary>
        /// Last angular velocities seen by GetPenaltyFromJointMovement; OnEpisodeBegin zeroes them.
        /// </summary>
        Vector3 oldChestAngularVelocity;
        Vector3 oldSpineAngularVelocity;

        
        Vector3 oldArmAngularVelocity;
        Vector3 oldLowerArmAngularVelocity;
        
        #region resetParameters

        /// <summary>
        /// Sets both torso Rigidbodies to mass 8, replacing their previous mass.
        /// </summary>
        public void SetTorsoMass() {
            m_JdController.bodyPartsDict[chest].rb.mass = 8f;
            m_JdController.bodyPartsDict[spine].rb.mass = 8f;
        }

        public void SetResetParameters() {
            SetTorsoMass();
        }

        #endregion
        #endregion
    }
}
