/*
 * Runs a two-agent rally loop. Each racket hit adds one to a shared rally count. When the shuttle
 * falls below height zero, both agents get that count as reward and end their episodes, and agent1
 * puts the shuttle back at a random position. Start wires the hit listeners and each agent's
 * opponent before Update's reset logic runs.
 */
using UnityEngine;

namespace Low_Level_Training.Lateral_Move_version12
{
    public class RallyManager : MonoBehaviour
    {
        [SerializeField] private Transform shuttleTransform;
        [SerializeField] private BadmintonAgent agent1;
        [SerializeField] private BadmintonAgent agent2;
        [SerializeField] private Transform agentTransform1;
        [SerializeField] private Transform agentTransform2;
        [SerializeField] private Racket racket1;
        [SerializeField] private Racket racket2;


        [SerializeField] private float runTimeScale;

        /// <summary>
        /// Counts hits by either racket since the last reset; three hits give each agent a reward
        /// of 3.
        /// </summary>
        private float rallyLength = 0f;
        private int episodeLength = 0;

        private void Start()
        {
            racket1.OnHit.AddListener(() =>
            {
                rallyLength += 1f;
            });

            racket2.OnHit.AddListener(() =>
            {
                rallyLength += 1f;
            });

            agent1.SetOpponent(agentTransform2);
            agent2.SetOpponent(agentTransform1);

            // Sets Unity's global time scale, so the Inspector value speeds up or slows down the
            // whole simulation.
            Time.timeScale = runTimeScale;

            Debug.Log(string.Format("Time Scale : {0}", Time.timeScale));
        }

        void Update()
        {
            if (shuttleTransform.position.y < 0)
            {
                agent1.AddReward(rallyLength);
                agent2.AddReward(rallyLength);

                // episodeLength counts resets and is incremented after this check, so logging
                // happens on resets 0, 10, 20 and so on.
                if (episodeLength % 10 == 0)
                {
                    Debug.Log(string.Format("RallyLength : {0}", rallyLength));
                }
                
                if(agent1.GetCumulativeReward() > 10f)
                {
                    Debug.Log(string.Format("agent 1 got big reward of {0}", agent1.GetCumulativeReward()));
                    Debug.Log(string.Format("rally length is {0}", rallyLength));
                }                

                agent1.EndEpisode();
                agent2.EndEpisode();

                // Cleared before the shuttle is re-placed, so hits in the next rally count from
                // zero.
                rallyLength = 0f;

                agent1.InitializeShuttleWithRandomPosition();

                episodeLength++;
            }
        }
    }
}
