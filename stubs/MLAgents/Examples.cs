// Stand-in for the ML-Agents example scripts (Unity.MLAgentsExamples): JointDriveController, BodyPart, OrientationCubeController.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.MLAgentsExamples
{
    public class BodyPart
    {
        public Rigidbody rb;
        public ConfigurableJoint joint;
        public Vector3 startingPos;
        public Quaternion startingRot;
        public float currentStrength;
        public JointDriveController thisJdController;

        public void Reset(BodyPart bp)
        {
            bp.rb.transform.position = bp.startingPos;
            bp.rb.transform.rotation = bp.startingRot;
            bp.rb.velocity = Vector3.zero;
            bp.rb.angularVelocity = Vector3.zero;
        }

        public void SetJointTargetRotation(float x, float y, float z)
        {
            var xRot = Mathf.Lerp(joint.lowAngularXLimit.limit, joint.highAngularXLimit.limit, (x + 1f) * 0.5f);
            var yRot = Mathf.Lerp(-joint.angularYLimit.limit, joint.angularYLimit.limit, (y + 1f) * 0.5f);
            var zRot = Mathf.Lerp(-joint.angularZLimit.limit, joint.angularZLimit.limit, (z + 1f) * 0.5f);
            joint.targetRotation = Quaternion.Euler(xRot, yRot, zRot);
        }

        public void SetJointStrength(float strength)
        {
            currentStrength = (strength + 1f) * 0.5f * thisJdController.maxJointForceLimit;
            // Only maximumForce is set, so the drive's spring and damper stay zero; the ML-Agents
            // version also fills positionSpring and positionDamper from the controller's settings.
            joint.slerpDrive = new JointDrive { maximumForce = currentStrength };
        }
    }

    public class JointDriveController : MonoBehaviour
    {
        public float maxJointForceLimit;
        public Dictionary<Transform, BodyPart> bodyPartsDict = new Dictionary<Transform, BodyPart>();

        public void SetupBodyPart(Transform t)
        {
            bodyPartsDict[t] = new BodyPart
            {
                rb = t.GetComponent<Rigidbody>(),
                joint = t.GetComponent<ConfigurableJoint>(),
                startingPos = t.position,
                startingRot = t.rotation,
                thisJdController = this
            };
        }
    }

    public class OrientationCubeController : MonoBehaviour
    {
        public void UpdateOrientation(Transform rootBP, Transform target)
        {
            transform.position = rootBP.position;
            var direction = target.position - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0f)
            {
                transform.rotation = Quaternion.LookRotation(direction);
            }
        }
    }
}
