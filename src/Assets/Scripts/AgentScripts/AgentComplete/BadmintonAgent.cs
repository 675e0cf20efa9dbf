/*
 * Drives one humanoid badminton player for ML-Agents training inside a two-player rally. Each
 * decision, OnActionReceived first reads a sideways hip translation, then joint targets and
 * strengths for the torso and right arm. It also shapes reward by whether that sideways move heads
 * toward the shuttle before it is hit. CollectObservations reports six body parts in the
 * orientation cube's frame, plus the shuttle, racket head, hips and target. This class never calls
 * EndEpisode; RallyManager does when the shuttle lands, and OnEpisodeBegin then resets the body
 * parts, clears the stored angular velocities and re-places the agent.
 */
using Unity.MLAgents.Actuators;
using Unity.MLAgents;
using UnityEngine;
using Unity.MLAgents.Policies;
using Unity.MLAgentsExamples;
using Unity.MLAgents.Sensors;

namespace Low_Level_Training.Rally_Translate
{
    public class BadmintonAgent : Agent
    {
        [SerializeField]
        private DistributionPlot distributionPlot;

        [SerializeField]
        private RallyManager _rallyManager;

        [SerializeField]
        private BehaviorParameters _behaviorParameter;


        [SerializeField]
        private Transform spawnArea;

        [SerializeField]
        private Shuttle shuttle;

        [SerializeField]
        private Racket racket;


        [SerializeField]
        private Transform targetTransform;

        /// <summary>
        /// Hip translation speed in units per second; the first action is scaled by it and by
        /// Time.deltaTime.
        /// </summary>
        [SerializeField]
        private float maxSpeed;
        /// <summary>
        /// Half-width of the band the hips may occupy along local x; positions outside
        /// [-playerRange_x, playerRange_x] are clamped on every action.
        /// </summary>
        [SerializeField]
        private float playerRange_x;
        [SerializeField]
        private float targetRange_x;
        [SerializeField]
        private float targetRange_z_rear;
        [SerializeField]
        private float targetRange_z_front;
        /// <summary>
        /// The target's local x and z with y forced to 0, captured once in Start.
        /// </summary>
        Vector3 targetPosition;
        
        [SerializeField]
        private Rigidbody hipRigid;

        const float maxTorque = 50.0f;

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

        /// <summary>
        /// Found among the children in Initialize; its transform is the frame for body-part and
        /// target observations.
        /// </summary>
        OrientationCubeController m_OrientationCube;


        /// <summary>
        /// Shared reference frame for the shuttle, racket head and hip observations and for the
        /// start position set in OnEpisodeBegin.
        /// </summary>
        [SerializeField]
        private Transform originTransform;


        JointDriveController m_JdController;

        /// <summary>
        /// Written in Start: true when the behavior runs inference only.
        /// </summary>
        [SerializeField]
        private bool stopLoop = false;

        /// <summary>
        /// When set, FixedUpdate adds the joint-movement penalty on every physics step.
        /// </summary>
        [SerializeField]
        private bool penalizeMovement = false;

        /// <summary>
        /// Gates the space-key display of drop points in Update.
        /// </summary>
        [SerializeField]
        private bool evaluated = false;

        private Vector3 m_WorldDirToWalk = Vector3.right;

        // Start is called before the first frame update
        void Start()
        {
            this.stopLoop = this.GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.InferenceOnly;

            targetPosition = new Vector3(
                targetTransform.localPosition.x,
                0f,
                targetTransform.localPosition.z
                );

            // Caps the hip rigidbody's linear speed at 5 units per second.
            hipRigid.maxLinearVelocity = 5;
        }


        // Update is called once per frame
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space))
            {
                // Pressing space has no effect unless evaluated is set.
                if(evaluated)
                {
                    Debug.Log("space key pressed");
                    distributionPlot.ShowDropPoints();
                }
            }
        }


        public override void Initialize()
        {
            // The orientation cube must be a child of this agent, because observations read its
            // transform on every step.
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            m_JdController = GetComponent<JointDriveController>();

            // Every part later looked up in bodyPartsDict must be registered here, since
            // CollectObservations, OnActionReceived and GetPenaltyFromJointMovement index it by
            // transform.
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

            // Torso masses are applied once at setup, and OnEpisodeBegin applies them again.
            SetResetParameters();
        }


        public override void OnEpisodeBegin()
        {
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                // Each registered part restores itself through its own Reset.
                bodyPart.Reset(bodyPart);
            }

            // Zeroing the stored angular velocities makes the first penalty of an episode measure
            // change from rest, not from the last step of the previous episode.
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;


            SetResetParameters();

            // Treats (0, 0.9, -3.5) as a world-space point, converts it into originTransform's
            // local space, and uses the result as this agent's local position.
            transform.localPosition = originTransform.InverseTransformPoint(new Vector3(0f, 0.9f, -3.5f));
            
            // Clears the racket's stored HitVelocity for the new episode.
            racket.Initialize();
        }


        void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            // Places the shuttle at a given local position without launching it.
            shuttle.transform.localPosition = fixedPosition;

            shuttle.Initialize();
        }

        private void InitializeShuttleWithRandomPosition()
        {
            // The spawn area's localScale serves as its size: x and z are drawn within half the
            // scale on each side of its local position, so a scale x of 4 gives an offset in [-2,
            // 2].
            float x = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float z = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            Vector3 randomPosition = new Vector3(x, 0, z);
            shuttle.transform.localPosition = spawnArea.localPosition + randomPosition;

            shuttle.Initialize();

            // The direction has a sideways part in [-0.5, 0.5], an upward part in [1, 3] and a
            // fixed -3 along z. Normalizing it before multiplying by 15 keeps the launch speed at
            // 15 whatever the random parts are; for example, (0, 1, -3) becomes about (0, 0.32,
            // -0.95).
            float randomDegree = Random.Range(-0.5f, 0.5f);
            float randomDegree_y = Random.Range(1f, 3f);
            Vector3 hitDirCurve = new Vector3(randomDegree, randomDegree_y, -3f).normalized;

            // The direction is built in the frame of the shuttle's parent and converted to world
            // space here.
            Vector3 worldHitDirCurve = shuttle.transform.parent.TransformDirection(hitDirCurve);

            shuttle.ShootOnStart(worldHitDirCurve * 15f);
        }


        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            // Velocity, angular velocity and offset from the hips are each expressed in the
            // orientation cube's frame, three values apiece.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            // Hips and the left hand add only those nine values. Every other part also adds its
            // local rotation as a quaternion (four values) and its strength as a fraction of
            // maxJointForceLimit, for 14 values in all.
            if ((bp.rb.transform != hips) && (bp.rb.transform != handL))
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }


        public override void CollectObservations(VectorSensor sensor)
        {
            // None of the six parts is the hips or left hand, so they give 84 values. The six
            // three-value vectors that follow bring the total to 102, and order and count must
            // match what the trained behavior expects.
            var bodyPartsDict = m_JdController.bodyPartsDict;

            //Collect from BodyParts (only needed body parts - compare with humanoid)
            CollectObservationBodyPart(bodyPartsDict[chest], sensor);
            CollectObservationBodyPart(bodyPartsDict[spine], sensor);
            CollectObservationBodyPart(bodyPartsDict[armR], sensor);
            CollectObservationBodyPart(bodyPartsDict[forearmR], sensor);
            CollectObservationBodyPart(bodyPartsDict[handR], sensor);
            CollectObservationBodyPart(bodyPartsDict[grip], sensor);



            //-- SHUTTLE AND RACKET --

            sensor.AddObservation(originTransform.transform.InverseTransformPoint(shuttle.transform.position));     //relative position of shuttle
            sensor.AddObservation(originTransform.transform.InverseTransformDirection(shuttle.Rigid.velocity));     //relative velocity of shuttle
            // The racket head is reported in the origin frame, like the shuttle.
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(racket.RacketHeadTransform.position));
            
            //--AGENT --
            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));

            //-- TARGET --
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));

            //--COLLISION PENALTY --
            sensor.AddObservation(new Vector3(0f, 0f, 0f));
        }


        /// <summary>
        /// Layout of the 16 continuous actions: 0 is hip translation, 1 chest, 2 spine, 3-5 right
        /// arm, 6 forearm, 7-8 hand, 9 grip, and 10-15 the strengths in the same part order. The
        /// pre-incremented index fixes this order, so moving one call shifts every later action.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bodyPartsDict = m_JdController.bodyPartsDict;

            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;
            // Moves the hips along their own x by action × maxSpeed × deltaTime; for example,
            // action 1 with maxSpeed 3 and deltaTime 0.02 moves them 0.06.
            hips.transform.Translate(continuousActions[++i] * maxSpeed * Time.deltaTime, 0, 0);

            float shuttleX = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            float racketX = originTransform.InverseTransformDirection(racket.transform.position).x;
            // Gives +0.001 when the move is nonzero, has the same sign as the shuttle's x minus
            // the racket's x, and the shuttle is not yet hit. Every other step, including a zero
            // action, costs 0.0005. Mathf.Sign returns 1 for 0, so equal x values count as
            // positive.
            if ((continuousActions[i] != 0f) &&
                (Mathf.Sign(continuousActions[i]) == Mathf.Sign(shuttleX - racketX)) &&
                (!shuttle.Hit))
            {
                AddReward(1 / 1000f);
            }
            else
            {
                AddReward(-1 / 2000f);
            }

            //clamp player posiiton
            float clampedHips_x = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            // Only x is bounded; y is pinned to 0.9 and z to 0 after every action. With
            // playerRange_x 2, an x of 2.7 becomes 2.
            hips.transform.localPosition = new Vector3(clampedHips_x, 0.9f, 0f);

            //Torso movement
            bodyPartsDict[chest].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bodyPartsDict[spine].SetJointTargetRotation(continuousActions[++i], 0f, 0f);

            //Arm movement right
            bodyPartsDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            // The forearm and grip take one axis and the hand two; the unused axes are passed as
            // 0.
            bodyPartsDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bodyPartsDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0f);
            bodyPartsDict[grip].SetJointTargetRotation(continuousActions[++i], 0f, 0f);

            //update joint strength settings
            bodyPartsDict[chest].SetJointStrength(continuousActions[++i]);
            // Strength actions follow the rotation actions, one per part, in the same part order.
            bodyPartsDict[spine].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[armR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[forearmR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[handR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[grip].SetJointStrength(continuousActions[++i]);
        }


        /// <summary>
        /// Keyboard control fills two of the 16 slots: horizontal drives hip translation at index
        /// 0, and vertical × 45 drives the hand's second axis at index 8. All other actions stay 0.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            continuousActionsOut[0] = Input.GetAxis("Horizontal");
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45;
        }

        public void GetRewardOnHit()
        {
        }


        /// <summary>
        /// Runs on every physics step rather than on each decision.
        /// </summary>
        void FixedUpdate()
        {
            if(penalizeMovement)
            {
                AddReward(GetPenaltyFromJointMovement());
            }
        }


        /// <summary>
        /// Linear mode pays nothing beyond 0.5 and rises to 1 at zero distance, so a distance of
        /// 0.2 gives (0.5 − 0.2) × 2 = 0.6. Exponential mode gives exp(−0.1·d²), which is 1 at d =
        /// 0 and about 0.67 at d = 2. Any other mode falls back to linear.
        /// </summary>
        float GetRewardFromDistance(
            Vector3 targetPosition,
            Vector3 endEffectorPosition,
            DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            float dist = Vector3.Distance(targetPosition, endEffectorPosition);
            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (dist > 0.5f)
                    {
                        return 0f;
                    }
                    return (0.5f - dist) * 2f;

                case DistanceCalcMode.Exponential:
                    return Mathf.Exp(-0.1f * dist * dist);

                default:
                    if (dist > 0.5f)
                    {
                        return 0f;
                    }
                    return (0.5f - dist) * 2f;
            }
        }

        /// <summary>
        /// Speed as a fraction of the maxSpeed parameter, which hides the field of the same name,
        /// clamped to [0, 1]; 10 against 20 gives 0.5, and 30 against 20 gives 1.
        /// </summary>
        float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }

        /// <summary>
        /// Adds 0.5 for upward motion and 0.5 for positive z, so the result is 0, 0.5 or 1.
        /// </summary>
        float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float reward = 0f;

            //Shuttle should at least fly upwards (making it more complicated for the opponent) and to the front
            if (velocity.y > 0f)
            {
                reward += 0.5f;
            }

            //z must be greater than 0 because otherwise the shuttle hit goes towards the player
            if (velocity.z > 0f)
            {
                reward += 0.5f;
            }

            return reward;
        }


        /// <summary>
        /// No penalty at or above the threshold. Below it, the penalty grows linearly to −0.5 at
        /// height 0; height 1 with threshold 2 gives −0.25.
        /// </summary>
        float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
            {
                return 0f;
            }

            return -0.5f * (1f - height / threshold);
        }

        /// <summary>
        /// Angular velocities saved by the previous penalty call and cleared in OnEpisodeBegin.
        /// </summary>
        private Vector3 oldChestAngularVelocity;
        private Vector3 oldSpineAngularVelocity;
        private Vector3 oldArmAngularVelocity;
        private Vector3 oldLowerArmAngularVelocity;

        /// <summary>
        /// Sums the squared change in angular velocity of chest, spine, right arm and forearm since
        /// the last call, scales it by −0.001, then saves the current values. A chest going from
        /// zero to (1, 2, 0) with the others unchanged gives −0.005. A second call in the same step
        /// would measure against the first call.
        /// </summary>
        private float GetPenaltyFromJointMovement()
        {
            var bodyPartsDict = m_JdController.bodyPartsDict;
            Vector3 currentChestAngularVelocity = bodyPartsDict[chest].rb.angularVelocity;
            Vector3 currentSpineAngularVelocity = bodyPartsDict[spine].rb.angularVelocity;
            Vector3 currentArmAngularVelocity = bodyPartsDict[armR].rb.angularVelocity;
            Vector3 currentLowerArmAngularVelocity = bodyPartsDict[forearmR].rb.angularVelocity;

            float chestVelocityUpdate = Vector3.SqrMagnitude(oldChestAngularVelocity - currentChestAngularVelocity);
            float spineVelocityUpdate = Vector3.SqrMagnitude(oldSpineAngularVelocity - currentSpineAngularVelocity);
            float armVelocityUpdate = Vector3.SqrMagnitude(oldArmAngularVelocity - currentArmAngularVelocity);
            float lowerArmVelocityUpdate = Vector3.SqrMagnitude(oldLowerArmAngularVelocity - currentLowerArmAngularVelocity);

            oldChestAngularVelocity = currentChestAngularVelocity;
            oldSpineAngularVelocity = currentSpineAngularVelocity;
            oldArmAngularVelocity = currentArmAngularVelocity;
            oldLowerArmAngularVelocity = currentLowerArmAngularVelocity;


            return -1f / 1000f * (chestVelocityUpdate + spineVelocityUpdate + armVelocityUpdate + lowerArmVelocityUpdate);
        }



        /// <summary>
        /// Chest and spine rigidbodies are set to mass 8 each.
        /// </summary>
        public void SetTorsoMass()
        {
            var bodyPartsDict = m_JdController.bodyPartsDict;
            bodyPartsDict[chest].rb.mass = 8;
            bodyPartsDict[spine].rb.mass = 8;
        }

        /// <summary>
        /// Called from both Initialize and OnEpisodeBegin.
        /// </summary>
        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }
}
