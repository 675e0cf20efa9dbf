/*
 * Referees a two-agent rally with one shared shuttle. Start serves toward a random side and
 * applies runtimeScale to Time.timeScale. Racket hits set CurrentRacket, so it names the last
 * racket to touch the shuttle. Once the shuttle's local height drops below 0, the agent owning
 * CurrentRacket gets the low-level reward, both episodes end together and a new serve begins.
 * CurrentRacket is set to racket1 only in Start, so across rallies it keeps the last hitter.
 */
using System;
using Badminton.Utility;
using UnityEngine;

namespace High_Level_Training.Rally_Translate_Low_Level
{
    public class RallyManager : MonoBehaviour
    {
        [SerializeField] private BadmintonAgent agent1;
        [SerializeField] private BadmintonAgent agent2;
        
        [SerializeField] private Transform agentTransform1;
        [SerializeField] private Transform agentTransform2;
        
        [SerializeField] private Racket racket1;
        [SerializeField] private Racket racket2;
        
        [SerializeField] private Transform spawnArea1;
        [SerializeField] private Transform spawnArea2;
        [SerializeField] private Shuttle shuttle;
        
        public Racket CurrentRacket { get; set; }
        public int RallyLength { get; set; }
        
        [SerializeField] private float runtimeScale;
        public bool IsAgent1Responsible { get; set; }
        
        // Start is called before the first frame update
        void Start()
        {
            // Integer Range excludes its upper bound, so this picks 0 or 1 with equal chance.
            var rand = UnityEngine.Random.Range(0, 2);
            InitializeShuttleWithRandomPosition(rand);
            
            CurrentRacket = racket1;
            Time.timeScale = runtimeScale;
        }

        /// <summary>
        /// Swaps between the two rackets; any other value, including null, becomes racket1.
        /// </summary>
        public void TakeTurns()
        {
            if (CurrentRacket == racket1)
            {
                CurrentRacket = racket2; 
            }
            else
            {
                CurrentRacket = racket1; 
            }
        }
        
        private void Update()
        {
            // Checked every frame. The reward is credited before EndEpisode, so it counts toward
            // the episode that is closing.
            if (shuttle.transform.localPosition.y < 0)
            {
                var reward = GetLowLevelReward();
                (CurrentRacket == racket1 ? agent1 : agent2).AddReward(reward);
                
                agent1.EndEpisode();
                agent2.EndEpisode();

                var rand = UnityEngine.Random.Range(0, 2);
                InitializeShuttleWithRandomPosition(rand);
            }
        }

        /// <summary>
        /// Team 0 gets agentTransform2; every other id gets agentTransform1.
        /// </summary>
        public Transform GetOpponentAgent(int teamId)
        {
            if (teamId == 0)
            {
                return agentTransform2;
            }
            else
            {
                return agentTransform1;
            }
        }
        /// <summary>
        /// For id 0 it serves from spawnArea1 in agent1's frame, otherwise from spawnArea2 in
        /// agent2's frame. The random offset, within half the area's local scale, is rotated by
        /// that agent's origin into world space and added to the area's world position. The launch
        /// direction (x in [-0.5, 0.5], y in [1, 3], z -3, normalized) is built in the same origin
        /// axes, so every serve is aimed alike relative to the agent it targets, at speed 15.
        /// </summary>
        private void InitializeShuttleWithRandomPosition(int playerid)
        {
            if (playerid == 0)
            {
                float x = UnityEngine.Random.Range(-spawnArea1.localScale.x * 0.5f, spawnArea1.localScale.x * 0.5f);
                float z = UnityEngine.Random.Range(-spawnArea1.localScale.z * 0.5f, spawnArea1.localScale.z * 0.5f);
            
                Vector3 offset = new Vector3(x, 0, z); 
            
                shuttle.transform.position = spawnArea1.position + agent1.OriginTransform.TransformDirection(offset);
                shuttle.Initialize();
                
                float shootDirection_x = UnityEngine.Random.Range(-0.5f, 0.5f);
                float shootDirection_y = UnityEngine.Random.Range(1f, 3f); 
            
                Vector3 shootDirection = agent1.OriginTransform.TransformDirection(new Vector3(shootDirection_x, shootDirection_y, -3).normalized);
                shuttle.ShootOnStart(shootDirection * 15f);   
            }
            else
            {
                float x = UnityEngine.Random.Range(-spawnArea2.localScale.x * 0.5f, spawnArea2.localScale.x * 0.5f);
                float z = UnityEngine.Random.Range(-spawnArea2.localScale.z * 0.5f, spawnArea2.localScale.z * 0.5f);
            
                Vector3 offset = new Vector3(x, 0, z);
                
                Debug.Log($"spawnArea2.localPosition = {spawnArea2.localPosition}");
                Debug.Log($"transformed : {agent2.OriginTransform.TransformPoint(spawnArea2.localPosition + offset)}");
            
                shuttle.transform.position = spawnArea2.position + agent2.OriginTransform.TransformDirection(offset);
                shuttle.Initialize();
                
                float shootDirection_x = UnityEngine.Random.Range(-0.5f, 0.5f);
                float shootDirection_y = UnityEngine.Random.Range(1f, 3f); 
            
                Vector3 shootDirection = agent2.OriginTransform.TransformDirection(new Vector3(shootDirection_x, shootDirection_y, -3).normalized);
                
                shuttle.ShootOnStart(shootDirection * 15f); 
            }
        }

        /// <summary>
        /// Gives 0.25 for any hit, plus 0.25 times RewardCalculator's score for the racket's hit
        /// velocity, plus 0.5 when a hit shuttle reached the opponent court; without a hit the
        /// reward is 0.
        /// </summary>
        private float GetLowLevelReward()
        {
            float reward1 = 0f;
            float reward2 = 0f;
            float reward3 = 0f;
            
            if (shuttle.Hit == true)
            {
                reward1 = 0.25f;
                reward2 = 0.25f * RewardCalculator.GetRewardFromHitVelocityDirection(CurrentRacket.HitVelocity);
                if (shuttle.ReachOpponentCourt == true)
                {
                    reward3 = 0.5f;
                }
            }

            return reward1 + reward2 + reward3;
        }
    }
}
