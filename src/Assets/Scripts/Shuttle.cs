/*
 * Adds rally flags, set by trigger contacts, to the slowing flight: racket hit, opponent court
 * reached, ground landing position and the height of the first net crossing. Initialize zeroes the
 * velocity and every flag and must run before each new serve, since the trigger handler only ever
 * sets them.
 */
using UnityEngine;

public class Shuttle : ShuttleBehaviour_Test
{
    public bool Hit { get; set; }
    public bool ReachOpponentCourt { get; private set; }
    public bool PassNet { get; private set; }
    public Vector3 groundHitPos { get; private set; }
    public float passNetHeight { get; private set; }

    public void Initialize()
    {
        Rigid.velocity = Vector3.zero;
        Hit = false;
        ReachOpponentCourt = false;
        PassNet = false;
        groundHitPos = Vector3.zero;
        passNetHeight = 0f;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Racket"))
        {
            Hit = true;
        }
        if (other.CompareTag("OpponentCourt"))
        {
            ReachOpponentCourt = true;
        }
        if (other.CompareTag("Ground"))
        {
            groundHitPos = transform.localPosition;
        }
        if (other.CompareTag("Net") && !PassNet)
        {
            PassNet = true;
            passNetHeight = transform.position.y;
        }
    }
}
