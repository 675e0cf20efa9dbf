/*
 * Trains a jointed upper body with ML-Agents to strike a shuttle toward a target. Each episode
 * resets the body parts and clears the movement history. It also drops the shuttle at a random
 * point over the spawn area and zeroes the racket's recorded hit velocity. Observations and
 * actions go through the JointDriveController's body-part dictionary and are expressed in the
 * orientation cube's frame. Each FixedUpdate can subtract a movement penalty; once the shuttle's
 * local height drops below zero, it rewards the hit, its direction, the net-pass height and the
 * landing accuracy, then ends the episode unless stopLoop is set.
 */
using System.Collections.Generic;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using UnityEngine;
using Unity.MLAgentsExamples;
using Unity.MLAgents.Policies;

namespace Low_Level_Training.Rover_Locate_Arm
{
    public class BadmintonAgent : Agent
	{
		[SerializeField]
		private Transform spawnArea;
		[SerializeField]
		private Shuttle shuttle;
		[SerializeField]
		private Racket racket;
		[SerializeField]
		private Transform targetTransform;
		private Vector3 targetPosition;
		[SerializeField]
		private Rigidbody hipRigid;
		private const float maxTorque = 50;

		Vector3 m_WorldDirToWalk = Vector3.right;

		//Body Parts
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

		// Orientation Helpers
		OrientationCubeController m_OrientationCube;

		JointDriveController m_JdController;

		/// <summary>
		/// Set in Start when the behavior is heuristic-only, so manual play continues after the
		/// shuttle lands instead of ending the episode.
		/// </summary>
		[SerializeField]
		private bool stopLoop;

		[SerializeField]
		private bool penalizeMovement;

		private void Start()
		{
			stopLoop = GetComponent<BehaviorParameters>().BehaviorType == BehaviorType.HeuristicOnly;
			// Keeps only the target's local x and z, with y zero, as the point passed to the
			// landing-accuracy reward.
			targetPosition = new Vector3(targetTransform.localPosition.x, 0, targetTransform.localPosition.z);
        }

		private void Update()
		{
			
		}

		public override void Initialize()
		{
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
			//agent rotation and velocity
			oldPosition = Vector3.zero;
			oldArmVelocity = Vector3.zero;
			oldChestVelocity = Vector3.zero;
			oldSpineVelocity = Vector3.zero;
			oldLowerArmVelocity = Vector3.zero;

			SetResetParameters();
			
			InitializeShuttleWithRandomPosition();
			transform.localPosition = new Vector3(0, 0.9f, -3.5f);
			// Clears the previous episode's hit so it cannot feed the direction reward.
			racket.Initialize();

		}

		private void InitializeShuttleWithFixedPosition(Vector3 fixedPosition)
		{
			shuttle.transform.localPosition = fixedPosition;
			shuttle.Initialize();
		}

		private void InitializeShuttleWithRandomPosition()
		{
			// Samples uniformly within half the spawn area's local scale on each horizontal axis,
			// e.g. a scale x of 4 gives x between -2 and 2.
			float randomX = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
			float randomZ = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
			Vector3 randomOffset = new Vector3(randomX, 0.0f, randomZ);
			shuttle.transform.localPosition = spawnArea.localPosition + randomOffset;
			shuttle.Initialize();
		}

		public void CollectObservationBodyPart(BodyPart bp, VectorSensor sensor)
		{
			//Get velocities in the context of our orientation cube's space
			//Note: You can get these velocities in world space as well but it may not train as well.
			sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.velocity));
			sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.angularVelocity));

			//Get position relative to hips in the context of our orientation cube's space
			sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(bp.rb.position - hips.position));

			// Hips and hands send only the nine velocity and position values; other parts add a
			// rotation quaternion (4) and normalized strength (1), 14 values each.
			if (bp.rb.transform != hips && bp.rb.transform != handL && bp.rb.transform != handR)
			{
				sensor.AddObservation(bp.rb.transform.localRotation);
				sensor.AddObservation(bp.currentStrength / m_JdController.maxJointForceLimit); // current target rotation of joint
			}
		}

		/// <summary>
		/// Sends 68 values: 14 each for chest, spine, right arm and forearm, then shuttle position
		/// and velocity, racket head position and target position, 3 each.
		/// </summary>
		public override void CollectObservations(VectorSensor sensor)
		{
			Dictionary<Transform, BodyPart> bodyParts = m_JdController.bodyPartsDict;

			// Chest, Spine
			CollectObservationBodyPart(bodyParts[chest], sensor);
			CollectObservationBodyPart(bodyParts[spine], sensor);

			//Right Arm
			CollectObservationBodyPart(bodyParts[armR], sensor);
			CollectObservationBodyPart(bodyParts[forearmR], sensor);

			// Ball
			sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(shuttle.transform.position));
			sensor.AddObservation(m_OrientationCube.transform.InverseTransformDirection(shuttle.Rigid.velocity));


			// Racket
			sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(racket.RacketHeadTransform.position));

			// position of target relative to orientation cube
			sensor.AddObservation(m_OrientationCube.transform.InverseTransformPoint(targetTransform.position));
		}

		/// <summary>
		/// Joint Index
		/// 0 - 3 : Chest x, y, z, strength
		/// 3 - 6 : Spine x, y, z, strength
		/// 6 - 9 : Arm x, y, z, strength
		/// 9 - 10 : forearm x, strength
		/// </summary>
		/// <param name="actionBuffers"></param>
		public override void OnActionReceived(ActionBuffers actionBuffers)
		{
			Dictionary<Transform, BodyPart> bodyParts = m_JdController.bodyPartsDict;
			// Starts at -1 so each pre-increment yields the next index from 0; arguments evaluate
			// left to right, giving chest 0-2, spine 3-5, arm 6-8, forearm 9, strengths 10-13, hip
			// force 14-15.
			int i = -1;
			var continuousActions = actionBuffers.ContinuousActions;
			// Chest, Spine
			bodyParts[chest].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
			bodyParts[spine].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
			bodyParts[armR].SetJointTargetRotation(continuousActions[++i], continuousActions[++i], continuousActions[++i]);
			// Right Arm
			bodyParts[forearmR].SetJointTargetRotation(continuousActions[++i], 0, 0);
			bodyParts[chest].SetJointStrength(continuousActions[++i]);
			bodyParts[spine].SetJointStrength(continuousActions[++i]);
			bodyParts[armR].SetJointStrength(continuousActions[++i]);
			bodyParts[forearmR].SetJointStrength(continuousActions[++i]);

			hipRigid.AddForce(continuousActions[++i] * maxTorque, 0, continuousActions[++i] * maxTorque);
		}

		//In the editor, if "Control" mode is chosen this method is called every fixed udpatime step 
		public override void Heuristic(in ActionBuffers actionsOut)
		{
			var continuousActionsOut = actionsOut.ContinuousActions;
			// Fills only the hip-force slots; with LeftShift a full axis becomes 50, and
			// OnActionReceived multiplies by 50 again, giving a force of 2500.
			continuousActionsOut[14] = Input.GetAxis("Horizontal") * (Input.GetKey(KeyCode.LeftShift) ? maxTorque : 1);
			continuousActionsOut[15] = Input.GetAxis("Vertical") * (Input.GetKey(KeyCode.LeftShift) ? maxTorque : 1);
		}

		private void FixedUpdate()
		{
			if (penalizeMovement)
			{
				AddReward(GetPenaltyFromJointMovement());
			}

			//shuttle out of court
			if (shuttle.transform.localPosition.y < 0.0f)
			{
				//hit completion reward
				if (shuttle.Hit)
				{
					var accuracyComponent = 0.5f;
					var velocityComponent = 0.5f * GetRewardFromHitVelocityDirection(racket.HitVelocity);
					// Direction gives 0, 0.5 or 1, so this adds 0.125 to 0.25; an upward, forward
					// hit earns 0.25 * (0.5 + 0.5) = 0.25.
					AddReward(0.25f * (accuracyComponent + velocityComponent));

					// pass net
					if (shuttle.PassNet)
					{
						// add discret reward
						var netPassHeightPenalty = GetPenaltyFromNetPassHeight(shuttle.passNetHeight, 1.70f, false);
						AddReward(0.25f * netPassHeightPenalty);

						// add scaled reward
						if (netPassHeightPenalty == 1)
						{
							// Only a pass at or above 1.70 returns exactly 1; landing 10 units
							// from the target scores exp(-1) ≈ 0.37, adding about 0.18.
							var hitAccuracy = GetRewardFromDistance(shuttle.groundHitPos, targetPosition, DistanceCalcMode.Exponential);
							AddReward(0.5f * hitAccuracy);
						}
					}
				}

				//End current episode
				if (!stopLoop)
				{
					EndEpisode();
				}
			}
		}

		/// <summary>
		/// Linear mode falls from 1 at distance zero to 0 at 0.5 and beyond (0.2 gives 0.6);
		/// exponential mode is exp(-0.01 d²) and never reaches zero.
		/// </summary>
		private float GetRewardFromDistance(Vector3 targetPosition, Vector3 endEffectorPosition, DistanceCalcMode mode = DistanceCalcMode.Linear)
		{
			var distance = Vector3.Distance(targetPosition, endEffectorPosition);
			switch (mode)
			{
				case DistanceCalcMode.Linear:
					if (distance > 0.5f)
					{
						return 0f;
					}
					return (0.5f - distance) * 2f;
				case DistanceCalcMode.Exponential:
					return Mathf.Exp(-0.01f * distance * distance);
				default:
					if (distance > 0.5f)
					{
						return 0f;
					}
					return (0.5f - distance) * 2f;
			}
		}

		private float GetRewardFromRacketVelocity(Vector3 velocity, float maxSpeed)
		{
			return Mathf.Clamp(velocity.magnitude / maxSpeed, 0f, 1f);
		}

		/// <summary>
		/// Awards 0.5 each for upward and forward (+z) components; a motionless racket scores 0.
		/// </summary>
		private float GetRewardFromHitVelocityDirection(Vector3 velocity)
		{
			float returnValue = 0.0f;
			if (velocity.y > 0.0f)
			{
				returnValue += 0.5f;
			}

			if (velocity.z > 0.0f)
			{
				returnValue += 0.5f;
			}
			return returnValue;
		}

		//if height is 0, no reward. If height is lower than zero, give penalty. if height is higher than 1.7f, return 1.
		private float GetPenaltyFromNetPassHeight(float height, float threshold, bool penalized)
		{
			if (height < 0)
			{
				if (penalized)
				{
					return -1f;
				}
				else
				{
					return 0f;
				}
			}
			if (height >= threshold)
			{
				if (penalized)
				{
					return 0f;
				}
				else
				{
					return 1f;
				}
			}
			// Between zero and the threshold the result is linear: with 1.70, a height of 0.85
			// gives 0.5 unpenalized or -0.5 penalized.
			if (penalized)
			{
				return -(1 - (height / threshold));
			}
			else
			{
				return height / threshold;
			}
		}

		//penalize agent for moving joints
		private Vector3 oldPosition;
		private Vector3 oldChestVelocity, oldSpineVelocity, oldArmVelocity, oldLowerArmVelocity;
		/// <summary>
		/// Sums the squared velocity changes of the four driven parts and the squared displacement
		/// of the orientation cube, scaled by -0.001; a chest velocity change of 2 alone costs
		/// -0.004. Each call overwrites the history.
		/// </summary>
		private float GetPenaltyFromJointMovement()
		{
			Dictionary<Transform, BodyPart> bodyParts = m_JdController.bodyPartsDict;

			var chestVelocity = bodyParts[chest].rb.velocity;
			var spineVelocity = bodyParts[spine].rb.velocity;
			var armVelocity = bodyParts[armR].rb.velocity;
			var lowerArmVelocity = bodyParts[forearmR].rb.velocity;
			var orientationPos = m_OrientationCube.transform.localPosition;
			var chestMovement = Vector3.SqrMagnitude(oldChestVelocity - chestVelocity);
			var spineMovement = Vector3.SqrMagnitude(oldSpineVelocity - spineVelocity);
			var armMovement = Vector3.SqrMagnitude(oldArmVelocity - armVelocity);
			var lowerArmMovement = Vector3.SqrMagnitude(oldLowerArmVelocity - lowerArmVelocity);
			// Right after a reset oldPosition is zero, so the first call counts the cube's whole
			// local position squared.
			var effectorMovement = Vector3.SqrMagnitude(oldPosition - orientationPos);
			oldChestVelocity = chestVelocity;
			oldSpineVelocity = spineVelocity;
			oldArmVelocity = armVelocity;
			oldLowerArmVelocity = lowerArmVelocity;
			oldPosition = orientationPos;

			return -0.001f * (chestMovement + spineMovement + armMovement + lowerArmMovement + effectorMovement);
		}

		/// <summary>
		/// Called on Initialize and every episode start, so chest and spine mass is always 8
		/// regardless of the rigidbodies' set values.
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
