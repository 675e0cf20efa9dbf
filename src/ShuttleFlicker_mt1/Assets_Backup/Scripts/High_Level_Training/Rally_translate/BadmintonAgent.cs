/*
 * A humanoid agent that moves its hips freely on the local x–z plane and serves its own shuttle at
 * the start of every episode. Its observations are body-part motion in orientation-cube axes,
 * shuttle, racket, hips and opponent positions in originTransform space, and racket.IsMyTurn as 1
 * or 0. Fifteen continuous actions become movement, joint targets and joint strengths through
 * JointDriveController. SetOpponent must be called before the first observation, since
 * CollectObservations reads the opponent's position.
 */
using System;
using Badminton.Utility;
using TMPro;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using Unity.MLAgentsExamples;
using UnityEngine;
using Random = UnityEngine.Random;
using BodyPart = Unity.MLAgentsExamples.BodyPart;
using Quaternion = UnityEngine.Quaternion;
using Unity.MLAgents.Policies;

namespace High_Level_Training.Rally_HRL_version1
{
    public class BadmintonAgent : Agent
    {
        [SerializeField] private DistributionPlot distributionPlot;
        
        [SerializeField] private Transform spawnArea;
        [SerializeField] private Shuttle shuttle;
        [SerializeField] private Racket racket;
        [SerializeField] private Transform targetTransform;
        
        [SerializeField] private float maxSpeed;
        
        /// <summary>
        /// Half-extents of the hips' allowed local x and z ranges.
        /// </summary>
        [SerializeField] private float playerRange_x;
        [SerializeField] private float playerRange_z;
        
        [SerializeField] private Rigidbody hipRigid;

        private const float maxTorque = 50f;
        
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

        [SerializeField] private Transform originTransform;

        // Local reference to jdController
        JointDriveController m_JdController;

        [SerializeField] private bool stopLoop;
        
        private void Start()
        {
            hipRigid.maxLinearVelocity = 5f;
        }
        
        [SerializeField] private bool penalizeMovement = false;

        [SerializeField] private bool evaluated = false;

        [SerializeField] private TextMeshProUGUI targetVelocityText;
        [SerializeField] private TextMeshProUGUI hitVelocityText;
        [SerializeField] private TextMeshProUGUI rewardText;
        
        private Vector3 targetVelocity;
        /// <summary>
        /// Assigned only through SetOpponent.
        /// </summary>
        private Transform opponentTransform;
        
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space) && evaluated)
            {
                Debug.Log("space key pressed");
                distributionPlot.ShowDropPoints();
            }
        }

        public void SetOpponent(Transform opponentTransform)
        {
            this.opponentTransform = opponentTransform;
        }

        /// <summary>
        /// Registers seven parts; the head and left-arm parts are left out. Grip is registered and
        /// observed, but no action drives it.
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

        /// <summary>
        /// Each episode begins with this agent serving its own shuttle.
        /// </summary>
        public override void OnEpisodeBegin()
        {
            SetResetParameters();
            InitializeShuttleWithRandomPosition();
            racket.Initialize();
        }

        private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
        {
            shuttle.transform.localPosition = fixedPosition;
            shuttle.Initialize();
        }
        
        /// <summary>
        /// Picks a random point in the spawnArea footprint (half its local scale each way around
        /// its local position). The launch direction (x in [-0.5, 0.5], y in [2, 3], z -3) is
        /// normalized in originTransform's axes, turned into world space and scaled to speed 15.
        /// The y range gives climbs between about 34° for (0,2,-3) and 45° for (0,3,-3).
        /// </summary>
        public void InitializeShuttleWithRandomPosition()
        {
            float x = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float z = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
        
            Vector3 offset = new Vector3(x, 0, z);

            shuttle.transform.localPosition = spawnArea.localPosition + offset;
            shuttle.Initialize();

            float shootDirection_x = Random.Range(-0.5f, 0.5f);
            float shootDirection_y = Random.Range(2f, 3f);
            
            Vector3 worldDirection = originTransform.TransformDirection(new Vector3(shootDirection_x, shootDirection_y, -3).normalized);
            shuttle.ShootOnStart(worldDirection * 15f);
        }
        
        public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
        {
            //Velocity relative to the body
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));

            //Angular Velocity relative to the body
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

            //Position of the body relative to the hip, in agent cube space
            sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection((bp.rb.position - hips.position)));

            if (bp.rb.transform != hips && bp.rb.transform != handL)
            {
                //Rotation relative to the body
                sensor.AddObservation(bp.rb.transform.localRotation);
                //Strength of the joint normalized to the max force
                sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit);
            }
        }
        
        /// <summary>
        /// Emits 6 parts × 14 floats, five origin-space 3-vectors and the turn flag: 100 values.
        /// </summary>
        public override void CollectObservations(VectorSensor sensor)
        {
            var dictionary = m_JdController.bodyPartsDict;

            CollectObservationBodyPart(dictionary[chest], sensor);
            CollectObservationBodyPart(dictionary[spine], sensor);

            CollectObservationBodyPart(dictionary[armR], sensor);
            CollectObservationBodyPart(dictionary[forearmR], sensor);
            CollectObservationBodyPart(dictionary[handR], sensor);
            CollectObservationBodyPart(dictionary[grip], sensor);

            //Position of the shuttle relative to origin.
            sensor.AddObservation(originTransform.InverseTransformPoint(shuttle.transform.position));
            //Velocity of the shuttle relative to origin.
            sensor.AddObservation(originTransform.InverseTransformDirection(shuttle.Rigid.velocity));
            sensor.AddObservation(originTransform.InverseTransformPoint(racket.RacketHeadTransform.position));
            sensor.AddObservation(originTransform.InverseTransformPoint(hips.transform.position));
            sensor.AddObservation(originTransform.InverseTransformPoint(opponentTransform.position));
            
            sensor.AddObservation(racket.IsMyTurn ? 1f : 0f);
        }

        /// <summary>
        /// Layout: 0–1 movement along x and z, 2 chest, 3 spine, 4–6 upper arm, 7 forearm, 8–9
        /// hand, then strengths 10–14 in the same part order.
        /// </summary>
        public override void OnActionReceived(ActionBuffers actionBuffers)
        {
            var bpDict = m_JdController.bodyPartsDict;
            
            var i = -1;
            var continuousActions = actionBuffers.ContinuousActions;
            
            float x = continuousActions[++i];
            // Clamping to [-1, 1] limits each step to maxSpeed × deltaTime per axis, e.g. maxSpeed
            // 4 with deltaTime 0.02 → 0.08.
            x = Mathf.Clamp(x, -1f, 1f);
            float z = continuousActions[++i];
            z = Mathf.Clamp(z, -1f, 1f);

            hips.Translate(x * maxSpeed * Time.deltaTime, 0f, z * maxSpeed * Time.deltaTime);
            
            // Keeps the hips within ±playerRange on x and z and pins their height at 0.9.
            var clampedPosition_x = Mathf.Clamp(hips.transform.localPosition.x, -playerRange_x, playerRange_x);
            var clampedPosition_z = Mathf.Clamp(hips.transform.localPosition.z, -playerRange_z, playerRange_z);
            
            hips.transform.localPosition = new Vector3(clampedPosition_x, 0.9f, clampedPosition_z);

            bpDict[chest].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bpDict[spine].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            
            bpDict[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
            bpDict[forearmR].SetJointTargetRotation(continuousActions[++i], 0f, 0f);
            bpDict[handR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], 0f);
            
            bpDict[chest].SetJointStrength(continuousActions[++i]);
            bpDict[spine].SetJointStrength(continuousActions[++i]);
            bpDict[armR].SetJointStrength(continuousActions[++i]);
            bpDict[forearmR].SetJointStrength(continuousActions[++i]);
            bpDict[handR].SetJointStrength(continuousActions[++i]);
        }

        /// <summary>
        /// Horizontal and Vertical axes drive movement along x and z.
        /// </summary>
        public override void Heuristic(in ActionBuffers actionsOut)
        {
            var continuousActionsOut = actionsOut.ContinuousActions;
            
            continuousActionsOut[0] = Input.GetAxis("Horizontal");
            continuousActionsOut[1] = Input.GetAxis("Vertical");
        }
        
        private void FixedUpdate()
        {
            var currentHeight = shuttle.transform.localPosition.y;
        }

        /// <summary>
        /// Forces chest and spine mass to 8 at every reset.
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

        private Vector3 m_WorldDirToWalk = Vector3.right;
    }
}
