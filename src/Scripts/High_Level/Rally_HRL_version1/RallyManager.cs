/*
 * Runs a two-agent rally. Each racket hit adds one to the shared rally count and gives the other
 * racket the turn. When the shuttle falls below world y 0, both agents get the count as reward and
 * their episodes end. The counters are then reset, racket 1 serves and the shuttle respawns.
 */
using UnityEngine;

namespace High_Level_Training.Rally_HRL_version1
{
	public class RallyManager : MonoBehaviour
	{
		[SerializeField]
		private Transform shuttleTransform;
		[SerializeField]
		private BadmintonAgent agent1;
		[SerializeField]
		private BadmintonAgent agent2;
		[SerializeField]
		private Transform agentTransform1;
		[SerializeField]
		private Transform agentTransform2;
		[SerializeField]
		private Racket racket1;
		[SerializeField]
		private Racket racket2;
		[SerializeField]
		private float runTimeScale;
		private float rallyLength;
		private int episodeLength;

		private void Start()
		{
			racket1.OnHit.AddListener(() =>
			{
				rallyLength++;
			});

			racket1.OnHit.AddListener(() =>
			{
				racket2.IsMyTurn = true;
			});

			racket2.OnHit.AddListener(() =>
			{
				rallyLength++;
			});

			racket2.OnHit.AddListener(() =>
			{
				racket1.IsMyTurn = true;
			});

			agent1.SetOpponent(agentTransform2);
			agent2.SetOpponent(agentTransform1);
			Time.timeScale = runTimeScale;
			agent1.EndEpisode();
			agent2.EndEpisode();
		}

		private void Update()
		{
			if(shuttleTransform.position.y < 0)
			{
				// give reward to each agent
				agent1.AddReward(rallyLength);
				agent2.AddReward(rallyLength);

				// episodeLength counts finished rallies from 0, so the length is logged at rallies
				// 0, 10, 20 and so on.
				if (episodeLength % 10 == 0)
				{
					Debug.Log($"RallyLength : {rallyLength}");
				}

				if (agent1.GetCumulativeReward() > 10f)
				{
					Debug.Log($"agent 1 got big reward of {agent1.GetCumulativeReward()}");
					Debug.Log($"rally length is {rallyLength}");
				}
				agent1.EndEpisode();
				agent2.EndEpisode();
				rallyLength = 0;

				// Racket 1 always serves the next rally.
				racket1.IsMyTurn = true;
				racket2.IsMyTurn = false;

				agent1.InitializeShuttleWithRandomPosition();
				episodeLength++;
			}
		}
	}
}
