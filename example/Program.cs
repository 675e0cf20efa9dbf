// The host: builds an environment's scene and runs it in the stand-in's player loop, printing what happens.
using System;
using System.Globalization;
using System.Linq;
using Unity.MLAgents.Policies;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BadmintonExample
{
    public static class Program
    {
        private const string Usage =
            "usage: dotnet run --project example -- <environment> [episodes] [heuristic|inference] [evaluated]\n" +
            "       [horizontal=<v>] [vertical=<v>] [hold=<Key>] [press=<Key>@<step>] [gamepad=<lx>,<ly>,<rx>,<ry>] [seed=<n>] [steps=<n>]";

        /// <summary>
        /// Parses the arguments, builds the named environment, then ticks the player loop one step
        /// at a time until the first agent has finished the requested number of episodes or the
        /// step cap is hit, printing each finished episode as it appears.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0 || !SceneBuilder.Environments.ContainsKey(args[0]))
            {
                Console.WriteLine(Usage);
                Console.WriteLine("environments:");
                foreach (var name in SceneBuilder.Environments.Keys)
                {
                    Console.WriteLine($"  {name}");
                }
                // No arguments just lists the environments and exits with 0, while an unknown
                // environment name exits with 1 after the same listing.
                return args.Length == 0 ? 0 : 1;
            }

            // The episode count comes only from the second argument and only if it parses as an
            // integer; otherwise it is 3, so "heuristic" in second place gives 3 episodes and is
            // still read as an option below.
            var episodes = args.Length > 1 && int.TryParse(args[1], out var n) ? n : 3;
            var options = new SceneOptions();
            var seed = 0;
            var maxSteps = 20000;
            // Step -1 never matches the loop counter, which starts at 1, so with no press option
            // no key is ever pressed.
            var press = (Key: KeyCode.None, Step: -1);
            PlayerLoop.Reset();
            // Skip(1) keeps the environment name out of the options, and an unmatched argument
            // such as the episode count falls through every case and is ignored; Split with a
            // limit of 2 keeps any later '=' inside the value.
            foreach (var arg in args.Skip(1))
            {
                var parts = arg.Split('=', 2);
                var value = parts.Length > 1 ? parts[1] : "";
                switch (parts[0])
                {
                    case "heuristic":
                        options.BehaviorType = BehaviorType.HeuristicOnly;
                        break;
                    case "inference":
                        options.BehaviorType = BehaviorType.InferenceOnly;
                        break;
                    case "evaluated":
                        options.Evaluated = true;
                        break;
                    case "horizontal":
                        Input.SetAxis("Horizontal", Number(value));
                        break;
                    case "vertical":
                        Input.SetAxis("Vertical", Number(value));
                        break;
                    case "hold":
                        Input.SetKey(Enum.Parse<KeyCode>(value), true);
                        break;
                    case "press":
                        var at = value.Split('@');
                        // For example "press=Space@5" presses Space on step 5, and "press=Space"
                        // presses it on step 1; a name that is not a KeyCode makes Enum.Parse
                        // throw.
                        press = (Enum.Parse<KeyCode>(at[0]), at.Length > 1 ? int.Parse(at[1]) : 1);
                        break;
                    case "gamepad":
                        // The value needs four comma-separated numbers, left stick x,y then right
                        // stick x,y; fewer makes the indexing below throw.
                        var sticks = value.Split(',').Select(Number).ToArray();
                        Gamepad.current = new Gamepad();
                        Gamepad.current.leftStick.Value = new Vector2(sticks[0], sticks[1]);
                        Gamepad.current.rightStick.Value = new Vector2(sticks[2], sticks[3]);
                        break;
                    case "seed":
                        seed = int.Parse(value);
                        break;
                    case "steps":
                        maxSteps = int.Parse(value);
                        break;
                }
            }
            // Seeded after parsing and before the scene is built, so every later random draw,
            // including the random actions of non-heuristic agents, repeats for the same seed.
            UnityEngine.Random.InitState(seed);

            var scene = SceneBuilder.Build(args[0], options);
            var agent = scene.Agents[0];
            var expected = SceneBuilder.Environments[args[0]];
            Console.WriteLine($"environment {args[0]}: {scene.Agents.Count} agent(s), behaviour {options.BehaviorType}, seed {seed}");
            var printed = 0;
            // Only the first agent's episode count ends the run; other agents are reported but
            // never waited for.
            for (var step = 1; step <= maxSteps && agent.Episodes.Count < episodes; step++)
            {
                // The key is held down for exactly the tick of its step and released right after,
                // so the agent sees a single-step press.
                if (step == press.Step)
                {
                    Input.SetKey(press.Key, true);
                }
                PlayerLoop.Tick();
                Input.SetKey(press.Key, false);
                if (step == 1)
                {
                    // Compares the observation count the agent actually collected on its first
                    // step with the table entry, so a wrong size shows up at once.
                    Console.WriteLine($"observation size: {agent.LastObservations.Length} (expected {expected.Observations}), actions: {agent.LastActions.Length}");
                }
                if (step == 1 && options.BehaviorType == BehaviorType.HeuristicOnly)
                {
                    Console.WriteLine($"heuristic actions: [{string.Join(", ", agent.LastActions.Select(a => a.ToString("0.##", CultureInfo.InvariantCulture)))}]");
                }
                // printed persists across steps, so each episode is printed once, on the tick that
                // adds it; other agents' rewards appear only if they have an episode at the same
                // index.
                for (; printed < agent.Episodes.Count; printed++)
                {
                    var result = agent.Episodes[printed];
                    var others = string.Concat(scene.Agents.Skip(1).Select(a => a.Episodes.Count > printed ? $", other agent reward {a.Episodes[printed].Reward:0.####}" : ""));
                    Console.WriteLine($"episode {printed + 1}: steps {result.Steps}, reward {result.Reward:0.####}{others}");
                }
            }
            if (agent.Episodes.Count < episodes)
            {
                Console.WriteLine($"step cap of {maxSteps} reached after {agent.Episodes.Count} episode(s)");
            }
            return 0;
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same whatever the machine's locale.
        /// </summary>
        private static float Number(string value) => float.Parse(value, CultureInfo.InvariantCulture);
    }
}
