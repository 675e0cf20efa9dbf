/*
 * Drives a humanoid's hips across a floor toward a randomly placed target while also moving the
 * right arm joints. Each episode resets the body parts, gives the hips a random yaw, refreshes the
 * orientation cube, places the target within ±4 on x and z, and zeroes the hip velocity.
 * Observations are only the target and hip positions plus horizontal hip velocity. Six continuous
 * actions give two hip forces and four arm targets. Coming within 1 unit of the target pays 1, and
 * leaving the ±5.5 square ends the episode without reward.
 */
namespace Experiment_Rover
{
    using Experiment_Low_Level_Training;
    using Unity.MLAgents;
    using Unity.MLAgents.Actuators;
    using Unity.MLAgents.Sensors;
    using Unity.MLAgentsExamples;
    using UnityEngine;

    public class BadmintonAgent : Agent
    {
        public Transform target;
        [SerializeField] private Rigidbody hipRigid;
        const float maxTorque = 50f;
        Vector3 m_WorldDirToWalk = Vector3.right;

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


        private OrientationCubeController m_OrientationCube;
        private JointDriveController m_JdController;

        // Start is called before the first frame update
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {

        }

        public override void Initialize()
        {
            // SetupBodyPart below registers each Transform in bodyPartsDict, which OnEpisodeBegin,
            // OnActionReceived and SetTorsoMass index into.
            m_OrientationCube = GetComponentInChildren<OrientationCubeController>();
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
            foreach (var bodyPart in m_JdController.bodyPartsDict.Values)
            {
                bodyPart.Reset(bodyPart);
            }

            //Random start rotation to help generalize
            hips.rotation = Quaternion.Euler(0, Random.Range(0, 360), 0);

            // Runs after the random rotation, so the cube sees the new hip heading. The target is
            // moved only afterwards.
            UpdateOrientationObjects();

            SetResetParameters();

            // Random.value lies between 0 and 1, so x and z span -4 to 4; a value of 0.25 gives
            // -2.
            target.localPosition = new Vector3(Random.value * 8 - 4, 0.5f, Random.value * 8 - 4);
            // Clears leftover hip motion after the body-part reset above.
            hipRigid.velocity = Vector3.zero;
            transform.localPosition = new Vector3(0, 0.5f, 0);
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

            if (bp.rb.transform != hips && bp.rb.transform != handL && bp.rb.transform != handR)
            {
                sensor.AddObservation(bp.rb.transform.localRotation);
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }


        /// <summary>
        /// Produces 8 floats: 3 for the target, 3 for the hips and 2 for hip x and z velocity.
        /// Positions are local, and the velocity components are in world space.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            sensor.AddObservation(target.localPosition);
            sensor.AddObservation(hips.localPosition);
            sensor.AddObservation(hipRigid.velocity.x);
            sensor.AddObservation(hipRigid.velocity.z);

            Debug.Log("collect obs");
        }

        /// <summary>
        /// Indices 0–1 push the hips along x and z with a force of action * 50. Indices 2–4 set the
        /// right arm's rotation, height and swing, and index 5 sets the forearm's first axis, for
        /// six actions in total.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;

            hipRigid.AddForce(new Vector3(continuousActions[++i] * maxTorque, 0f, continuousActions[++i] * maxTorque));


            var rotation = continuousActions[++i];
            var height = continuousActions[++i];
            var swing = continuousActions[++i];

            bpDict[armR].SetJointTargetRotation(rotation, height, swing);
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
        }

        /// <summary>
        /// Index 5 (Horizontal) drives the forearm and index 4 (Vertical) drives the arm swing;
        /// slots 0–3 are not written here.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;

            continuousActionsOut[5] = Input.GetAxis("Horizontal") * 30f;
            continuousActionsOut[4] = Input.GetAxis("Vertical") * 45f;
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
            // Hips within 1 unit of the target earn 1 and end the episode.
            if (Vector3.Distance(target.transform.localPosition, hips.transform.localPosition) < 1f)
            {
                AddReward(1f);
                EndEpisode();
            }

            // Leaving the 11 × 11 square centered on the origin ends the episode with no reward
            // added.
            if (hips.localPosition.x > 5.5f || hips.localPosition.x < -5.5f || hips.localPosition.z > 5.5f || hips.localPosition.z < -5.5f)
            {
                EndEpisode();
            }
        }

        public void SetTorsoMass()
        {
            // Sets the chest and spine rigidbody masses to 8 on every call.
            m_JdController.bodyPartsDict[chest].rb.mass = 8f;
            m_JdController.bodyPartsDict[spine].rb.mass = 8f;
        }


        public void SetResetParameters()
        {
            SetTorsoMass();
        }
    }

}
