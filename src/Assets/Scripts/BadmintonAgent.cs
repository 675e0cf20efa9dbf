/*
 * Trains a single humanoid badminton player to send a launched shuttle toward a target. Each
 * decision sets joint targets for chest, spine and right arm, fewer axes for forearm, hand and
 * grip, and strengths for these six parts; there is no sideways hip movement. FixedUpdate detects
 * the shuttle dropping below local height 0 and rewards a hit that reached the opponent court,
 * weighted by closeness to the target. It can also log the landing for the distribution plot, then
 * ends the episode unless running inference only. CallEndEpisode fires OnEpisodeEnded for
 * subscribers right after EndEpisode.
 */
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;
using UnityEngine;
using UnityEngine.Events;
// ReSharper disable Unity.InefficientPropertyAccess

namespace Low_Level_Training.Rally
{
    public class BadmintonAgent : Agent
    {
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
        /// Assigned in the inspector. Its transform is the frame for the observations and for the
        /// launch direction, and its position sets the start position.
        /// </summary>
        [SerializeField]
        private OrientationCubeController m_OrientationCube;
        JointDriveController m_JdController;

        /// <summary>
        /// True in inference-only mode; FixedUpdate then does not end episodes on landing.
        /// </summary>
        [SerializeField]
        private bool stopLoop = false;

        [SerializeField]
        private bool penalizeMovement = false;

        [SerializeField]
        private bool evaluated = false;

        /// <summary>
        /// Invoked by CallEndEpisode after each EndEpisode.
        /// </summary>
        public UnityEvent OnEpisodeEnded = new UnityEvent();


        [SerializeField]
        private float runTimeScale;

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

            // Writes the global time scale; with several agents, the last Start to run decides it.
            Time.timeScale = runTimeScale;
        }


        // Update is called once per frame
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space))
            {
                Debug.Log("space key pressed");
            }
        }



        public override void Initialize()
        {
            // All eleven parts are registered and reset each episode, but observations and actions
            // use only six of them.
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

        



        public override void OnEpisodeBegin()
        {
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                bodyPart.Reset(bodyPart);
            }

            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;


            SetResetParameters();

            // Uses the orientation cube's world position as this agent's local position.
            transform.localPosition = m_OrientationCube.transform.position;

            racket.Initialize();
        }

        void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;

            shuttle.Initialize();
        }

        /// <summary>
        /// The landing point is random within the spawn area, but the direction is fixed: (0, 1,
        /// −3) normalized is about (0, 0.32, −0.95), and × 15 gives about (0, 4.7, −14.2) in the
        /// cube's frame before conversion to world space.
        /// </summary>
        public void InitializeShuttleWithRandomPosition()
        {
            float x = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float z = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            Vector3 randomPosition = new Vector3(x, 0, z);
            shuttle.transform.localPosition = spawnArea.localPosition + randomPosition;

            shuttle.Initialize();

            Vector3 hitDirCurve = new Vector3(0, 1, -3).normalized;


            shuttle.ShootOnStart(m_OrientationCube.transform.TransformDirection(hitDirCurve) * 15f);
        }

        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            // Hips and the left hand add nine values. Every other part adds fourteen, including
            // its rotation quaternion and its strength relative to maxJointForceLimit.
            if ((bp.rb.transform != hips) && (bp.rb.transform != handL))
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }

        public override void CollectObservations(VectorSensor sensor)
        {

            // Six parts at 14 values give 84, and the four three-value vectors below bring the
            // total to 96, which must match the trained behavior.
            var bodyPartsDict = m_JdController.bodyPartsDict;
            //Collect from BodyParts (only needed body parts - compare with humanoid)
            CollectObservationBodyPart(bodyPartsDict[chest], sensor);
            CollectObservationBodyPart(bodyPartsDict[spine], sensor);

            CollectObservationBodyPart(bodyPartsDict[armR], sensor);
            CollectObservationBodyPart(bodyPartsDict[forearmR], sensor);
            CollectObservationBodyPart(bodyPartsDict[handR], sensor);
            CollectObservationBodyPart(bodyPartsDict[grip], sensor);

            //--SHUTTLE AND RACKET state--
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(shuttle.transform.position));     //relative position of shuttle
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(shuttle.Rigid.velocity));     //relative velocity of shuttle
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(racket.RacketHeadTransform.position)); //relative position of racket

            //-- TARGET position --
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));
        }


        /// <summary>
        /// Layout of the 19 continuous actions: 0-2 chest, 3-5 spine, 6-8 right arm, 9 forearm,
        /// 10-11 hand, 12 grip, and 13-18 the strengths in the same part order. The pre-incremented
        /// index makes the order binding.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bodyPartsDict = m_JdController.bodyPartsDict;

            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;

            bodyPartsDict[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bodyPartsDict[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            bodyPartsDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bodyPartsDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bodyPartsDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0f);
            bodyPartsDict[grip].SetJointTargetRotation(continuousActions[++i], 0f, 0f);


            //update joint strength settings
            bodyPartsDict[chest].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[spine].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[armR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[forearmR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[handR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[grip].SetJointStrength(continuousActions[++i]);
        }

        /// <summary>
        /// Horizontal × 30 drives index 5, the spine's third axis. Vertical × 45 drives index 8,
        /// the right arm's third axis. Every other action stays 0.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            continuousActionsOut[5] = Input.GetAxis("Horizontal") * 30;
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45;
        }


        
        void FixedUpdate()
        {
            if (penalizeMovement)
            {
                AddReward(GetPenaltyFromJointMovement());
            }

            // A local height below 0 is treated as the landing, checked on every physics step.
            float shuttleHeight = shuttle.transform.localPosition.y;

            if (shuttleHeight < 0f)
            {
                // An unhit shuttle earns nothing but still ends the episode below.
                if (shuttle.Hit)
                {
                    if (shuttle.ReachOpponentCourt)
                    {
                        // A landing in the opponent court earns 0.25, plus up to 0.75 from the
                        // exponential distance between groundHitPos and targetPosition. Landing 1
                        // unit away gives 0.25 + 0.75 × exp(−0.1) ≈ 0.93, and landing exactly on
                        // target gives 1.
                        AddReward(0.25f);


                        float distReward =
                            GetRewardFromDistance(shuttle.groundHitPos, targetPosition, mode: DistanceCalcMode.Exponential);

                        AddReward(distReward * 0.75f);
                    }

                    // Only hit shuttles are recorded, along with whether they reached the opponent
                    // court, and only when evaluated is set. The plot is shown once, when the
                    // count reaches exactly 1000, and no landings are recorded after that.
                    if (evaluated && distributionPlot.GetPositionsCount() < 1000)
                    {
                        distributionPlot.AddPosition(shuttle.groundHitPos, shuttle.ReachOpponentCourt);

                        if(distributionPlot.GetPositionsCount() == 1000)
                        {
                            distributionPlot.ShowDropPoints();
                        }
                    }
                }

                if (!stopLoop)
                {
                    CallEndEpisode();
                }
            }
        }


        /// <summary>
        /// Ends the episode, then notifies OnEpisodeEnded subscribers; it is public so it can also
        /// be called directly.
        /// </summary>
        public void CallEndEpisode()
        {
            EndEpisode();

            //tell agents that site has reset
            OnEpisodeEnded.Invoke();
        }


        /// <summary>
        /// Linear: 0 beyond 0.5, and a distance of 0.1 gives 0.8. Exponential: exp(−0.1·d²), so d =
        /// 1 gives about 0.905. Any unlisted mode falls back to linear.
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
        /// The magnitude divided by the maxSpeed parameter, kept within [0, 1]; 5 against 20 gives
        /// 0.25.
        /// </summary>
        float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }

        /// <summary>
        /// Returns 0, 0.5 or 1: one half for positive y and one half for positive z.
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
        /// At or above the threshold returns 0; height 0.5 with threshold 1 returns −0.25.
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
        /// Previous angular velocities for the movement penalty, zeroed at each episode start.
        /// </summary>
        private Vector3 oldChestAngularVelocity;
        private Vector3 oldSpineAngularVelocity;
        private Vector3 oldArmAngularVelocity;
        private Vector3 oldLowerArmAngularVelocity;

        /// <summary>
        /// Penalizes the squared change of four angular velocities since the previous call, times
        /// −0.001, then saves the current ones. A spine change of (0, 0, 3) alone gives −0.009.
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
        /// Fixes the chest and spine masses at 8.
        /// </summary>
        public void SetTorsoMass()
        {
            var bodyPartsDict = m_JdController.bodyPartsDict;
            bodyPartsDict[chest].rb.mass = 8;
            bodyPartsDict[spine].rb.mass = 8;
        }

        /// <summary>
        /// Applied once in Initialize and again at the start of every episode.
        /// </summary>
        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }
}
