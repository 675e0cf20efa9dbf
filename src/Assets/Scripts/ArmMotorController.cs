/*
 * Drives one ConfigurableJoint and moves its own object. Inputs in [-1, 1] scale the joint's
 * angular limits into a target rotation and map to a drive force from 0 to maxJointForce, and
 * TranslateMove shifts the object at moveSpeed per second; the joint field must be set before any
 * call.
 */
using UnityEngine;

namespace Badminton_Shrink
{
    public class ArmMotorController : MonoBehaviour
    {
        [SerializeField] private Racket racket;
        [SerializeField] private Transform jointTransform;
        [SerializeField] private ConfigurableJoint joint;
        [SerializeField] private float maxJointForce;
        [SerializeField] private float moveSpeed;

        public Racket Racket { get { return racket; } }
        public Transform JointTransform { get { return jointTransform; } }

        public void SetJointRotation(float x, float y, float z)
        {
            joint.targetRotation = Quaternion.Euler(x * joint.highAngularXLimit.limit, y * joint.angularYLimit.limit, z * joint.angularZLimit.limit);
        }

        public void SetJointForce(float force)
        {
            var drive = joint.slerpDrive;
            // Maps -1 to 0, 0 to half and 1 to the full force; with maxJointForce 100, an input of
            // 0.5 gives 75.
            drive.maximumForce = (force + 1f) * 0.5f * maxJointForce;
            joint.slerpDrive = drive;
        }

        public void TranslateMove(float x, float z)
        {
            transform.Translate(x * moveSpeed * Time.deltaTime, 0f, z * moveSpeed * Time.deltaTime);
        }
    }
}
