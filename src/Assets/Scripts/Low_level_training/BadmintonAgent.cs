/*
 * Trains an ML-Agents agent to swing a racket with its upper body at a falling shuttle. Initialize
 * registers ten body parts with the joint drive controller. Each episode resets those parts,
 * places the shuttle at a random point in the spawn area and clears the racket's recorded hit
 * velocity. Each decision observes the chest, spine, right arm and forearm, plus the shuttle,
 * racket head and target, all in the orientation cube's frame, and actions set target rotations
 * and strengths on those same four joints. Rewards are granted in FixedUpdate once the shuttle
 * drops below local height zero, and the episode then ends unless the agent runs heuristic-only.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Policies;
using Unity.MLAgentsExamples;

namespace Low_Level_Training.Net
{
    public class BadmintonAgent : Agent
    {
        /// <summary>
        /// Its local position is the centre of the shuttle spawn region, and its local X and Z
        /// scale are used as the region's width and depth.
        /// </summary>
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;

        /// <summary>
        /// The agent reads the racket head position for observations and the recorded HitVelocity
        /// for the hit reward.
        /// </summary>
        [SerializeField] private Racket racket;
        [SerializeField] private Transform targetTransform;
        private Vector3 targetPosition;
        [SerializeField] private Rigidbody hipRigid;

        private const float maxTorque = 50f;

        // /// Body parts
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

        OrientationCubeController m_OrientationCube;
        JointDriveController m_JdController;

        // Flag to indicate of this agent's brain is set to 'Heuristic'
        [SerializeField] private bool stopLoop;

        private Vector3 m_WorldDirToWalk = Vector3.right;

        /// <summary>
        /// When set, every physics step adds a small negative reward based on how sharply the four
        /// driven parts change velocity.
        /// </summary>
        [SerializeField] private bool penalizeMovement;

        /// <summary>
        /// Velocities from the previous physics step, kept so the movement penalty can measure
        /// change per step; they are zeroed at each episode start.
        /// </summary>
        Vector3 oldChestVelocity = Vector3.zero;
        Vector3 oldSpineVelocity = Vector3.zero;
        Vector3 oldArmVelocity = Vector3.zero;
        Vector3 oldLowerArmVelocity = Vector3.zero;

        private void Start()
        {
            stopLoop = GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.HeuristicOnly;

            // The target's local position is flattened onto the y = 0 plane.
            targetPosition = new Vector3(
                targetTransform.localPosition.x,
                0f,
                targetTransform.localPosition.z);
        }

        private void Update()
        {

        }

        public override void Initialize()
        {
            // The orientation cube is looked up among the children, and every observed vector is
            // expressed in its frame so observations do not depend on the agent's world heading.
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            // Every part must be registered before the bodyPartsDict lookups in observations,
            // actions and rewards, because the Dictionary indexer throws for a transform that was
            // never added.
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

            // Applies the torso masses once at setup, in addition to every episode start.
            SetResetParameters();

        }

        public override void OnEpisodeBegin()
        {
            // Resets every registered body part, including the hips, head and left arm, which
            // actions never drive.
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                bodyPart.Reset(bodyPart);
            }

            // Zeroed so the first movement penalty of the episode compares against rest rather
            // than the last velocities of the previous episode.
            oldArmVelocity = Vector3.zero;
            oldChestVelocity = Vector3.zero;
            oldSpineVelocity = Vector3.zero;
            oldLowerArmVelocity = Vector3.zero;

            SetResetParameters();

            // Shuttle, racket 초기화
            InitializeShuttleWithRandomPosition();

            // The agent root is placed at a fixed local spot after the parts are reset.
            transform.localPosition = new Vector3(0, 0.9f, -3.5f);
            // Clears the stored hit velocity so a swing from the previous episode cannot feed this
            // episode's hit reward.
            racket.Initialize();
        }

        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        private void InitializeShuttleWithRandomPosition()
        {
            // Each axis is uniform over plus or minus half the spawn area's scale; for a local X
            // scale of 4, the shuttle lands between -2 and 2 on X around the area's centre.
            var randomPositionX = UnityEngine.Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            var randomPositionZ = UnityEngine.Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            var shuttlePosition = new Vector3(randomPositionX, 0, randomPositionZ);
            // The zero Y offset leaves the shuttle at the spawn area's own local height.
            shuttle.transform.localPosition = spawnArea.localPosition + shuttlePosition;
            shuttle.Initialize();
        }

        /// <summary>
        /// Adds nine values for every part: velocity, angular velocity and position relative to the
        /// hips, each rotated into the cube frame. Parts other than the hips and hands add five
        /// more.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));

            //Get angular velocity of the body part in the orientation cube frame
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

            //Get position relative to hips in the orientation cube's frame
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            if (bp.rb.transform != hips && bp.rb.transform != handL && bp.rb.transform != handR)
            {
                // Local rotation goes in as a four-value quaternion, followed by the joint
                // strength normalized by the controller's force limit.
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }

        /// <summary>
        /// Four driven parts give 4 × 14 = 56 values and the shuttle, racket head and target add
        /// 12, for 68 observations; this must match the vector observation size set in Behavior
        /// Parameters.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            Dictionary<Transform, BodyPart> partsDictionary = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(partsDictionary[chest], sensor);
            CollectObservationBodyPart(partsDictionary[spine], sensor);
            CollectObservationBodyPart(partsDictionary[armR], sensor);
            CollectObservationBodyPart(partsDictionary[forearmR], sensor);

            //셔틀콕 Vector 관측
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(shuttle.transform.position));
            // Velocity is a direction, so it is rotated into the cube frame without translation,
            // unlike the positions around it.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(shuttle.Rigid.velocity));

            //라켓 Vector 관측
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(racket.RacketHeadTransform.position));

            //타겟 Vector 관측
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));
        }

        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            Dictionary<Transform, BodyPart> partsDictionary = m_JdController.bodyPartsDict;

            // The running index fixes the action layout: 0–2 chest rotation, 3–5 spine, 6–8 right
            // arm, 9 forearm, then 10–13 the four joint strengths, for 14 continuous actions.
            var continuousActions = actionBuffers.ContinuousActions;
            var i = -1;
            partsDictionary[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            partsDictionary[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            partsDictionary[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            // The forearm is driven on one axis only, and its other two target components stay at
            // zero.
            partsDictionary[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);

            partsDictionary[chest].SetJointStrength(continuousActions[++i]);
            partsDictionary[spine].SetJointStrength(continuousActions[++i]);
            partsDictionary[armR].SetJointStrength(continuousActions[++i]);
            partsDictionary[forearmR].SetJointStrength(continuousActions[++i]);
        }

        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            // Horizontal input writes action 5, the spine's third rotation value, and vertical
            // input writes action 8, the right arm's third; no other slot is set here.
            continuousActionsOut[5] = Input.GetAxis("Horizontal") * 30f;
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45f;
        }

        private void FixedUpdate()
        {
            // This runs every physics step, so the velocity history advances at the physics rate
            // rather than the decision rate.
            if (penalizeMovement)
            {
                AddReward(GetPenaltyFromJointMovement());
            }

            // The outcome is scored only once the shuttle's local height goes below zero.
            if (shuttle.transform.localPosition.y < 0)
            {
                if (shuttle.Hit)
                {
                    float rewardFromHit = 0.5f;
                    // The direction reward is 0, 0.5 or 1, so this adds 0.5 × (0.5 + 0 to 0.5),
                    // between 0.25 and 0.5; a hit moving up and toward positive Z gives 0.5 × (0.5
                    // + 0.5) = 0.5.
                    float rewardFromHitVelocity = 0.5f *
                        GetRewardFromHitVelocityDirection(racket.HitVelocity);
                    AddReward(0.5f * (rewardFromHit + rewardFromHitVelocity));

                    // 셔틀콕이 네트를 지날 때 높이에 따른 보상 추가
                    if (shuttle.PassNet)
                    {
                        // With penalized false, the height maps to height / 1.7 capped at 1; a
                        // crossing at 0.85 gives 0.5 × 0.5 = 0.25.
                        var passNetPenalty = 0.5f * GetPenaltyFromNetPassHeight(shuttle.passNetHeight, 1.7f, false);
                        Debug.Log($"net {passNetPenalty}");
                        AddReward(passNetPenalty);
                    }
                }

                // In heuristic-only mode the episode is not ended here, so this block runs again
                // on each physics step while the shuttle stays below zero.
                if (!stopLoop)
                {
                    EndEpisode();
                }
            }
        }

        #region GetReward
        /// <summary>
        /// Linear mode falls from 1 at zero distance to 0 at 0.5, so 0.2 away gives (0.5 − 0.2) × 2
        /// = 0.6. Exponential mode gives exp(−0.1·d²), about 0.67 at d = 2.
        /// </summary>
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            var dist = Vector3.Distance(targetPosition, endEffectorPosition);

            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    return dist > 0.5f ?
                        0f :
                        (0.5f - dist) * 2f;
                case DistanceCalcMode.Exponential:
                    var decay = -0.1f;
                    return Mathf.Exp(decay * dist * dist);
                default:
                    return dist > 0.5f ?
                        0f :
                        (0.5f - dist) * 2f;
            }
        }

        /// <summary>
        /// 라켓 헤드의 속도에 따른 보상 계산
        /// </summary>
        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            // Speed as a fraction of maxSpeed, capped at 1; 10 against a maximum of 20 gives 0.5.
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }

        /// <summary>
        /// 라켓 헤드의 속도 방향에 따른 보상 계산
        /// </summary>
        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            // Half a point each for a positive world Y and a positive world Z component; the speed
            // itself does not affect the result.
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

        /// <summary>
        /// 셔틀콕이 네트를 지날 때 높이에 따른 보상 또는 패널티 계산
        /// </summary>
        private float GetPenaltyFromNetPassHeight(float height, float threshold, bool penalized)
        {
            // A negative height scores 0, or −1 when penalized.
            if (height < 0f)
            {
                return penalized ? -1f : 0f;
            }

            if (height >= threshold)
            {
                return penalized ? 0f : 1f;
            }

            // Between 0 and the threshold the score is linear: height / threshold as a reward, or
            // the negated shortfall as a penalty. Height 0.85 with threshold 1.7 gives 0.5 or
            // −0.5.
            return penalized ? -(1f - height / threshold) : height / threshold;
        }

        /// <summary>
        /// 에이전트의 관절 이동에 대한 패널티 계산
        /// </summary>
        private float GetPenaltyFromJointMovement()
        {
            Dictionary<Transform, BodyPart> partsDictionary = m_JdController.bodyPartsDict;

            var newChestVelocity = partsDictionary[chest].rb.velocity;
            var newSpineVelocity = partsDictionary[spine].rb.velocity;
            var newArmVelocity = partsDictionary[armR].rb.velocity;
            var newLowerArmVelocity = partsDictionary[forearmR].rb.velocity;

            // 속도 변화량 계산
            var chestAcc = (oldChestVelocity - newChestVelocity).sqrMagnitude;
            var spineAcc = (oldSpineVelocity - newSpineVelocity).sqrMagnitude;
            var armAcc = (oldArmVelocity - newArmVelocity).sqrMagnitude;
            var lowerArmAcc = (oldLowerArmVelocity - newLowerArmVelocity).sqrMagnitude;

            // 이전 속도 갱신
            oldChestVelocity = newChestVelocity;
            oldSpineVelocity = newSpineVelocity;
            oldArmVelocity = newArmVelocity;
            oldLowerArmVelocity = newLowerArmVelocity;

            // A total squared change of 10 yields −0.01 for the step.
            return -0.001f * (chestAcc + spineAcc + armAcc + lowerArmAcc);
        }
        #endregion

        public void SetTorsoMass()
        {
            // Fixed masses for the chest and spine, reapplied through SetResetParameters on setup
            // and on every episode start.
            m_JdController.bodyPartsDict[chest].rb.mass = 8;
            m_JdController.bodyPartsDict[spine].rb.mass = 8;
        }

        public void SetResetParameters()
        {
            SetTorsoMass();
        }

    }
}
