/*
 * Gives a launched body a decelerating flight. ShootOnStart sets the velocity and opens a 0.6 s
 * window in which Update rescales the speed linearly from the launch speed down to 40% of it,
 * keeping the current direction; after that, physics alone acts.
 */
using UnityEngine;

public class ShuttleBehaviour_Test : MonoBehaviour
{
    [SerializeField]
    private Rigidbody rigid;

    private const float ratio = 0.4f;
    private const float slowTime = 0.6f;

    private float initialSpeed;
    /// <summary>
    /// Starting at slowTime keeps Update idle until a launch resets it.
    /// </summary>
    private float flyTime = slowTime;

    public Rigidbody Rigid
    {
        get { return rigid; }
    }

    public float InitialSpeed
    {
        get { return initialSpeed; }
        set
        {
            initialSpeed = value;
            flyTime = 0f;
        }
    }

    private void Update()
    {
        if (flyTime >= slowTime)
        {
            return;
        }

        flyTime += Time.deltaTime;
        rigid.velocity = GetSpeed(Mathf.Min(flyTime, slowTime), InitialSpeed) * rigid.velocity.normalized;
    }

    private float GetSpeed(float t, float initialSpeed)
    {
        // With an initial speed of 10: at t 0.3 the speed is -(6/0.6)*0.3 + 10 = 7, and at 0.6 it
        // is 4.
        return -((initialSpeed - ratio * initialSpeed) / slowTime) * t + initialSpeed;
    }

    public void ShootOnStart(Vector3 startVelocity)
    {
        rigid.velocity = startVelocity;
        InitialSpeed = startVelocity.magnitude;
    }
}
