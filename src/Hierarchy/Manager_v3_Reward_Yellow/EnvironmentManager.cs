/*
 * Connects two rackets to two agents. When one player's racket hits the shuttle, the opposing
 * agent's episode ends. Each time player one's episode ends, that agent serves a new shuttle from
 * a random position. Pressing Space serves one from player two by hand.
 */
using Unity.MLAgents;
using Unity.MLAgentsExamples;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using UnityEngine;
using TMPro;

namespace Low_Level_Training.Rally
{
    public class EnvironmentManager : MonoBehaviour
    {
        [SerializeField] Racket racketPlayer1;
        [SerializeField] Racket racketPlayer2;
        [SerializeField] BadmintonAgent agentPlayer1;
        [SerializeField] BadmintonAgent agentPlayer2;

        void Start()
        {
            racketPlayer1.OnRacketHit.AddListener(() => agentPlayer2.CallEndEpisode());
            racketPlayer2.OnRacketHit.AddListener(() => agentPlayer1.CallEndEpisode());
            agentPlayer1.OnEpisodeEnded.AddListener(() => agentPlayer1.InitializeShuttleWithRandomPosition());
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space))
                agentPlayer2.InitializeShuttleWithRandomPosition();
        }
    }
}
