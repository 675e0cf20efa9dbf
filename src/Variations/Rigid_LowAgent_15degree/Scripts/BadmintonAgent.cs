/*
 * Trains an agent to hit a served shuttle so that the racket's velocity at impact matches a target
 * velocity sampled at random for each episode. Each action moves the hips within a clamped floor
 * area and drives the torso and right-arm joints toward target rotations and strengths. Each
 * episode samples the target, resets the torso masses, serves a shuttle and clears the racket's
 * recorded hit velocity. FixedUpdate pays a one-time reward from how close the hit velocity is to
 * the target. It ends the episode on a hit, unless stopLoop is set, or when the shuttle falls
 * below ground level.
 */
using System;
using Unity.MLAgents;
using Unity.MLAgentsExamples;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using UnityEngine;
using TMPro;

namespace Low_Level_Training.Translate_version9

{
    public class BadmintonAgent : Agent
    {
        [SerializeField] DistributionPlot distributionPlot;
        [SerializeField] Transform spawnArea;
        [SerializeField] Shuttle shuttle;
        [SerializeField] Racket racket;
        [SerializeField] Transform targetTransform;
        /// <summary>
        /// Hips speed per second at full movement action; each step moves by action times maxSpeed
        /// times Time.deltaTime.
        /// </summary>
        [SerializeField] float maxSpeed;
        /// <summary>
        /// Half-width of the allowed hips local x position; the hips are clamped to
        /// [-playerRange_x, playerRange_x] every action.
        /// </summary>
        [SerializeField] float playerRange_x;
        [SerializeField] float playerRange_z;
        Vector3 targetPosition;
        [SerializeField] Rigidbody hipRigid;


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
        /// Reference frame for per-body-part velocity, angular velocity and hips-relative position
        /// observations.
        /// </summary>
        OrientationCubeController m_OrientationCube;
        Vector3 m_WorldDirToWalk = Vector3.right;

        /// <summary>
        /// Frame for shuttle, racket and hips observations, for the lateral shaping comparison and
        /// for the serve direction.
        /// </summary>
        [SerializeField] Transform originTransform;
        JointDriveController m_JdController;
        /// <summary>
        /// When true, a hit no longer ends the episode, so the shuttle can stay flagged as hit for
        /// many steps and rewardEarned keeps the hit reward to one payment.
        /// </summary>
        [SerializeField] bool stopLoop;
        [SerializeField] bool penalizeMovement;
        /// <summary>
        /// Only when set does Space show the drop-point plot.
        /// </summary>
        [SerializeField] bool evaluated;
        /// <summary>
        /// Applied to Time.timeScale in Start, so it speeds up or slows the whole simulation, not
        /// just this agent.
        /// </summary>
        [SerializeField] float runTimeScale;
        /// <summary>
        /// Polar angle in degrees measured from the world-up axis; theta is sampled between
        /// theta_min and theta_max.
        /// </summary>
        [SerializeField] float theta_max;
        [SerializeField] float theta_min;
        /// <summary>
        /// Azimuth in degrees around the up axis, measured from +z; phi is sampled in [-phi_range,
        /// phi_range].
        /// </summary>
        [SerializeField] float phi_range;
        [SerializeField] float r_max;
        [SerializeField] float r_min;
        [SerializeField] TextMeshProUGUI targetVelocityText;
        [SerializeField] TextMeshProUGUI hitVelocityText;
        [SerializeField] TextMeshProUGUI rewardText;

        /// <summary>
        /// Holds the three raw samples (r_x, r_z, r_y), each in [-1, 1], from which the target is
        /// built; the policy observes these rather than the target velocity itself.
        /// </summary>
        Vector3 targetVelocity_z;
        Vector3 targetVelocity;
        /// <summary>
        /// Set after the hit reward is paid and cleared at each episode start, so the reward is
        /// paid at most once per episode.
        /// </summary>
        bool rewardEarned = false;

        /// <summary>
        /// Angular velocities from the previous GetPenaltyFromJointMovement call; zeroed each
        /// episode, so the first call measures change from rest.
        /// </summary>
        Vector3 oldChestAngularVelocity;
        Vector3 oldSpineAngularVelocity;
        Vector3 oldArmAngularVelocity;
        Vector3 oldLowerArmAngularVelocity;

        void Start()
        {
            targetPosition = new Vector3(targetTransform.localPosition.x, 0, targetTransform.localPosition.z);
            // Caps the hip body's linear speed at 5.
            hipRigid.maxLinearVelocity = 5f;
            Time.timeScale = runTimeScale;
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space) && evaluated == true)
            {
                Debug.Log("space key pressed");
                distributionPlot.ShowDropPoints();
            }

        }


        /// <summary>
        /// Only these seven transforms get entries in bodyPartsDict, so the observation, action and
        /// penalty code may look up only these keys.
        /// </summary>
        public override void Initialize()
        {
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            m_JdController = GetComponent<JointDriveController>();

            //Setup each body part
            m_JdController.SetupBodyPart(hips);
            m_JdController.SetupBodyPart(chest);
            m_JdController.SetupBodyPart(spine);
            m_JdController.SetupBodyPart(armR);
            m_JdController.SetupBodyPart(forearmR);
            m_JdController.SetupBodyPart(handR);
            m_JdController.SetupBodyPart(grip);

            SetResetParameters();
        }

        public override void OnEpisodeBegin()
        {
            rewardEarned = false;

            // Determine targetVelocity
            float r_x = UnityEngine.Random.Range(-1, 1f); // r_x \in [-1, 1]
            float r_z = UnityEngine.Random.Range(-1, 1f); // r_z \in [-1, 1]
            float r_y = UnityEngine.Random.Range(-1, 1f); // L \in [-1, 1]


            // Maps r_x from [-1, 1] linearly onto [theta_min, theta_max]: with 30 and 60, r_x = 0
            // gives 45 and r_x = 1 gives 60; r is mapped onto [r_min, r_max] the same way.
            float theta = (theta_max - theta_min) * r_x / 2f + (theta_min + theta_max) / 2f;
            float phi = r_z * phi_range;
            float r = (r_max - r_min) * r_y / 2f + (r_min + r_max) / 2f;

            // Spherical to Cartesian with y as the polar axis: r = 10, theta = 90, phi = 0 gives
            // (0, 0, 10), and theta = 0 points straight up.
            float targetVelocity_y = r * Mathf.Cos(theta * Mathf.Deg2Rad);
            float targetVelocity_z = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Cos(phi * Mathf.Deg2Rad);
            float targetVelocity_x = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Sin(phi * Mathf.Deg2Rad);
            this.targetVelocity_z = new Vector3(r_x, r_z, r_y);
            targetVelocity = new Vector3(targetVelocity_x, targetVelocity_y, targetVelocity_z);
            targetVelocityText.text = $"Target Velocity : ({targetVelocity})";

            // Reset Parameters
            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;

            // The masses are reset before the serve, and the racket's hit velocity is cleared so
            // that a velocity from the last episode is not read again.
            SetResetParameters();
            InitializeShuttleWithRandomPosition();

            racket.Initialize();
        }

        void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        /// <summary>
        /// Picks a point in the spawn area's footprint, using its local scale as the size: x and z
        /// lie within plus or minus half the scale around its local position. It then launches the
        /// shuttle at speed 15. The direction comes from (r_x, 2..4, -3) in the origin frame; for
        /// example, r_x = 0 and r_y = 3 normalize to about (0, 0.707, -0.707), 45 degrees up toward
        /// -z.
        /// </summary>
        void InitializeShuttleWithRandomPosition()
        {
            float posX = UnityEngine.Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float posZ = UnityEngine.Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            var randomPos = new Vector3(posX, 0f, posZ);

            shuttle.transform.localPosition = spawnArea.localPosition + randomPos;
            shuttle.Initialize();
            float r_x = UnityEngine.Random.Range(-0.5f, 0.5f);
            float r_y = UnityEngine.Random.Range(2.0f, 4.0f);
            Vector3 dir = originTransform.TransformDirection(new Vector3(r_x, r_y, -3f).normalized);
            shuttle.ShootOnStart(dir * 15.0f);
        }

        /// <summary>
        /// Adds 9 floats for every part: velocity, angular velocity and position relative to the
        /// hips, all in the orientation-cube frame. Parts other than hips and handL add 5 more: the
        /// local rotation quaternion and the current strength divided by maxJointForceLimit.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            // Velocity : 3
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            // Angular velocity : 3
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            // Hips 기준 상대좌표 : 3
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));


            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                sensor.AddObservation(bp.rb.transform.localRotation); // 4
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit); // 1
            }
        }

        /// <summary>
        /// None of the six parts passed here is hips or handL, so each gives 14 floats, for 84 in
        /// total. The task block adds 15 more, so the observation vector has 99 entries.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            // Get Limb Observation
            var dict = m_JdController.bodyPartsDict;
            CollectObservationBodyPart(dict[chest], sensor);
            CollectObservationBodyPart(dict[spine], sensor);
            CollectObservationBodyPart(dict[armR], sensor);
            CollectObservationBodyPart(dict[forearmR], sensor);
            CollectObservationBodyPart(dict[handR], sensor);
            CollectObservationBodyPart(dict[grip], sensor);


            // Receive Task-Related Informations
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(shuttle.transform.position)); // 3
            sensor.AddObservation(originTransform.transform.InverseTransformDirection(shuttle.Rigid.velocity)); // 3
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(racket.RacketHeadTransform.position)); // 3
            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position)); // 3
            sensor.AddObservation(targetVelocity_z); // 3
        }

        /// <summary>
        /// The continuous actions are read in order through pre-increments of i. Indices 0 and 1
        /// move the hips, and 2 to 9 are joint targets (chest 1, spine 1, armR 3, forearmR 1, handR
        /// 2). Indices 10 to 14 are joint strengths, so the policy needs 15 continuous actions.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;

            int i = -1;
            ActionSegment<float> continuousActions = actionBuffers.ContinuousActions;

            float moveX = continuousActions[i += 1];
            moveX = Mathf.Clamp(moveX, -1f, 1f);
            float moveZ = continuousActions[i += 1];
            moveZ = Mathf.Clamp(moveZ, -1f, 1f);

            // 이동
            hips.transform.Translate(moveX * maxSpeed * Time.deltaTime, 0, moveZ * maxSpeed * Time.deltaTime);

            // 이동 제한 구간
            float xPosition = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            float zPosition = Mathf.Clamp(hips.transform.localPosition.z, -playerRange_z, playerRange_z);
            // The height is forced to 0.9 every step, so the hips never leave that plane whatever
            // the move does.
            hips.transform.localPosition = new Vector3(xPosition, 0.9f, zPosition);

            // InverseTransformDirection ignores translation, so these are x coordinates of world
            // positions along the origin's rotated x axis; their difference is still the correct
            // lateral offset because any shared offset cancels.
            float shuttlePos = originTransform.InverseTransformDirection((shuttle.transform.position)).x;
            float racketPos = originTransform.InverseTransformDirection((racket.transform.position)).x;
            // Shaping reward: +0.001 while the shuttle is not yet hit and the move-x action points
            // toward the shuttle's lateral side. For example, with the shuttle 1 m along +x from
            // the racket and moveX = 0.3, the reward is +0.001. A zero action, the wrong direction
            // or any step after the hit costs 0.0005.
            if (!shuttle.Hit && continuousActions[0] != 0 && Mathf.Sign(continuousActions[0]) == Mathf.Sign(shuttlePos - racketPos))
                AddReward(0.001f);
            else
                AddReward(-0.0005f);

            // 관절 회전
            bpDict[chest].SetJointTargetRotation(continuousActions[i += 1], 0f, 0f);
            bpDict[spine].SetJointTargetRotation(continuousActions[i += 1], 0, 0);
            bpDict[armR].SetJointTargetRotation(continuousActions[i += 1], continuousActions[i += 1], continuousActions[i += 1]);
            bpDict[forearmR].SetJointTargetRotation(continuousActions[i += 1], 0, 0);
            bpDict[handR].SetJointTargetRotation(continuousActions[i += 1], continuousActions[i += 1], 0f);

            // Joint Strength(=max torque)
            bpDict[chest].SetJointStrength(continuousActions[i += 1]);
            bpDict[spine].SetJointStrength(continuousActions[i += 1]);
            bpDict[armR].SetJointStrength(continuousActions[i += 1]);
            bpDict[forearmR].SetJointStrength(continuousActions[i += 1]);
            bpDict[handR].SetJointStrength(continuousActions[i += 1]);

        }

        /// <summary>
        /// Only the two movement actions are driven by the keyboard axes; the joint rotation and
        /// strength actions are not set here.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            ActionSegment<float> continuousActions = actionsOut.ContinuousActions;
            continuousActions[0] = Input.GetAxis("Horizontal");
            continuousActions[1] = Input.GetAxis("Vertical");
        }

        /// <summary>
        /// The ground check and the hit check run independently on each physics step; the hit
        /// reward is added before EndEpisode, so it counts toward the ending episode.
        /// </summary>
        void FixedUpdate()
        {
            // 비정상적인 경우 =>(episode 재시작)
            if (shuttle.transform.localPosition.y < 0f) // hit the ground
                EndEpisode();
            

            // 정상적인 경우
            if (shuttle.Hit)
            {
                // get effective reward
                if(!rewardEarned)
                {
                    this.hitVelocityText.text = $"Hit Velocity : {racket.HitVelocity}";
                    // The two velocities are compared by Euclidean distance d, giving exp(-0.1
                    // d²): d = 0 gives 1, d = 3 about 0.41, and d = 10 about 0.000045.
                    float reward = GetRewardFromDistance(racket.HitVelocity, targetVelocity, DistanceCalcMode.Exponential);
                    AddReward(reward);
                    rewardText.text = $"Reward : {GetCumulativeReward()}";
                    rewardEarned = true;
                } 

                // judge the end of episode
                if (!stopLoop)
                    EndEpisode();
            }
        }

        // private methods
        float GetRewardFromCosSim(float cosSim) => -1f * Mathf.Sqrt(1f - cosSim * cosSim) + 1f;
        /// <summary>
        /// A difference of 0 gives 1, and 1 gives about 0.22.
        /// </summary>
        float GetMagnitudeSimReward(float dif) => Mathf.Exp(-1.5f * dif);
        enum DistanceCalcMode { Linear, Exponential };
        /// <summary>
        /// Linear mode gives 1 at distance 0 and falls to 0 at 0.5 (0.2 gives 0.6); default behaves
        /// like Linear, and Exponential decays smoothly without a cutoff.
        /// </summary>
        float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            float distance = Vector3.Distance(targetPosition, endEffectorPosition);
            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (distance > 0.5f) return 0f;
                    return (0.5f - distance) * 2;
                case DistanceCalcMode.Exponential:
                    return Mathf.Exp(-0.1f * distance * distance);
                default:
                    if (distance > 0.5f) return 0f;
                    return (0.5f - distance) * 2;
            }
        }
        /// <summary>
        /// Speed as a fraction of maxSpeed, clamped to [0, 1]: 6 with a maxSpeed of 12 gives 0.5.
        /// The parameter hides the field of the same name.
        /// </summary>
        float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed) => Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        /// <summary>
        /// Adds 0.5 each for an upward and a +z component, so the result is 0, 0.5 or 1.
        /// </summary>
        float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float reward = 0f;
            if (velocity.y > 0f) reward += 0.5f;
            if (velocity.z > 0f) reward += 0.5f;
            return reward;
        }
        /// <summary>
        /// The penalty goes linearly from -0.5 at height 0 to 0 at the threshold: a height of 1
        /// with a threshold of 2 gives -0.25.
        /// </summary>
        float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold) return 0f;
            else return -0.5f * (1 - height / threshold);
        }

        /// <summary>
        /// Sums the squared change in angular velocity of four joints since the previous call,
        /// scaled by -0.001. It stores the current values, so each call measures only the change
        /// since the last one.
        /// </summary>
        float GetPenaltyFromJointMovement()
        {
            var dict = m_JdController.bodyPartsDict;
            Vector3 chestVelocity = dict[chest].rb.angularVelocity;
            Vector3 spineVelocity = dict[spine].rb.angularVelocity;
            Vector3 upperArmVelocity = dict[armR].rb.angularVelocity;
            Vector3 lowerArmVelocity = dict[forearmR].rb.angularVelocity;
            float totalJointMovement = Vector3.SqrMagnitude(oldChestAngularVelocity - chestVelocity) + Vector3.SqrMagnitude(oldSpineAngularVelocity - spineVelocity)
                + Vector3.SqrMagnitude(oldArmAngularVelocity - upperArmVelocity) + Vector3.SqrMagnitude(oldLowerArmAngularVelocity - lowerArmVelocity);
            oldChestAngularVelocity = chestVelocity;
            oldSpineAngularVelocity = spineVelocity;
            oldArmAngularVelocity = upperArmVelocity;
            oldLowerArmAngularVelocity = lowerArmVelocity;

            return -0.001f * (totalJointMovement);
        }

        /// <summary>
        /// Sets the chest and spine masses to 8. Through SetResetParameters this runs at Initialize
        /// and at every episode start.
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
