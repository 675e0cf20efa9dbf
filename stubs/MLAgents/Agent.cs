// Stand-in for ML-Agents (Unity.MLAgents): the Agent's reward and episode bookkeeping, sensors, actions, behaviour parameters.
using System.Collections.Generic;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;
using UnityEngine;

namespace Unity.MLAgents
{
    public struct EpisodeResult
    {
        public int Steps;
        public float Reward;
    }

    public abstract class Agent : MonoBehaviour
    {
        private float cumulativeReward;
        private bool episodeStarted;

        public int StepCount { get; private set; }
        /// <summary>
        /// Episodes, LastObservations and LastActions are additions of this stub; ML-Agents' Agent
        /// has no such members.
        /// </summary>
        public List<EpisodeResult> Episodes { get; } = new List<EpisodeResult>();
        public float[] LastObservations { get; private set; }
        public float[] LastActions { get; private set; }

        public virtual void Initialize()
        {
        }

        public virtual void OnEpisodeBegin()
        {
        }

        public virtual void CollectObservations(VectorSensor sensor)
        {
        }

        public virtual void OnActionReceived(ActionBuffers actions)
        {
        }

        public virtual void Heuristic(in ActionBuffers actionsOut)
        {
        }

        public void AddReward(float increment) => cumulativeReward += increment;

        public float GetCumulativeReward() => cumulativeReward;

        public void EndEpisode()
        {
            Episodes.Add(new EpisodeResult { Steps = StepCount, Reward = cumulativeReward });
            cumulativeReward = 0f;
            StepCount = 0;
            episodeStarted = true;
            OnEpisodeBegin();
        }

        internal void Step()
        {
            if (!episodeStarted)
            {
                episodeStarted = true;
                OnEpisodeBegin();
            }
            var sensor = new VectorSensor();
            CollectObservations(sensor);
            LastObservations = sensor.Observations.ToArray();

            var parameters = GetComponent<BehaviorParameters>();
            // Any behaviour type other than HeuristicOnly draws uniform random actions in [-1, 1]
            // here, whereas ML-Agents runs a trained model or an external trainer.
            var actions = new ActionBuffers(new float[parameters.ContinuousActionSize]);
            if (parameters.BehaviorType == BehaviorType.HeuristicOnly)
            {
                Heuristic(in actions);
            }
            else
            {
                var continuous = actions.ContinuousActions;
                for (var i = 0; i < continuous.Length; i++)
                {
                    continuous[i] = Random.Range(-1f, 1f);
                }
            }
            LastActions = actions.ContinuousActions.Array;
            StepCount++;
            OnActionReceived(actions);
        }
    }
}

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        public List<float> Observations { get; } = new List<float>();

        public void AddObservation(float observation) => Observations.Add(observation);

        public void AddObservation(int observation) => Observations.Add(observation);

        public void AddObservation(Vector3 observation)
        {
            Observations.Add(observation.x);
            Observations.Add(observation.y);
            Observations.Add(observation.z);
        }

        public void AddObservation(Quaternion observation)
        {
            Observations.Add(observation.x);
            Observations.Add(observation.y);
            Observations.Add(observation.z);
            Observations.Add(observation.w);
        }
    }
}

namespace Unity.MLAgents.Actuators
{
    public struct ActionSegment<T>
    {
        public ActionSegment(T[] array)
        {
            Array = array;
        }

        public T[] Array { get; }
        public int Length => Array.Length;

        public T this[int index]
        {
            get => Array[index];
            set => Array[index] = value;
        }
    }

    public struct ActionBuffers
    {
        public ActionBuffers(float[] continuousActions)
        {
            ContinuousActions = new ActionSegment<float>(continuousActions);
        }

        public ActionSegment<float> ContinuousActions { get; }
    }
}

namespace Unity.MLAgents.Policies
{
    public enum BehaviorType
    {
        Default,
        HeuristicOnly,
        InferenceOnly
    }

    public class BehaviorParameters : MonoBehaviour
    {
        public BehaviorType BehaviorType { get; set; }
        public int TeamId { get; set; }
        public int VectorObservationSize { get; set; }
        public int ContinuousActionSize { get; set; }
    }
}
