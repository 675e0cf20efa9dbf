using System;
using System.Collections.Generic;
using BadmintonExample;
using Unity.MLAgents;
using Unity.MLAgents.Policies;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BadmintonTests
{
    // A scene built by the example's builder and run in the stand-in's loop, seeded.
    public class TestScene
    {
        public TestScene(string environment, BehaviorType behaviour = BehaviorType.Default, bool evaluated = false, int seed = 1)
        {
            // PlayerLoop, Random and Debug.Logged are shared statics, so tests run one at a time
            // and each scene resets them before building.
            PlayerLoop.Reset();
            // The fixed seed makes spawn positions repeat between runs.
            UnityEngine.Random.InitState(seed);
            Debug.Logged = Log.Add;
            Scene = SceneBuilder.Build(environment, new SceneOptions { BehaviorType = behaviour, Evaluated = evaluated });
        }

        public SceneBuilder Scene { get; }
        public List<string> Log { get; } = new List<string>();
        public Agent Agent => Scene.Agents[0];
        public Transform Shuttle => Scene.Shuttle.transform;
        public Rigidbody ShuttleRigid => Scene.Shuttle.GetComponent<Rigidbody>();

        public void Tick(int count = 1)
        {
            for (var i = 0; i < count; i++)
            {
                PlayerLoop.Tick();
            }
        }

        public void RunUntil(Func<bool> condition, string what, int maxTicks = 3000)
        {
            for (var i = 0; i < maxTicks && !condition(); i++)
            {
                PlayerLoop.Tick();
            }
            // The condition is checked again so that one met on the last allowed tick still
            // passes.
            if (!condition())
            {
                throw new XunitException($"never happened: {what}");
            }
        }

        // Swings a player's racket through the shuttle's path for one step with the given velocity: the racket
        // is placed where the shuttle will be after the step, then goes back to the hand, still.
        public void Swing(int player, Vector3 swing)
        {
            var racket = Scene.Players[player].Racket;
            var rigid = racket.GetComponent<Rigidbody>();
            var held = racket.transform.localPosition;
            // Putting the racket at the shuttle's next position (position + velocity × step) makes
            // them overlap during the step.
            racket.transform.position = Shuttle.position + ShuttleRigid.velocity * Time.fixedDeltaTime;
            rigid.velocity = swing;
            PlayerLoop.Tick();
            // The racket is restored after the tick so only that one step sees the swing.
            racket.transform.localPosition = held;
            rigid.velocity = Vector3.zero;
        }

        // Runs until the agent's current episode ends, calling observe before every step;
        // returns the reward the ending step gave.
        public float RunToEpisodeEnd(Agent agent, Action observe = null, int maxTicks = 3000)
        {
            // This is the index the ending episode will be recorded at.
            var ended = agent.Episodes.Count;
            for (var i = 0; i < maxTicks; i++)
            {
                observe?.Invoke();
                var before = agent.GetCumulativeReward();
                PlayerLoop.Tick();
                if (agent.Episodes.Count > ended)
                {
                    // Subtracting the reward collected so far leaves the ending step's share. For
                    // example, 0.3 before and 1.3 recorded returns 1.
                    return agent.Episodes[ended].Reward - before;
                }
            }
            throw new XunitException("the episode never ended");
        }
    }
}
