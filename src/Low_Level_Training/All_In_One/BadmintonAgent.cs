/*
 * Trains a jointed body under Unity ML-Agents to hit a shuttle with a racket toward a landing
 * target. Each episode resets the joints and torso masses, places the shuttle at a random point in
 * a spawn area, moves the agent to a fixed start and re-initialises the racket. Observations are
 * expressed in the orientation cube's local space. 14 continuous actions drive chest, spine, right
 * arm and forearm through the JointDriveController. FixedUpdate waits until the shuttle's local
 * height drops below zero, then adds four weighted terms (hit, hit direction, net clearance,
 * landing distance) and ends the episode unless the behavior is heuristic-only.
 */
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using UnityEngine;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;

namespace Low_Level_Training.All_In_One
{
    public class BadmintonAgent : Agent
    {
        /// <summary>
        /// The x and z of this transform's localScale are used as the width and depth of the
        /// shuttle spawn region, centred on its localPosition.
        /// </summary>
        [SerializeField]
        private Transform spawnArea;
        [SerializeField]
        private Shuttle shuttle;
        [SerializeField]
        private Racket racket;
        /// <summary>
        /// Landing target: Start copies its local x and z into targetPosition, and its world
        /// position is observed every step.
        /// </summary>
        [SerializeField]
        private Transform targetTransform;

        /// <summary>
        /// Target point with y forced to 0, compared against the shuttle's ground hit position when
        /// scoring.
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

        /// <summary>
        /// Found among the children in Initialize; every position and velocity observation is
        /// converted into this cube's local frame.
        /// </summary>
        private OrientationCubeController m_OrientationCube;
        private JointDriveController m_JdController;
        /// <summary>
        /// Overwritten in Start, so the inspector value has no effect; when true, FixedUpdate never
        /// calls EndEpisode.
        /// </summary>
        [SerializeField]
        private bool stopLoop;

        /// <summary>
        /// The four weights sum to 1 and each weighted term lies in [0, 1], so one scoring event
        /// adds between 0 and 1.
        /// </summary>
        const float hitWeight = 0.25f;
        const float dirWeight = 0.25f;
        const float netWeight = 0.25f;
        const float targetWeight = 0.25f;

        private Vector3 m_WorldDirToWalk = Vector3.right;

        private void Start()
        {
            // Heuristic-only runs keep the episode going so manual control isn't interrupted by
            // resets.
            stopLoop = GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.HeuristicOnly;
            targetPosition = new Vector3(targetTransform.localPosition.x, 0, targetTransform.localPosition.z);
            // Runs physics and time at a tenth of normal speed for the whole application, not just
            // this agent.
            Time.timeScale = 0.1f;
        }

        private void Update()
        {
        }

        //Initialize the agent
        public override void Initialize()
        {
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();

            // Registers the ten body parts; bodyPartsDict is keyed by these transforms, so any
            // part later indexed by observation or action code must be set up here.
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
            // Applied here as well as on each episode so the torso masses are in place before the
            // first step.
            SetResetParameters();
        }

        //Loop over body parts and reset them to initial conditions.
        public override void OnEpisodeBegin()
        {
            // Restores every registered part to its initial state before anything else is
            // repositioned.
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                bodyPart.Reset(bodyPart);
            }

            SetResetParameters();
            // The shuttle is placed before the agent is moved and the racket initialised.
            InitializeShuttleWithRandomPosition();
            transform.localPosition = new Vector3(0, 0.9f, -3.5f);
            racket.Initialize();
        }

        /// <summary>
        /// Same order as the random version: position first, then Initialize, so the shuttle starts
        /// from the new spot.
        /// </summary>
        void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        void InitializeShuttleWithRandomPosition()
        {
            // With a spawn area scale of 4 on x, xVal is uniform in [-2, 2]; z works the same way
            // and y is taken from the spawn area's own local height.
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
            // Position relative to the hips, so the value doesn't change when the whole body is
            // moved.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            // Every part gives 9 values (velocity, angular velocity, offset); other than hips and
            // hands it also adds a 4-value rotation and its strength normalised by the joint force
            // limit, 14 in all.
            if (bp.rb.transform != hips && bp.rb.transform != handL && bp.rb.transform != handR)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }

        /// <summary>
        /// Four parts at 14 values each plus four 3-vectors for shuttle position, shuttle velocity,
        /// racket head and target gives 68 observations; changing the order or count changes what a
        /// trained policy expects.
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
        /// Action layout: 0–2 chest, 3–5 spine, 6–8 right arm, 9 forearm x only, 10–13 strengths
        /// for those four parts in the same order; C# evaluates the ++i arguments left to right.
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

            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);

            // Update joint strength settings
            bpDict[chest].SetJointStrength(continuousActions[++i]);
            bpDict[spine].SetJointStrength(continuousActions[++i]);
            bpDict[armR].SetJointStrength(continuousActions[++i]);
            bpDict[forearmR].SetJointStrength(continuousActions[++i]);
        }

        /// <summary>
        /// Only index 5 (spine's third axis) and index 8 (right arm's third axis) are driven from
        /// the keyboard; the other actions are left unset.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            continuousActionsOut[5] = Input.GetAxis("Horizontal") * 30f;
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45f;
        }

        /// <summary>
        /// ## Reward
        /// - target to shuttle pos (vec3)
        /// - hit direction (vec3)
        /// - net height (float)
        ///
        /// sigmoid関数的な感じで報酬を決めてみる
        ///  線形
        ///  exp()
        /// </summary>
        private void FixedUpdate()
        {
            // A shuttle below local height zero counts as the end of a rally, whether it was hit
            // or not.
            if (shuttle.transform.localPosition.y < 0)
            {
                var _hit = 0.0f;
                var _hitDir = 0.0f;
                var _hitNetHeight = 0.0f;
                var _targetDistance = 0.0f;
                if (shuttle.Hit)
                {
                    _hit = 1;
                    _hitDir = GetRewardFromHitVelocityDirection(racket.HitVelocity);

                    if (shuttle.PassNet)
                    {
                        // Threshold 1.7 with penalized false: a pass at 0.85 gives 0.85 / 1.7 =
                        // 0.5, worth 0.125 after weighting; a negative height gives 0.
                        _hitNetHeight = GetPenaltyFromNetPassHeight(shuttle.passNetHeight, 1.7f, false);

                        // Exactly 1 is returned only when the pass height is at least 1.7, so
                        // landing accuracy is scored only for shots that clear that height.
                        if (_hitNetHeight == 1.0f)
                        {
                            // The local parameter named targetPosition receives the ground hit
                            // here; distance is symmetric so the order doesn't matter. A 2 m miss
                            // gives exp(-0.4) ≈ 0.67, about 0.17 after weighting.
                            _targetDistance = GetRewardFromDistance(shuttle.groundHitPos, targetPosition, DistanceCalcMode.Exponential);
                        }
                    }
                }
                
                AddReward(_hit * hitWeight);
                AddReward(_hitDir * dirWeight);
                AddReward(_hitNetHeight * netWeight);
                AddReward(_targetDistance * targetWeight);

                if (!stopLoop)
                {
                    EndEpisode();
                }
            }
        }

        /// <summary>
        /// Linear falls from 1 at zero distance to 0 at 0.5 m and beyond, e.g. 0.2 m gives (0.5 -
        /// 0.2) * 2 = 0.6; Exponential never reaches 0.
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
                // Any unlisted mode is scored like Linear.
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
        /// Speed as a fraction of maxSpeed, capped at 1; e.g. 15 at maxSpeed 20 gives 0.75.
        /// </summary>
        float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0, 1);
        }
        
        /// <summary>
        /// Half a point each for upward and for positive-z hit velocity, so the result is 0, 0.5 or
        /// 1.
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
        /// With penalized true the result is in [-1, 0] and rises to 0 at the threshold; with false
        /// it is in [0, 1], with heights below zero scored as the worst case.
        /// </summary>
        float GetPenaltyFromNetPassHeight(float height, float threshold, bool penalized)
        {
            if (height < 0)
            {
                return penalized ? -1 : 0;
            }

            if (height >= threshold)
            {
                return penalized ? 0 : 1;
            }

            return penalized ? -(1 - height / threshold) : (height / threshold);
        }
        
        public void SetTorsoMass()
        {
            m_JdController.bodyPartsDict[chest].rb.mass = 8.0f;
            m_JdController.bodyPartsDict[spine].rb.mass = 8.0f;
        }

        /// <summary>
        /// Called from Initialize and each OnEpisodeBegin, so the 8.0 torso masses are set again
        /// every episode.
        /// </summary>
        public void SetResetParameters()
        {
            SetTorsoMass();
        }
     }
}
