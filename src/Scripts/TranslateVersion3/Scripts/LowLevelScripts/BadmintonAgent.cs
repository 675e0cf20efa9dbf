/*
 * Trains a ragdoll to hit a launched shuttle with a racket so that the hit velocity matches a
 * randomly chosen target velocity, using the ML-Agents agent loop. Each episode begins with a new
 * target velocity drawn in spherical coordinates, a reset of the torso masses, a shuttle fired
 * from a random point in the spawn area, and a reset of the racket. Observations are body-part
 * motion in the orientation cube's frame, plus shuttle, racket-head, hip and target data in
 * originTransform's frame. The first two actions slide the hips across the floor and the rest
 * drive arm and torso joints. FixedUpdate ends the episode when the shuttle drops below local y 0
 * or is hit, and grants the hit reward only once per episode.
 */
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;
using UnityEngine;
using TMPro;

namespace Low_Level_Training.Translate_version3
{
    public class BadmintonAgent : Agent
    {
        [SerializeField] DistributionPlot distributionPlot;
        [SerializeField] Transform spawnArea;
        [SerializeField] Shuttle shuttle;
        [SerializeField] Racket racket;

        [SerializeField] Transform targetTransform;
        [SerializeField] float maxSpeed;
        /// <summary>
        /// Half-widths of the box the hips may occupy in local x and z; OnActionReceived clamps the
        /// hips to ±playerRange_x and ±playerRange_z.
        /// </summary>
        [SerializeField] float playerRange_x;
        [SerializeField] float playerRange_z;
        private Vector3 targetPosition;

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


        [SerializeField] Transform originTransform;

        Vector3 m_WorldDirToWalk = Vector3.right;
        JointDriveController m_JdController;

        /// <summary>
        /// When true, a hit does not end the episode, and the shuttle keeps flying until it falls
        /// below y 0.
        /// </summary>
        [SerializeField] bool stopLoop;
        [SerializeField] bool penalizeMovement;
        [SerializeField] bool evaluated;
        [SerializeField] float runTimeScale;

        // Spawn range parameters
        [SerializeField] float theta_max;
        [SerializeField] float theta_min;
        [SerializeField] float phi_range;
        [SerializeField] float r_max;
        [SerializeField] float r_min;

        [SerializeField] TextMeshProUGUI targetVelocityText;
        [SerializeField] TextMeshProUGUI hitVelocityText;
        [SerializeField] TextMeshProUGUI rewardText;
        private Vector3 targetVelocity;
        /// <summary>
        /// Set once the hit reward has been paid, so that later FixedUpdate calls with shuttle.Hit
        /// still true add nothing more.
        /// </summary>
        private bool rewardEarned = false;

        /// <summary>
        /// Angular velocities from the previous GetPenaltyFromJointMovement call; they are zeroed
        /// each episode so the first comparison is against rest.
        /// </summary>
        private Vector3 oldChestAngularVelocity;
        private Vector3 oldSpineAngularVelocity;
        private Vector3 oldArmAngularVelocity;
        private Vector3 oldLowerArmAngularVelocity;

        private void Start()
        {
            targetPosition = new Vector3(targetTransform.localPosition.x, 0f, targetTransform.localPosition.z);
            hipRigid.maxLinearVelocity = 5;

            // Time.timeScale is global, so this speeds up or slows down every object in the scene,
            // not just this agent.
            Time.timeScale = runTimeScale;
        }
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space) && evaluated)
            {
                Debug.Log("space key pressed");
                distributionPlot.ShowDropPoints();
            }
        }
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

            // Set target velocity
            float theta = 60f;
            float phi = Random.Range(-phi_range, phi_range);
            float r = Random.Range(r_min, r_max);
            // Convert spherical coordinates(r, theta, phi) to Cartesian coordinates (x, y, z)
            float targetVelocityZ = r * Mathf.Cos(theta * Mathf.Deg2Rad);
            float targetVelocityX = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Cos(phi * Mathf.Deg2Rad);
            float targetVelocityY = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Sin(phi * Mathf.Deg2Rad);
            // Components are reordered so the cos(theta) term becomes the vertical y component.
            targetVelocity = new Vector3(targetVelocityY, targetVelocityZ, targetVelocityX);
            Debug.Log(string.Format("Target Velocity : ({0})", targetVelocity));
            targetVelocityText.text = string.Format("Target Velocity : ({0})", targetVelocity);

            oldArmAngularVelocity = Vector3.zero;
            oldChestAngularVelocity = Vector3.zero;
            oldSpineAngularVelocity = Vector3.zero;
            oldLowerArmAngularVelocity = Vector3.zero;

            SetResetParameters();
            InitializeShuttleWithRandomPosition();
            racket.Initialize();
        }

        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }

        private void InitializeShuttleWithRandomPosition()
        {
            // Spawn offsets use the spawn area's localScale as its full size, so the shuttle lands
            // anywhere in a box centred on spawnArea.localPosition, at the same height.
            float randomX = Random.Range(-spawnArea.localScale.x / 2f, spawnArea.localScale.x / 2f);
            float randomZ = Random.Range(-spawnArea.localScale.z / 2f, spawnArea.localScale.z / 2f);
            shuttle.transform.localPosition = spawnArea.localPosition + new Vector3(randomX, 0f, randomZ);
            shuttle.Initialize();

            // Apply random tilt 
            float randomTiltAngle = Random.Range(45f, 60f);

            float theta = randomTiltAngle;
            float phi = 0;
            float r = 4f;
            // Convert spherical coordinates(r, theta, phi) to Cartesian coordinates (x, y, z)
            float y = r * Mathf.Cos(theta * Mathf.Deg2Rad);
            float x = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Cos(phi * Mathf.Deg2Rad);
            float z = r * Mathf.Sin(theta * Mathf.Deg2Rad) * Mathf.Sin(phi * Mathf.Deg2Rad);

            Vector3 shuttleDirection = originTransform.TransformDirection(new Vector3(z, y, -x).normalized);
            shuttle.ShootOnStart(shuttleDirection * 15f);
        }

        /// <summary>
        /// Adds 9 values per part: velocity, angular velocity and offset from the hips. Parts other
        /// than hips and handL also get a rotation quaternion and normalized strength, for 14
        /// values in total.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Velocities Ragdoll
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            
            // None of the six parts passed in by CollectObservations is hips or handL, so each of
            // them contributes all 14 values.
            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
            
        }

        public override void CollectObservations(VectorSensor sensor)
        {
            // 6 parts × 14 values plus 5 vectors × 3 values gives 99 floats. The behavior's vector
            // observation size has to agree with that count, and the order here must stay fixed.
            var bpDict = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(bpDict[chest], sensor);
            CollectObservationBodyPart(bpDict[spine], sensor);
            CollectObservationBodyPart(bpDict[armR], sensor);
            CollectObservationBodyPart(bpDict[forearmR], sensor);
            CollectObservationBodyPart(bpDict[handR], sensor);
            CollectObservationBodyPart(bpDict[grip], sensor);

            sensor.AddObservation(originTransform.transform.InverseTransformPoint(shuttle.transform.position));
            sensor.AddObservation(originTransform.transform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(originTransform.transform.InverseTransformPoint(racket.RacketHeadTransform.position));

            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));
            sensor.AddObservation(originTransform.InverseTransformDirection(targetVelocity));

        }
        /// <summary>
        /// Reads 15 continuous actions in order: 0–1 move the hips, 2–9 set joint targets (chest 1,
        /// spine 1, arm 3, forearm 1, hand 2) and 10–14 set the five joint strengths.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;
            int i = -1;

            
            var continuousActions = actionBuffers.ContinuousActions;
            var x = continuousActions[++i];
            var z = continuousActions[++i];

            x = Mathf.Clamp(x, -1f, 1f);
            z = Mathf.Clamp(z, -1f, 1f);
            // Translate moves in the hips' own axes. With maxSpeed 3 and deltaTime 0.02, a full
            // action of 1 moves 0.06 units per step.
            hips.transform.Translate(x * maxSpeed * Time.deltaTime, 0, z * maxSpeed * Time.deltaTime);

            // Prevent from going out of bounds.
            var clampedX = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            var clampedZ = Mathf.Clamp(hips.transform.localPosition.z, -playerRange_z, playerRange_z);
            // The height is forced to 0.9, so movement stays on a flat plane whatever the joints
            // do.
            hips.transform.localPosition = new Vector3(clampedX, 0.9f, clampedZ);

            // Both points are rotated by the same transform, so shuttleX - racketX is the x offset
            // from racket to shuttle in the origin's orientation.
            float shuttleX = originTransform.InverseTransformDirection(shuttle.transform.position).x;
            float racketX = originTransform.InverseTransformDirection(racket.transform.position).x;

            // Pays a small bonus when the raw first action steers toward the shuttle's side before
            // the hit. Otherwise it charges half that amount, including after the hit and for a
            // zero action.
            if (continuousActions[0] != 0 && Mathf.Sign(continuousActions[0]) == Mathf.Sign(shuttleX - racketX) && !shuttle.Hit)
            {
                AddReward(0.001f);
            }
            else
            {
                AddReward(-0.0005f);
            }


            bpDict[chest].SetJointTargetRotation(continuousActions[++i], 0, 0);
            bpDict[spine].SetJointTargetRotation(continuousActions[++i], 0, 0);
            bpDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);
            bpDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0);

            bpDict[chest].SetJointStrength(continuousActions[++i]);
            bpDict[spine].SetJointStrength(continuousActions[++i]);
            bpDict[armR].SetJointStrength(continuousActions[++i]);
            bpDict[forearmR].SetJointStrength(continuousActions[++i]);
            bpDict[handR].SetJointStrength(continuousActions[++i]);


        }

        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;

            // Only the movement actions come from keyboard axes; joint actions 2–14 are not
            // written here.
            continuousActionsOut[0] = Input.GetAxis("Horizontal");
            continuousActionsOut[1] = Input.GetAxis("Vertical");

        }

        private void FixedUpdate()
        {
            // A shuttle below local y 0 has reached the floor, which ends the episode whether or
            // not it was hit.
            bool shuttleOutOfBounds = shuttle.transform.localPosition.y < 0f;
            if (shuttleOutOfBounds)
                EndEpisode();

            if (shuttle.Hit)
            {
                if (!rewardEarned)
                {
                    hitVelocityText.text = string.Format("Hit Velocity : ({0})", racket.HitVelocity);
                    // Cosine similarity between hit and target velocity, which lies in [-1, 1] for
                    // non-zero vectors.
                    float cosSim = Vector3.Dot(racket.HitVelocity, targetVelocity) / (racket.HitVelocity.magnitude * targetVelocity.magnitude);
                    float magnitudeReward = GetMagnitudeSimReward(Mathf.Abs(racket.HitVelocity.magnitude - targetVelocity.magnitude));
                    // Each term is at most 1, so the hit reward falls in [0, 1]. It is added to
                    // the shaping rewards already accumulated in this episode.
                    AddReward(0.5f * (GetRewardFromCosSim(cosSim) + magnitudeReward));
                    Debug.Log(string.Format("reward : {0}", GetCumulativeReward()));
                    rewardText.text = string.Format("Reward : {0}", GetCumulativeReward());
                    rewardEarned = true;
                }
                if (!stopLoop)
                {
                    EndEpisode();
                }
            }

        }

        /// <summary>
        /// Equals 1 - sin(angle) for angles up to 90 degrees and 0 beyond. For example, 0° gives 1,
        /// 30° gives 0.5 and 90° gives 0.
        /// </summary>
        private float GetRewardFromCosSim(float cosSim)
        {
            return cosSim < 0f ? 0f : -1f * Mathf.Sqrt(1f - cosSim * cosSim) + 1f;
        }

        /// <summary>
        /// Exponential falloff on the speed gap: a difference of 0 gives 1, and a difference of 1
        /// gives about 0.22.
        /// </summary>
        private float GetMagnitudeSimReward(float dif)
        {
            return Mathf.Exp(-1.5f * dif);
        }

        /// <summary>
        /// Linear mode falls from 1 at distance 0 to 0 at 0.5; a distance of 0.25 gives 0.5.
        /// Exponential mode gives exp(-0.1·d²), so d = 2 yields about 0.67. Any other mode behaves
        /// like Linear.
        /// </summary>
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
        {
            float distance = Vector3.Distance(targetPosition, endEffectorPosition);

            switch (mode)
            {
                case DistanceCalcMode.Linear:
                    if (distance > 0.5f)
                        return 0f;
                    else
                        return (0.5f - distance) * 2f;
                case DistanceCalcMode.Exponential:
                    return Mathf.Exp(-0.1f * distance * distance);
                default:
                    if (distance > 0.5f)
                        return 0f;
                    else
                        return (0.5f - distance) * 2f;
            }
        }

        /// <summary>
        /// The parameter hides the maxSpeed field, so the ratio uses the caller's value. For
        /// example, speed 6 against 12 gives 0.5, and anything faster is capped at 1.
        /// </summary>
        private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
        {
            return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
        }

        /// <summary>
        /// Pays 0.5 each for upward and for positive-z velocity, so the result is 0, 0.5 or 1.
        /// </summary>
        private float GetRewardFromHitVelocityDirection(Vector3 velocity)
        {
            float reward = 0f;

            if (velocity.y > 0f)
                reward += 0.5f;
            if (velocity.z > 0f)
                reward += 0.5f;

            return reward;
        }

        /// <summary>
        /// Zero at or above the threshold, otherwise linear toward -0.5 at height 0. For example,
        /// height 1 against threshold 2 gives -0.25.
        /// </summary>
        private float GetPenaltyFromNetPassHeight(float height, float threshold)
        {
            if (height >= threshold)
                return 0f;
            else
                return -0.5f * (1f - height / threshold);
        }

        private float GetPenaltyFromJointMovement()
        {
            BodyPart bpChest = m_JdController.bodyPartsDict[chest];
            BodyPart bpSpine = m_JdController.bodyPartsDict[spine];
            BodyPart bpArm = m_JdController.bodyPartsDict[armR];
            BodyPart bpLowerArm = m_JdController.bodyPartsDict[forearmR];

            var chestAngularVelocity = bpChest.rb.angularVelocity;
            var spineAngularVelocity = bpSpine.rb.angularVelocity;
            var armAngularVelocity = bpArm.rb.angularVelocity;
            var lowerArmAngularVelocity = bpLowerArm.rb.angularVelocity;

            // Squared change in angular velocity since the last call. A chest going from (0,0,0)
            // to (1,2,0) adds 5, which becomes -0.005 after scaling.
            float chestChange = Vector3.SqrMagnitude(oldChestAngularVelocity - chestAngularVelocity);
            float spineChange = Vector3.SqrMagnitude(oldSpineAngularVelocity - spineAngularVelocity);
            float armChange = Vector3.SqrMagnitude(oldArmAngularVelocity - armAngularVelocity);
            float lowerArmChange = Vector3.SqrMagnitude(oldLowerArmAngularVelocity - lowerArmAngularVelocity);

            // Update old values for next frame
            oldChestAngularVelocity = chestAngularVelocity;
            oldSpineAngularVelocity = spineAngularVelocity;
            oldArmAngularVelocity = armAngularVelocity;
            oldLowerArmAngularVelocity = lowerArmAngularVelocity;

            return -0.001f * (chestChange + spineChange + armChange + lowerArmChange);
        }


        /// <summary>
        /// Runs on Initialize and at every episode start through SetResetParameters, so the chest
        /// and spine are put back to mass 8 each episode.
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
