/*
 * Trains a humanoid's torso and right arm to return a shuttle launched toward it, using ML-Agents.
 * Each episode picks a target return velocity from a table, launches the shuttle from a random
 * point in a spawn area and resets the racket. Actions slide the hips on a clamped plane and drive
 * chest, spine and right-arm joints through the JointDriveController. FixedUpdate ends the episode
 * when the shuttle drops below zero height, or on a hit unless stopLoop is set, and grants one
 * reward comparing the racket's hit velocity with the target velocity.
 */
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;
using TMPro;

namespace Low_Level_Training.Translate_version4
{
    public class BadmintonAgent : Agent
    {
        /// <summary>
        /// Read only in Update, when evaluated is set and the space key is pressed.
        /// </summary>
        [SerializeField] private DistributionPlot distributionPlot;
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;
        [SerializeField] private Racket racket;
        [SerializeField] private Transform targetTransform;
        /// <summary>
        /// Hip translation speed in units per second, scaled by Time.deltaTime in OnActionReceived.
        /// </summary>
        [SerializeField] private float maxSpeed;

        /// <summary>
        /// Half-extents for the hips' local x and z, so x stays within [-playerRange_x,
        /// playerRange_x].
        /// </summary>
        [SerializeField] private float playerRange_x;
        [SerializeField] private float playerRange_z;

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

        /// <summary>
        /// Frame in which body-part velocities and offsets are observed.
        /// </summary>
        OrientationCubeController m_OrientationCube;

        [SerializeField] private Transform originTransform;

        JointDriveController m_JdController;

        /// <summary>
        /// When true, a hit no longer ends the episode; only the shuttle falling below zero height
        /// does.
        /// </summary>
        [SerializeField] private bool stopLoop;
        [SerializeField] private bool penalizeMovement;
        [SerializeField] private bool evaluated;
        [SerializeField] private float runTimeScale;
        [SerializeField] private float theta_max;
        [SerializeField] private float theta_min;
        [SerializeField] private float phi_range;
        [SerializeField] private float r_max;
        [SerializeField] private float r_min;

        [SerializeField] private TextMeshProUGUI targetVelocityText;
        [SerializeField] private TextMeshProUGUI hitVelocityText;
        [SerializeField] private TextMeshProUGUI rewardText;

        Vector3 targetVelocity;

        /// <summary>
        /// Ensures the hit reward is added at most once per episode; cleared in OnEpisodeBegin.
        /// </summary>
        private bool rewardEarned = false;

        /// <summary>
        /// Each entry holds x = polar angle from +y in degrees, y = azimuth from +z toward +x in
        /// degrees, z = speed. An empty array makes the index lookup in OnEpisodeBegin throw.
        /// </summary>
        [SerializeField] private Vector3[] targetVelocities;

        private void Start()
        {
            targetPosition = new Vector3(targetTransform.localPosition.x, 0f, targetTransform.localPosition.z);
            hipRigid.maxLinearVelocity = 5f;
            // Time.timeScale is global, so this speeds up or slows every agent in the scene.
            Time.timeScale = runTimeScale;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space))
            {
                if (evaluated)
                {
                    Debug.Log("space key pressed");
                    distributionPlot.ShowDropPoints();
                }
            }
        }

        /// <summary>
        /// Only hips, chest, spine, the right arm chain and grip are registered, so only these can
        /// be looked up in bodyPartsDict; head and the left arm are never driven or observed.
        /// </summary>
        public override void Initialize()
        {
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            m_JdController = GetComponent<JointDriveController>();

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

            //set Target's velocity
            int rnd = Random.Range(0, targetVelocities.Length);
            // Example: entry (90, 0, 10) gives y = 10·cos90° = 0, z = 10·sin90°·cos0° = 10, x = 0,
            // so targetVelocity = (0, 0, 10).
            float theta = targetVelocities[rnd].x;
            float phi = targetVelocities[rnd].y;
            float magnitude = targetVelocities[rnd].z;

            float targetVel_y = magnitude * Mathf.Cos(theta * Mathf.Deg2Rad);
            float targetVel_z = magnitude * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Cos(phi * Mathf.Deg2Rad);
            float targetVel_x = magnitude * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Sin(phi * Mathf.Deg2Rad);

            targetVelocity = new Vector3(targetVel_x, targetVel_y, targetVel_z);

            // Clears the stored angular velocities read by GetPenaltyFromJointMovement so its
            // first difference of the episode is measured from rest.
            oldArmAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;

            // Masses are reset first, then the shuttle is placed and launched, then the racket is
            // initialized.
            SetResetParameters();


            //Initialize Shuttle 
            InitializeShuttleWithRandomPosition();

            //Initialize Racket
            racket.Initialize();
        }

        // Set initial shuttle position
        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            // Places the shuttle and initializes it without launching it.
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        // Set initial shuttle position
        private void InitializeShuttleWithRandomPosition()
        {
            // Offsets are drawn within half the spawn area's scale on x and z, with no height
            // offset, and added to the spawn area's local position.
            float randomX = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float randomZ = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            Vector3 randomPosition = new Vector3(randomX, 0f, randomZ);
            shuttle.transform.localPosition = spawnArea.localPosition + randomPosition;
            shuttle.Initialize();

            // Angles are from vertical (45–60°) and sideways (±15°); magnitude cancels because the
            // vector is normalized. The z component is negated so the launch heads toward -z in
            // the origin's frame before conversion to world space.
            float theta = Random.Range(45f, 60f);
            float phi = Random.Range(-15f, 15f);
            float magnitude = 5f;

            float randomVel_y = magnitude * Mathf.Cos(theta * Mathf.Deg2Rad);
            float randomVel_z = magnitude * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Cos(phi * Mathf.Deg2Rad);
            float randomVel_x = magnitude * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Sin(phi * Mathf.Deg2Rad);

            //local direction to world
            Vector3 shootDirection = originTransform.TransformDirection(new Vector3(randomVel_x, randomVel_y, -randomVel_z).normalized);
            // Example: theta 45, phi 0 gives normalized (0, 0.707, -0.707), scaled to length 15 ≈
            // (0, 10.6, -10.6) before rotation by originTransform.
            shuttle.ShootOnStart(shootDirection * 15.0f);
        }

        /// <summary>
        /// Add relevant information on each body part to observations.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            // Each part adds velocity, angular velocity and offset from the hips (9 floats), plus
            // rotation and strength (5 more) unless it is the hips or handL.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));
            
            // All six parts passed from CollectObservations take this branch, so each adds 14
            // floats: 84 in all.
            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                // Strength is divided by the controller's limit to keep it a fraction of the
                // maximum.
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }


        public override void CollectObservations(VectorSensor sensor)
        {
            var bodyPartsDict = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(bodyPartsDict[chest], sensor);
            CollectObservationBodyPart(bodyPartsDict[spine], sensor);

            CollectObservationBodyPart(bodyPartsDict[armR], sensor);
            CollectObservationBodyPart(bodyPartsDict[forearmR], sensor);
            CollectObservationBodyPart(bodyPartsDict[handR], sensor);
            CollectObservationBodyPart(bodyPartsDict[grip], sensor);

            // Adds five more vectors (15 floats) to the 84 from body parts, 99 in total, which
            // must match the behaviour's observation size.
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(originTransform.transform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(racket.RacketHeadTransform.position));

            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));
            sensor.AddObservation(originTransform.InverseTransformDirection(targetVelocity));
        }

        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bodyPartsDict = m_JdController.bodyPartsDict;
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;

            // Action layout: 0–1 hip movement, 2 chest, 3 spine, 4–6 upper arm, 7 forearm, 8–9
            // hand, 10–14 strengths for chest, spine, upper arm, forearm and hand: 15 continuous
            // actions. Grip is never driven.
            var x_move = continuousActions[++i];
            x_move = Mathf.Clamp(x_move, -1.0f, 1.0f);
            var z_move = continuousActions[++i];
            z_move = Mathf.Clamp(z_move, -1.0f, 1.0f);
            // Translate defaults to the hips' own space, so movement follows the hips' rotation
            // before the local-position clamp below.
            hips.transform.Translate(x_move * maxSpeed * Time.deltaTime, 0f, z_move * maxSpeed * Time.deltaTime);
            var now_x = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            var now_z = Mathf.Clamp(hips.transform.localPosition.z, -playerRange_z, playerRange_z);
            // Height is pinned to 0.9 every step, so the hips only move horizontally.
            hips.transform.localPosition = new Vector3(now_x, 0.9f, now_z);


            //shuttle and racket's local position
            var shuttleLocalX = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            // InverseTransformDirection ignores the origin's position, but because it is linear
            // the difference of the two x values still equals the shuttle's lateral offset from
            // the racket in the origin's axes.
            var racketLocalX = originTransform.InverseTransformDirection(racket.transform.position).x;

            // Example: shuttle x 1.0, racket x 0.2, x_move 0.5 gives matching signs and +0.001.
            // Standing still, moving away or any movement after the hit gives -0.0005.
            if (x_move != 0 && Mathf.Sign(x_move) == Mathf.Sign(shuttleLocalX - racketLocalX) && !shuttle.Hit)
            {
                AddReward(0.001f);
            }
            else
            {
                AddReward(-0.0005f);
            }

            //Chest
            bodyPartsDict[chest].SetJointTargetRotation(continuousActions[++i], 0, 0);

            //Spine
            bodyPartsDict[spine].SetJointTargetRotation(continuousActions[++i], 0, 0);

            //Arms
            bodyPartsDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bodyPartsDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);
            bodyPartsDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0);

            //Chest
            bodyPartsDict[chest].SetJointStrength(continuousActions[++i]);
            //Spine
            bodyPartsDict[spine].SetJointStrength(continuousActions[++i]);

            //Arm
            bodyPartsDict[armR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[forearmR].SetJointStrength(continuousActions[++i]);
            bodyPartsDict[handR].SetJointStrength(continuousActions[++i]);
        }

        /// <summary>
        /// Only the two movement actions come from the keyboard; joint targets and strengths are
        /// not set here.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            continuousActionsOut[0] = Input.GetAxis("Horizontal");
            continuousActionsOut[1] = Input.GetAxis("Vertical");
        }

        private void FixedUpdate()
        {
            // Checked every physics step, before the hit check, so a shuttle that lands ends the
            // episode whether or not it was hit.
            if (shuttle.transform.localPosition.y < 0) { EndEpisode(); }

            if (shuttle.Hit)
            {
                if (!rewardEarned)
                {
                    // A zero hit velocity is skipped because it would divide by zero in the
                    // cosine; rewardEarned then stays false, so a later step can still award.
                    if (racket.HitVelocity.magnitude != 0)
                    {
                        //cosSim Reward 
                        var cosSim = Vector3.Dot(racket.HitVelocity, targetVelocity) /
                            (racket.HitVelocity.magnitude * targetVelocity.magnitude);
                        var magnitudeSimReward = GetMagnitudeSimReward(Mathf.Abs((racket.HitVelocity.magnitude - targetVelocity.magnitude)));

                        // Both terms lie in [0, 1], so the hit reward lies in [0, 1]. Example:
                        // identical direction and speed give 0.5·(1 + 1) = 1.
                        AddReward(0.5f * (GetRewardFromCosSim(cosSim) + magnitudeSimReward));
                        rewardEarned = true;

                    }

                }

                // Without stopLoop, the episode ends on the first step after the hit, whether or
                // not a reward was granted.
                if (!stopLoop) { EndEpisode(); }
            }

        }
        /// <summary>
        /// Gives 1 − sin(angle) for angles up to 90° and 0 beyond. Example: cosSim 0.8 gives 1 −
        /// 0.6 = 0.4.
        /// </summary>
        float GetRewardFromCosSim(float cosSim)
        {
            return cosSim < 0f ? 0f : (-1f) * Mathf.Sqrt(1 - cosSim * cosSim) + 1f;
        }
        /// <summary>
        /// Exponential decay of the speed gap: 0 gives 1, a gap of 1 gives about 0.223.
        /// </summary>
        float GetMagnitudeSimReward(float dif)
        {
            return Mathf.Exp(-1.5f * dif);
        }

        /// <summary>
        /// Linear mode falls from 1 at zero distance to 0 at 0.5 and beyond (0.2 gives 0.6);
        /// Exponential gives exp(-0.1·d²). Any other mode behaves as Linear.
        /// </summary>
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            float distance = Vector3.Distance(targetPosition, endEffectorPosition);
            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    {
                        if (distance > 0.5f)
                            return 0f;
                        else
                            return (0.5f - distance) * 2;
                    }
                case DistanceCalcMode.Exponential:
                    return Mathf.Exp(-0.1f * distance * distance);
                default:
                    {
                        if (distance > 0.5f)
                            return 0f;
                        else
                            return (0.5f - distance) * 2;
                    }

            }
        }

        /// <summary>
        /// The parameter shadows the maxSpeed field. Example: speed 6 with maxSpeed 12 gives 0.5;
        /// 20 clamps to 1.
        /// </summary>
        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0, 1f);
        }

        /// <summary>
        /// Returns 0, 0.5 or 1, adding half for each of positive y and positive z.
        /// </summary>
        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float ans = 0f;
            if (velocity.y > 0) { ans += 0.5f; }
            if (velocity.z > 0) { ans += 0.5f; }
            return ans;

        }

        /// <summary>
        /// Zero at or above threshold, falling linearly to -0.5 at height 0. Example: height 1,
        /// threshold 2 gives -0.25.
        /// </summary>
        private float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
                return 0f;

            return (-0.5f) * (1f - (height / threshold));
        }

        private Vector3 m_WorldDirToWalk = Vector3.right;

        /// <summary>
        /// Penalizes the squared change in angular velocity of chest, spine, upper arm and forearm
        /// since the previous call, then stores the current values. Each call therefore changes the
        /// next call's result. Example: a total change of 10 gives -0.01.
        /// </summary>
        private float GetPenaltyFromJointMovement()
        {
            var bodyPartsDict = m_JdController.bodyPartsDict;

            Vector3 chestAngularVelocity = bodyPartsDict[chest].rb.angularVelocity;
            Vector3 spineAngularVelocity = bodyPartsDict[spine].rb.angularVelocity;
            Vector3 armAngularVelocity = bodyPartsDict[armR].rb.angularVelocity;
            Vector3 lowerArmAngularVelocity = bodyPartsDict[forearmR].rb.angularVelocity;

            var chestDif = (Vector3.SqrMagnitude(oldChestAngularVelocity - chestAngularVelocity));
            var spineDif = (Vector3.SqrMagnitude(oldSpineAngularVelocity - spineAngularVelocity));
            var armDif = (Vector3.SqrMagnitude(oldArmAngularVelocity - armAngularVelocity));
            var lowerArmDif = (Vector3.SqrMagnitude(oldLowerArmAngularVelocity - lowerArmAngularVelocity));

            oldChestAngularVelocity = chestAngularVelocity;
            oldSpineAngularVelocity = spineAngularVelocity;
            oldArmAngularVelocity = armAngularVelocity;
            oldLowerArmAngularVelocity = lowerArmAngularVelocity;

            return (-0.001f) * (chestDif + spineDif + armDif + lowerArmDif);
        }



        public void SetTorsoMass()
        {
            // Both torso segments are set to mass 8 on each reset.
            m_JdController.bodyPartsDict[chest].rb.mass = 8;
            m_JdController.bodyPartsDict[spine].rb.mass = 8;
        }


        public void SetResetParameters()
        {
            SetTorsoMass();
        }

        /// <summary>
        /// Previous-call angular velocities for the joint-movement penalty, zeroed at each episode
        /// start.
        /// </summary>
        private Vector3 oldChestAngularVelocity;
        private Vector3 oldSpineAngularVelocity;
        private Vector3 oldArmAngularVelocity;
        private Vector3 oldLowerArmAngularVelocity;


    }
}
