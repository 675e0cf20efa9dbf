/*
 * Trains an ML-Agents humanoid to return a shuttle by sliding its hips sideways and driving its
 * torso, right arm and grip joints. Initialize registers those body parts with the joint drive
 * controller. Each episode resets torso mass, shoots the shuttle from a random point in the spawn
 * area and clears the racket's recorded hit. Each decision step observes the registered parts plus
 * the shuttle, racket head and hips, then applies 16 continuous actions as a lateral move, joint
 * targets and joint strengths. FixedUpdate scores the rally once the shuttle drops below local
 * height zero.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Policies;
using System;
using Unity.MLAgentsExamples;
using Badminton.Utility;


namespace Low_Level_Training.Lateral_Move_version13
{
    public class BadmintonAgent : Agent
    {
        /// <summary>
        /// Used only when Space is pressed while evaluated is set, to show the recorded drop
        /// points.
        /// </summary>
        [SerializeField]
        private DistributionPlot distributionPlot;

        /// <summary>
        /// Its localScale x and z give the size of the rectangle, centred on its local position,
        /// where the shuttle is placed each episode.
        /// </summary>
        [SerializeField]
        private Transform spawnArea;

        [SerializeField]
        private Shuttle shuttle;

        [SerializeField]
        private Racket racket;

        [SerializeField]
        private Transform targetTransform;

        /// <summary>
        /// Lateral hip speed per second at a full move action of ±1.
        /// </summary>
        [SerializeField]
        private float maxSpeed;

        /// <summary>
        /// After each move the hips are clamped to ±this value on local x.
        /// </summary>
        [SerializeField]
        private float playerRange_x;

        /// <summary>
        /// With the two z ranges below, this bounds RandomizeTarget: x is drawn from
        /// ±targetRange_x, and z between the front and rear values.
        /// </summary>
        [SerializeField]
        private float targetRange_x;

        [SerializeField]
        private float targetRange_z_rear;

        [SerializeField]
        private float targetRange_z_front;

        /// <summary>
        /// Target point on the floor plane; y is always 0.
        /// </summary>
        Vector3 targetPosition;

        [SerializeField]
        private Rigidbody hipRigid;




        const float maxTorque = 50.0f;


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
        /// Frame in which body-part velocities and hip-relative offsets are observed.
        /// </summary>
        OrientationCubeController m_OrientationCube;

        /// <summary>
        /// Reference frame for the shuttle, racket and hips observations and for the landing-side
        /// check in FixedUpdate.
        /// </summary>
        [SerializeField]
        private Transform originTransform;

        JointDriveController m_JdController;

        /// <summary>
        /// Overwritten in Start: it is true only in heuristic-only mode, where FixedUpdate then
        /// does not end the episode.
        /// </summary>
        [SerializeField]
        private bool stopLoop;

        [SerializeField]
        private bool penalizeMovement;

        [SerializeField]
        private bool evaluated;

        [SerializeField]
        private float runTimeScale;

        /// <summary>
        /// Angular velocities from the previous GetPenaltyFromJointMovement call, zeroed at each
        /// episode start.
        /// </summary>
        Vector3 oldChestAngularVelocity;
        Vector3 oldSpineAngularVelocity;

        Vector3 oldArmAngularVelocity;
        Vector3 oldLowerArmAngularVelocity;


        // Start is called before the first frame update
        void Start()
        {
            stopLoop = GetComponent<BehaviorParameters>().BehaviorType == Unity.MLAgents.Policies.BehaviorType.HeuristicOnly;
            // Copies the target's local x and z with y flattened to 0.
            targetPosition = new Vector3(targetTransform.localPosition.x, 0f, targetTransform.localPosition.z);

            hipRigid.maxLinearVelocity = 5f;

            // Time.timeScale is global, so this changes the speed of the whole scene, not just
            // this agent.
            Time.timeScale = runTimeScale;
        }

        // Update is called once per frame
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space) && evaluated) {

                Debug.Log("space key pressed");

                distributionPlot.ShowDropPoints();
            }
        }

        public override void Initialize()
        {
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            m_JdController = GetComponent<JointDriveController>();

            // Only registered transforms can be looked up in bodyPartsDict, so any part used in
            // CollectObservations or OnActionReceived must be set up here.
            m_JdController.SetupBodyPart(hips);
            m_JdController.SetupBodyPart(chest);
            m_JdController.SetupBodyPart(spine);

            m_JdController.SetupBodyPart(armR);
            m_JdController.SetupBodyPart(forearmR);
            m_JdController.SetupBodyPart(handR);

            m_JdController.SetupBodyPart(grip);


            // Sets torso mass once before the first episode; OnEpisodeBegin repeats it.
            SetResetParameters();
        }

        public override void OnEpisodeBegin()
        {
            // Clears the history so the first joint-movement penalty of an episode is measured
            // from rest.
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;

            SetResetParameters();

            // The shuttle is re-launched before the racket's HitVelocity is cleared, so no hit
            // from the previous rally carries over.
            InitializeShuttleWithRandomPosition();
            racket.Initialize();
        }

        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition) {

            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        private void InitializeShuttleWithRandomPosition()
        {
            // Offsets are uniform within half the spawn area's scale on each axis; for example, a
            // scale x of 4 gives x in [-2, 2].
            float randomX = UnityEngine.Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float randomZ = UnityEngine.Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);

            Vector3 spawnPosOffset = new Vector3(randomX, 0f, randomZ);


            shuttle.transform.localPosition = spawnArea.localPosition + spawnPosOffset;
            shuttle.Initialize();

            //Shoot randomly
            float randomOffsetX = UnityEngine.Random.Range(-0.5f, 0.5f);
            // The direction leans upward and toward negative z. For example, (0, 1, -3) normalizes
            // to about (0, 0.32, -0.95), so a speed of 15 gives a velocity of about (0, 4.7,
            // -14.2).
            float randomOffsetY = UnityEngine.Random.Range(1f, 3f);
            float fixedOffsetZ = -3f;

            // TransformDirection turns the local direction into world space with the shuttle
            // parent's rotation, so the shot follows the court's orientation.
            Vector3 shootingDir = shuttle.transform.parent.TransformDirection(new Vector3(randomOffsetX, randomOffsetY, fixedOffsetZ).normalized);

            shuttle.ShootOnStart(shootingDir * 15f);
        }

        private void RandomizeTarget()
        {

            float targetPos_x = UnityEngine.Random.Range(-targetRange_x, targetRange_x);
            float targetPos_z = UnityEngine.Random.Range(targetRange_z_front, targetRange_z_rear);

            targetPosition = new Vector3(targetPos_x, 0f, targetPos_z);

            targetTransform.localPosition = targetPosition;
        }


        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Get velocities in the context of our orientation cube's space
            //Note: You can get these velocities in world space as well but it may not train as well.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

            //Get position relative to hips in the context of our orientation cube's space
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            // Hips and handL skip rotation and strength. None of the six parts passed from
            // CollectObservations is either of these, so each part adds 9 + 4 + 1 = 14 values.
            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                // Divides by the controller's force limit to scale the current joint strength.
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }

        /// <summary>
        /// Loop over body parts to add them to observation.
        /// chest, spine,
        /// armR, forearmR, handR,
        /// grip, 
        /// </summary>

        public override void CollectObservations(VectorSensor sensor)
        {
            // Six parts at 14 values each, plus four 3-vectors, give 84 + 12 = 96 observations.
            // The behavior's observation size must match this.
            var bpDict = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(bpDict[chest], sensor);
            CollectObservationBodyPart(bpDict[spine], sensor);

            CollectObservationBodyPart(bpDict[armR], sensor);
            CollectObservationBodyPart(bpDict[forearmR], sensor);
            CollectObservationBodyPart(bpDict[handR], sensor);

            CollectObservationBodyPart(bpDict[grip], sensor);


            //pos, vel
            sensor.AddObservation(originTransform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(originTransform.InverseTransformDirection(shuttle.Rigid.velocity));

            sensor.AddObservation(originTransform.InverseTransformPoint(racket.RacketHeadTransform.position));

            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));


        }

        /// <summary>
        /// Actions! use joint drives.
        /// </summary>

        public override void OnActionReceived(ActionBuffers actionBuffers)
        {

            var bpDict = m_JdController.bodyPartsDict;
            
            // Starting at -1 makes the first ++i read index 0. The action layout is: 0 move, 1
            // chest, 2 spine, 3-5 arm, 6 forearm, 7-8 hand, 9 grip, 10-15 strengths. That is 16
            // actions in all.
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;

            //translation
            float moveX = continuousActions[++i];
            moveX = Mathf.Clamp(moveX, -1f, 1f);
            // Translate uses the hips' own local axes by default.
            this.hips.transform.Translate(moveX * maxSpeed * Time.deltaTime, 0f, 0f);
            float shuttlePos_x = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            float racketPos_x = originTransform.InverseTransformDirection(racket.transform.position).x;

            // Shaping reward before the hit. Example: action 0.4, shuttle x 1.2 and racket x 0.5
            // give matching signs (+1), which earns +0.001. A zero action, a move away from the
            // shuttle, or any step after the hit costs 0.0005.
            if (continuousActions[i] != 0f && Mathf.Sign(continuousActions[i]) == Mathf.Sign(shuttlePos_x - racketPos_x) && !shuttle.Hit)
            {
                AddReward(0.001f);
            }
            else
            {
                AddReward(-0.0005f);
            }

            // Example: with playerRange_x 2, a local x of 2.3 becomes 2. Height is pinned at 0.9
            // and z at 0, so the hips slide only sideways.
            float newLocalPos_x = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            hips.transform.localPosition = new Vector3(newLocalPos_x, 0.9f, 0f);

            //rotation

            //Chest : x
            bpDict[chest].SetJointTargetRotation(continuousActions[++i], 0, 0);  
            //Spine : x
            bpDict[spine].SetJointTargetRotation(continuousActions[++i], 0, 0); 

            //Race Arm (right) : x, y, z
            bpDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            //Race Forearm (right) : x
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);  

            //Race Hand (right) : x, y
            bpDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0);  

            //grip
            bpDict[grip].SetJointTargetRotation(continuousActions[++i], 0, 0);  


            //joint strength
            bpDict[chest].SetJointStrength(continuousActions[++i]);

            bpDict[spine].SetJointStrength(continuousActions[++i]);

            bpDict[armR].SetJointStrength(continuousActions[++i]);

            bpDict[forearmR].SetJointStrength(continuousActions[++i]);

            bpDict[handR].SetJointStrength(continuousActions[++i]);

            bpDict[grip].SetJointStrength(continuousActions[++i]);
        }

        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            // Only indexes 0 and 8 are written here. By the action layout, index 8 is the right
            // hand's second rotation axis.
            continuousActionsOut[0] = Input.GetAxis("Horizontal");

            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45f;
        }

        private void FixedUpdate()
        {
            // A shuttle below local height zero counts as landed. It is scored on every
            // FixedUpdate while it stays below zero and the episode has not ended.
            if (shuttle.transform.localPosition.y < 0)
            {
                if (shuttle.Hit)
                {
                    // A hit landing earns 0.25, plus a quarter of the direction score from
                    // RewardCalculator, plus 0.5 more if it lands beyond z = 0.1 in the origin
                    // frame.
                    AddReward(0.25f);

                    float hitVelReward = RewardCalculator.GetRewardFromHitVelocityDirection(racket.HitVelocity);
                    AddReward(0.25f * hitVelReward);

                    if (originTransform.InverseTransformPoint(shuttle.transform.position).z > 0.1f)
                    {
                        AddReward(0.5f);
                    }

                }

                // In heuristic-only mode the episode keeps running after landing.
                if (!stopLoop)
                {
                    EndEpisode();
                }

            }
        }


        /// <summary>
        /// Return : [0, 1]
        /// </summary>
        
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {

            // Linear example: a distance of 0.2 gives (0.5 - 0.2) * 2 = 0.6, and any distance over
            // 0.5 gives 0.
            float dist = Vector3.Distance(targetPosition, endEffectorPosition);
            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (dist > 0.5f)
                    {
                        return 0;
                    }
                    else
                    {
                        // [ 0, 0.5 ] -> [ 0, 1 ]  : reward will be larger, if dist is small.
                        return (0.5f - dist) * 2;
                    }
                case DistanceCalcMode.Exponential:
                    // Example: a distance of 1 gives e^-0.1 ≈ 0.905. This decays much more slowly
                    // than the linear mode.
                    return Mathf.Exp(-0.1f * dist * dist);
                default:
                    if (dist > 0.5f)
                    {
                        return 0;
                    }
                    else
                    {
                        // [ 0, 0.5 ] -> [ 0, 1 ]  : reward will be larger, if dist is small.
                        return (0.5f - dist) * 2;
                    }
            }
        }


        // Returns reward between 0 and 1.
        
        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            // Example: a speed of 6 against a maxSpeed of 12 gives 0.5. This maxSpeed is the
            // parameter, not the field.
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }


        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float reward = 0f;

            // Each positive component, upward y or forward z, adds 0.5, so the result is 0, 0.5 or
            // 1.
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

        // Returns reward between -0.5f and 0.
        

        private float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
            {
                return 0;
            }
            else
            {
                // Example: a height of 0.5 against a threshold of 2 gives -0.5 * 0.75 = -0.375.
                // The penalty grows linearly as the height drops toward 0.
                return -0.5f * (1f - height / threshold);

            }
        }
        private float GetPenaltyFromJointMovement()
        {
            var bpDict = m_JdController.bodyPartsDict;

            var chestAngularVelocity = bpDict[chest].rb.angularVelocity;
            var spineAngularVelocity = bpDict[spine].rb.angularVelocity;

            var armAngularVelocity = bpDict[armR].rb.angularVelocity;
            var lowerArmAngularVelocity = bpDict[forearmR].rb.angularVelocity;

            // Each term is the squared change in angular velocity since the previous call, so
            // jerky joints cost more than steady rotation.
            var chestReward = Vector3.SqrMagnitude(oldChestAngularVelocity - chestAngularVelocity);
            var spineReward = Vector3.SqrMagnitude(oldSpineAngularVelocity - spineAngularVelocity);
            var armReward = Vector3.SqrMagnitude(oldArmAngularVelocity - armAngularVelocity);
            var lowerArmReward = Vector3.SqrMagnitude(oldLowerArmAngularVelocity - lowerArmAngularVelocity);

            oldChestAngularVelocity = chestAngularVelocity;
            oldSpineAngularVelocity = spineAngularVelocity;

            oldArmAngularVelocity = armAngularVelocity;
            oldLowerArmAngularVelocity = lowerArmAngularVelocity;

            // Example: a total squared change of 100 gives -0.1.
            return -0.001f * (chestReward + spineReward + armReward + lowerArmReward);
        }

        public void SetTorsoMass()
        {
            // Runs from Initialize and from every OnEpisodeBegin through SetResetParameters.
            m_JdController.bodyPartsDict[chest].rb.mass = 8f;
            m_JdController.bodyPartsDict[spine].rb.mass = 8f;
        }

        public void SetResetParameters()
        {
            SetTorsoMass();
        }

        Vector3 m_WorldDirToWalk = Vector3.right;
    }
}
