/*
 * Trains an ML-Agents ragdoll to bring its right hand to a target placed at random in a target
 * area. Initialize registers the body parts with a JointDriveController, and each episode resets
 * them, turns the orientation cube toward the target and re-rolls the target. Observations and
 * actions both cover chest, spine, right arm and forearm. FixedUpdate ends an episode after 5
 * seconds, or with reward 1 once the hand is within 0.1 of the target.
 */
namespace Experiment_LocateArm
{
    using Unity.MLAgents;
    using Unity.MLAgents.Actuators;
    using Unity.MLAgents.Sensors;
    using Unity.MLAgentsExamples;
    using UnityEngine;

    public class BadmintonAgent : Agent
    {
        public Transform target;
        [SerializeField] private Transform targetArea;
        [SerializeField] private Rigidbody hipRigid;
        const float maxTorque = 50f;
        Vector3 m_WorldDirToWalk = Vector3.right;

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

        private OrientationCubeController m_OrientationCube;
        private JointDriveController m_JdController;


        // Start is called before the first frame update
        void Start()
        {

        }

        /// <summary>
        /// Seconds elapsed in the current episode, summed in FixedUpdate and zeroed at episode
        /// start and on timeout.
        /// </summary>
        private float t;

        // Update is called once per frame
        void Update()
        {
            // Manual reset for testing: Space ends the episode without adding any reward.
            if (Input.GetKeyDown(KeyCode.Space))
            {
                Debug.Log("space key pressed");
                EndEpisode();
            }
        }

        public override void Initialize()
        {
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
            // Every later method indexes bodyPartsDict by Transform, so each part used there must
            // be registered here.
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

            SetResetParameters();
        }


        public override void OnEpisodeBegin()
        {
            t = 0f;

            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                bodyPart.Reset(bodyPart);
            }

            UpdateOrientationObjects();

            SetResetParameters();

            RandomizeTargetPosition();
            transform.localPosition = new Vector3(0, 0.75f, 0);
        }

        private void RandomizeTargetPosition()
        {
            // Each axis is drawn within half of targetArea's scale around its position, so an x
            // scale of 2 gives an offset in [-1, 1].
            var x = Random.Range(-targetArea.localScale.x * 0.5f, targetArea.localScale.x * 0.5f);
            var y = Random.Range(-targetArea.localScale.y * 0.5f, targetArea.localScale.y * 0.5f);
            var z = Random.Range(-targetArea.localScale.z * 0.5f, targetArea.localScale.z * 0.5f);
            var randomOffset = new Vector3(x, y, z);

            target.localPosition = targetArea.localPosition + randomOffset;
        }

        /// <summary>
        /// Add relevant information on each body part to observations.
        /// </summary>
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Get velocities in the context of our orientation cube's space
            //Note: You can get these velocities in world space as well but it may not train as well.
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

            //Get position relative to hips in the context of our orientation cube's space
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

            // None of the four observed parts is hips or a hand, so each adds 3+3+3+4+1 = 14
            // values; with the 3 for the target that makes 59 observations.
            if (bp.rb.transform != hips && bp.rb.transform != handL && bp.rb.transform != handR)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }


        public override void CollectObservations(VectorSensor sensor)
        {
            var bpDict = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(bpDict[chest], sensor);
            CollectObservationBodyPart(bpDict[spine], sensor);
            CollectObservationBodyPart(bpDict[armR], sensor);
            CollectObservationBodyPart(bpDict[forearmR], sensor);

            sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(target.transform.position));
        }

        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;
            // Starting at -1 lets each pre-increment read 0 to 13 in order: 0–2 chest, 3–5 spine,
            // 6–8 right arm, 9 forearm, 10–13 strengths. The action space needs at least 14
            // values.
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;

            bpDict[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bpDict[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);

            var r_rotation = continuousActions[++i];
            var r_height = continuousActions[++i];
            var r_swing = continuousActions[++i];

            bpDict[armR].SetJointTargetRotation(r_rotation, r_height, r_swing);
            // Only the forearm's first axis is driven; the other two stay at 0.
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bpDict[chest].SetJointStrength(continuousActions[++i]);
            bpDict[spine].SetJointStrength(continuousActions[++i]);
            bpDict[armR].SetJointStrength(continuousActions[++i]);
            bpDict[forearmR].SetJointStrength(continuousActions[++i]);
        }

        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;

            // Index 5 is the spine's third rotation input and index 8 is the right arm's swing.
            continuousActionsOut[5] = Input.GetAxis("Horizontal") * 30f;
            continuousActionsOut[8] = Input.GetAxis("Vertical") * 45f;
        }

        /// <summary>
        /// Update OrientationCube and DirectionIndicator
        /// </summary>
        void UpdateOrientationObjects()
        {
            m_WorldDirToWalk = target.localPosition - hips.localPosition;
            m_OrientationCube.UpdateOrientation(hips, target);
        }

        private void FixedUpdate()
        {
            t += Time.fixedDeltaTime;

            // Timeout after 5 s of fixed steps, which is 250 steps at 0.02 s each.
            if (t >= 5f)
            {
                t = 0f;
                EndEpisode();
            }

            var distance = Vector3.Distance(target.position, handR.position);

            Debug.Log($"distance : {distance}");

            // Success within 0.1 units gives +1. EndEpisode leads to OnEpisodeBegin, which zeroes
            // t.
            if (distance < 0.1f)
            {
                AddReward(1f);
                EndEpisode();
            }
        }

        #region ShuttleReward

        /// <summary>
        /// Linear reward that falls from 1 at contact to 0 at 0.5 units; at distance 0.2 it gives
        /// (0.5 − 0.2) × 2 = 0.6.
        /// </summary>
        private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition)
        {
            var distance = Vector3.Distance(targetPosition, endEffectorPosition);

            if (distance > 0.5f)
            {
                return 0f;
            }


            return (0.5f - distance) * 2f;
        }
        #endregion


        public void SetTorsoMass()
        {
            // Runs on every reset, so the chest and spine masses are always 8 whatever the scene
            // sets.
            m_JdController.bodyPartsDict[chest].rb.mass = 8f;
            m_JdController.bodyPartsDict[spine].rb.mass = 8f;
        }


        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }

}
