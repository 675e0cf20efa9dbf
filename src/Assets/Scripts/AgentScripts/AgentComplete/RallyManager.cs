/*
 * Coordinates a rally between two agents and tracks which racket must hit next and how many
 * alternating hits have counted. When the shuttle drops below local height 0, it rewards both
 * agents with that count, ends both episodes and relaunches the shuttle. Racket raises RallyLength
 * and calls TakeTurns only when the hitting racket is CurrentRacket, so repeated hits by one side
 * add nothing.
 */
using UnityEngine;

namespace Low_Level_Training.Rally_Translate
{
    public class RallyManager : MonoBehaviour
    {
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
        /// <summary>
        /// The racket whose hit counts next; racket1 opens every rally.
        /// </summary>
        public Racket CurrentRacket { get; set; }

        public int RallyLength { get; set; }

        [SerializeField]
        private Transform spawnArea;
        [SerializeField]
        private Shuttle shuttle;

        [SerializeField]
        private float runtimeScale;

        public bool IsAgent1Responsible { get; set; }

        void Start()
        {
            InitializeShuttleWithRandomPosition();

            this.CurrentRacket = this.racket1;

            // Sets the global time scale for the whole simulation.
            Time.timeScale = runtimeScale;
        }


        //Update Agents according to hit - should be called after hit 
        public void TakeTurns()
        {
            //check racket on hit and set next responsible racket
            if(this.CurrentRacket == this.racket1)
            {
                this.CurrentRacket = this.racket2;
            }
            else
            {
                this.CurrentRacket = this.racket1;
            }
        }


        // Update is called once per frame
        void Update()
        {
            // Both agents get the same reward, equal to the count: three counted hits give each
            // +3, and a rally with no counted hit gives 0.
            if (this.shuttle.transform.localPosition.y < 0f)   //shuttle hit the ground
            {
                //add reward to both agents
                this.agent1.AddReward(this.RallyLength);
                this.agent2.AddReward(this.RallyLength);

                //end both episodes, because the overall episode is over now
                this.agent1.EndEpisode();
                this.agent2.EndEpisode();

                // Reset before relaunching, so the next rally starts at 0 with racket1 to play.
                this.RallyLength = 0;
                this.CurrentRacket = this.racket1;
                InitializeShuttleWithRandomPosition();
            }
        }

        public Transform GetOpponentAgent(int teamId)
        {
            // Team 0 maps to the second agent's transform; any other id returns the first.
            if(teamId == 0)
            {
                return agentTransform2;
            }
            return agentTransform1;
        }



        private void InitializeShuttleWithRandomPosition()
        {
            float x = Random.Range(-spawnArea.localScale.x * 0.5f, spawnArea.localScale.x * 0.5f);
            float z = Random.Range(-spawnArea.localScale.z * 0.5f, spawnArea.localScale.z * 0.5f);
            Vector3 randomPosition = new Vector3(x, 0, z);
            shuttle.transform.localPosition = spawnArea.localPosition + randomPosition;

            shuttle.Initialize();

            float randomDegree = Random.Range(-0.5f, 0.5f);
            float randomDegree_y = Random.Range(1f, 3f);
            Vector3 hitDirCurve = new Vector3(randomDegree, randomDegree_y, -3f).normalized;


            // Unlike BadmintonAgent's launch, the direction is passed as built, with no conversion
            // from the parent's frame; the speed is 15.
            shuttle.ShootOnStart(hitDirCurve * 15f);
        }
    }
}
