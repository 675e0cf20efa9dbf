// The host's part of a Unity scene: builds an environment's objects in code and wires every
// serialized field by its type and name, the way the scene and Unity's serializer would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using Unity.MLAgents;
using Unity.MLAgents.Policies;
using Unity.MLAgentsExamples;
using UnityEngine;
using UnityEngine.Events;

namespace BadmintonExample
{
    /// <summary>
    /// BehaviorType goes to every agent's BehaviorParameters, and Evaluated fills serialized bool
    /// fields named "evaluated".
    /// </summary>
    public class SceneOptions
    {
        public BehaviorType BehaviorType { get; set; } = BehaviorType.Default;
        public bool Evaluated { get; set; }
    }

    /// <summary>
    /// One player's objects. Side, Agent, Cube, SpawnArea and Target are made when the player is
    /// added, while Racket, Joint and BodyParts are created lazily the first time a field resolves
    /// to them.
    /// </summary>
    public class Player
    {
        public GameObject Side;
        public Agent Agent;
        public Component Racket;
        public GameObject Cube;
        public GameObject Joint;
        public GameObject SpawnArea;
        public GameObject Target;
        public readonly Dictionary<string, GameObject> BodyParts = new Dictionary<string, GameObject>();
    }

    /// <summary>
    /// Builds a scene in three stages: the constructor adds tagged trigger boxes under Root, Build
    /// adds players and an optional manager, and Wire then fills every still-default serialized
    /// field by type and name, recursing into the components it hands out.
    /// </summary>
    public class SceneBuilder
    {
        // Environment name: observation size and action count of its agents.
        public static readonly Dictionary<string, (int Observations, int Actions)> Environments = new Dictionary<string, (int, int)>
        {
            // Keys are full type names looked up in the assembly that holds Shuttle, and the pair
            // sets VectorObservationSize and ContinuousActionSize of every agent built for that
            // environment.
            ["Badminton_Shrink.ArmRobotAgent_2d"] = (16, 3),
            ["Badminton_Shrink.ArmRobotAgent_2d_Mirror"] = (16, 3),
            ["Badminton_Shrink.ArmRobotAgent_2d_Distance"] = (17, 3),
            ["Badminton_Shrink.ArmRobotAgent_2d_Variety"] = (19, 3),
            ["Badminton_Shrink.ArmRobotAgent_2d_Multi"] = (20, 3),
            ["Badminton_Shrink.ArmRobotAgent_2d_Multi_Evaluation"] = (20, 4),
            ["Low_Level_Training.To_Court.BadmintonAgent"] = (68, 14),
            ["Low_Level_Training.To_Court_Wrist.BadmintonAgent"] = (96, 19),
            ["Low_Level_Training.Net.BadmintonAgent"] = (68, 14),
            ["Low_Level_Training.Locate_Arm.BadmintonAgent"] = (68, 14),
            ["Low_Level_Training.Target.BadmintonAgent"] = (68, 14),
            ["Low_Level_Training.Rover_Locate_Arm.BadmintonAgent"] = (68, 16),
            ["Low_Level_Training.All_In_One.BadmintonAgent"] = (68, 14),
            ["Low_Level_Training.Hit_Forward.BadmintonAgent"] = (68, 14),
            ["Experiment_Low_Level_Training.BadmintonAgent"] = (68, 14),
            ["Low_Level_Training.Lateral_Move_version3.BadmintonAgent"] = (99, 20),
            ["Low_Level_Training.Lateral_Move_version4.BadmintonAgent"] = (102, 20),
            ["Low_Level_Training.Lateral_Move_version5.BadmintonAgent"] = (96, 16),
            ["Low_Level_Training.Lateral_Move_version9.BadmintonAgent"] = (99, 16),
            ["Low_Level_Training.Lateral_Move_version13.BadmintonAgent"] = (96, 16),
            ["Low_Level_Training.Lateral_Move_version14.BadmintonAgent"] = (99, 16),
            ["Low_Level_Training.Lateral_Move_version15.BadmintonAgent"] = (99, 15),
            ["Low_Level_Training.Lateral_Move.LateralMove.BadmintonAgent"] = (85, 14),
            ["Low_Level_Training.Lateral_Move.Rigid.BadmintonAgent"] = (85, 18),
            ["Low_Level_Training.Translate_version3.BadmintonAgent"] = (99, 15),
            ["Low_Level_Training.Translate_version4.BadmintonAgent"] = (99, 15),
            ["Low_Level_Training.Translate_version9.BadmintonAgent"] = (99, 15),
            ["Low_Level_Training.Lateral_Move_version12.RallyManager"] = (99, 15),
            ["Low_Level_Training.Rally.EnvironmentManager"] = (96, 19),
            ["Low_Level_Training.Rally_Translate.RallyManager"] = (102, 16),
            ["High_Level_Training.Rally_HRL_version1.RallyManager"] = (100, 15),
            ["High_Level_Training.Rally_Translate_Low_Level.RallyManager"] = (99, 16),
            ["Experiment_LocateArm.BadmintonAgent"] = (59, 14),
            ["Experiment_Rover.BadmintonAgent"] = (8, 6),
        };

        private static readonly string[] bodyPartNames =
        {
            "hips", "spine", "chest", "head", "armL", "forearmL", "handL", "armR", "forearmR", "handR", "grip"
        };

        /// <summary>
        /// Each part's position is local to its parent, and a null parent attaches it to the
        /// agent's object. Ignoring rotation, grip sits at (0.25+0.25+0.2+0.05, 0.2+0.25+0.15, 0) =
        /// (0.75, 0.6, 0) from the agent.
        /// </summary>
        private static readonly Dictionary<string, (string Parent, Vector3 Position)> bodyLayout = new Dictionary<string, (string, Vector3)>
        {
            ["hips"] = (null, Vector3.zero),
            ["spine"] = ("hips", new Vector3(0f, 0.2f, 0f)),
            ["chest"] = ("spine", new Vector3(0f, 0.25f, 0f)),
            ["head"] = ("chest", new Vector3(0f, 0.35f, 0f)),
            ["armL"] = ("chest", new Vector3(-0.25f, 0.15f, 0f)),
            ["forearmL"] = ("armL", new Vector3(-0.25f, 0f, 0f)),
            ["handL"] = ("forearmL", new Vector3(-0.25f, 0f, 0f)),
            ["armR"] = ("chest", new Vector3(0.25f, 0.15f, 0f)),
            ["forearmR"] = ("armR", new Vector3(0.25f, 0f, 0f)),
            ["handR"] = ("forearmR", new Vector3(0.2f, 0f, 0f)),
            ["grip"] = ("handR", new Vector3(0.05f, 0f, 0f)),
        };

        // Agents whose shuttle drops in front of them instead of being served from the opponent court.
        private static readonly string[] droppingAgents =
        {
            "Net", "Locate_Arm", "Target", "Rover_Locate_Arm", "All_In_One", "Hit_Forward", "Experiment_Low_Level_Training"
        };

        // Working values for serialized numbers that default to 0.
        private static readonly Dictionary<string, float> numbers = new Dictionary<string, float>
        {
            ["runTimeScale"] = 1f, ["runtimeScale"] = 1f, ["maxSpeed"] = 3f, ["maxVelocity"] = 10f, ["maxMovePower"] = 50f,
            ["playerRange_x"] = 2.5f, ["playerRange_z"] = 1f, ["playerRange_z_front"] = 1f, ["playerRange_z_rear"] = -1f,
            ["targetRange_x"] = 2f, ["targetRange_z_front"] = 1f, ["targetRange_z_rear"] = 5f,
            ["theta_min"] = 20f, ["theta_max"] = 60f, ["phi_range"] = 20f, ["r_min"] = 10f, ["r_max"] = 20f,
            ["coef"] = 0.1f, ["maxJointForce"] = 100f, ["moveSpeed"] = 2f,
        };

        private readonly SceneOptions options;
        /// <summary>
        /// Components already wired are skipped, so shared objects such as the shuttle or manager
        /// are filled once, by the first player that reaches them, and recursion through mutual
        /// references ends.
        /// </summary>
        private readonly HashSet<Component> wired = new HashSet<Component>();
        /// <summary>
        /// Objects are shared by name, so every field with the same name in any component gets the
        /// same object.
        /// </summary>
        private readonly Dictionary<string, GameObject> shared = new Dictionary<string, GameObject>();

        public GameObject Root { get; }
        public GameObject Shuttle { get; private set; }
        public List<Player> Players { get; } = new List<Player>();
        public Component Manager { get; private set; }
        /// <summary>
        /// Built fresh on each call in Players order, so index 0 is always the first player added.
        /// </summary>
        public List<Agent> Agents => Players.Select(p => p.Agent).ToList();

        /// <summary>
        /// The triggers carry the tags that Shuttle's OnTriggerEnter checks. The ground's top lies
        /// at y 0, the opponent court spans z 0 to 6.7, and the tall Net covers y 0 to 10 across
        /// the whole court width.
        /// </summary>
        private SceneBuilder(SceneOptions options)
        {
            this.options = options;
            Root = new GameObject("Environment");
            AddTrigger("Ground", new Vector3(0f, -1f, 0f), new Vector3(40f, 2f, 40f));
            AddTrigger("OpponentCourt", new Vector3(0f, -0.5f, 3.35f), new Vector3(6.1f, 1f, 6.7f));
            AddTrigger("Net", new Vector3(0f, 5f, 0f), new Vector3(6.1f, 10f, 0.02f));
            AddTrigger("CourtNet", new Vector3(0f, 0.775f, 0f), new Vector3(6.1f, 1.55f, 0.02f));
        }

        /// <summary>
        /// Throws unless the name is both a type in the game's assembly and a key of Environments.
        /// </summary>
        public static SceneBuilder Build(string environment, SceneOptions options = null)
        {
            var type = typeof(Shuttle).Assembly.GetType(environment);
            if (type == null || !Environments.ContainsKey(environment))
            {
                throw new ArgumentException($"unknown environment '{environment}'");
            }
            var scene = new SceneBuilder(options ?? new SceneOptions());
            var sizes = Environments[environment];
            // Mirror variants rotate the whole root 180 degrees about y, so both sides and every
            // object placed under Root turn with it.
            if (environment.EndsWith("_Mirror"))
            {
                scene.Root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
            // An agent type gets one player, plus a second of the same type when it declares a
            // serialized "opponent" field. Any other type is treated as a manager and gets two
            // players of the type named by its agent1 or agentPlayer1 field, one of which it must
            // declare.
            if (typeof(Agent).IsAssignableFrom(type))
            {
                scene.AddPlayer(type, sizes);
                if (type.Namespace == "Experiment_LocateArm")
                {
                    // The arm stands where its own episode start puts it, so its body parts start and reset there.
                    scene.Players[0].Agent.transform.localPosition = new Vector3(0f, 0.75f, 0f);
                }
                if (FindField(type, "opponent") != null)
                {
                    scene.AddPlayer(type, sizes);
                }
            }
            else
            {
                var agentType = FindField(type, "agent1")?.FieldType ?? FindField(type, "agentPlayer1").FieldType;
                scene.AddPlayer(agentType, sizes);
                scene.AddPlayer(agentType, sizes);
                // Rally serves start between the net and the other player, high enough to fly over the receiver's resting racket.
                scene.Players[0].SpawnArea.transform.localPosition = new Vector3(0f, 2.1f, 2.2f);
                scene.Players[1].SpawnArea.transform.localPosition = new Vector3(0f, 2.1f, -2.2f);
                // Manager is assigned before any wiring, so Manager-typed fields in the agents
                // already resolve to it.
                scene.Manager = new GameObject(type.Name).AddComponent(type);
                scene.Manager.transform.parent = scene.Root.transform;
            }
            // Agents are wired before the manager, so a component both reach is filled with the
            // agent's player and the manager's later pass skips it.
            foreach (var player in scene.Players)
            {
                scene.Wire(player.Agent, player);
            }
            if (scene.Manager != null)
            {
                scene.Wire(scene.Manager, scene.Players[0]);
            }
            return scene;
        }

        private void AddTrigger(string tag, Vector3 position, Vector3 size)
        {
            var court = Child(Root, tag, position);
            court.tag = tag;
            var box = court.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = true;
        }

        /// <summary>
        /// The local position is set after parenting, so it is relative to the parent, not the
        /// world.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.parent = parent.transform;
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>
        /// Player 0's side faces forward and player 1's is turned 180 degrees, and the body is
        /// placed through the side. For example, a humanoid at (0, 0.9, -3.5) on side 0 lands at
        /// (0, 0.9, 3.5) on side 1.
        /// </summary>
        private void AddPlayer(Type agentType, (int Observations, int Actions) sizes)
        {
            var index = Players.Count;
            var player = new Player { Side = Child(Root, $"Side{index + 1}", Vector3.zero) };
            player.Side.transform.localRotation = Quaternion.Euler(0f, 180f * index, 0f);
            var isArmRobot = agentType.Namespace == "Badminton_Shrink";
            var body = Child(Root, agentType.Name, Vector3.zero);
            body.transform.position = player.Side.transform.TransformPoint(isArmRobot ? new Vector3(0f, 0f, -3f) : new Vector3(0f, 0.9f, -3.5f));
            body.transform.rotation = player.Side.transform.rotation;
            player.Agent = (Agent)body.AddComponent(agentType);
            var parameters = body.AddComponent<BehaviorParameters>();
            parameters.BehaviorType = options.BehaviorType;
            parameters.TeamId = index;
            parameters.VectorObservationSize = sizes.Observations;
            parameters.ContinuousActionSize = sizes.Actions;
            body.AddComponent<JointDriveController>().maxJointForceLimit = 400f;
            player.Cube = Child(body, "OrientationCube", Vector3.zero);
            player.Cube.AddComponent<OrientationCubeController>();
            // Matches on the last namespace segment, for example "Low_Level_Training.Net" gives
            // "Net". Dropping agents get a small spawn box at (0.7, 2.5, -3.2) on either index,
            // while the others get a 2-wide box at z 4 for player 0 or -4 for player 1.
            var dropped = droppingAgents.Contains(agentType.Namespace.Split('.').Last());
            player.SpawnArea = Child(Root, $"SpawnArea{index + 1}", dropped ? new Vector3(0.7f, 2.5f, -3.2f) : new Vector3(0f, 1.5f, index == 0 ? 4f : -4f));
            player.SpawnArea.transform.localScale = dropped ? new Vector3(0.4f, 1f, 0.4f) : new Vector3(2f, 1f, 1f);
            player.Target = Child(Root, $"Target{index + 1}", new Vector3(0f, 0f, index == 0 ? 4f : -4f));
            player.Target.transform.localScale = new Vector3(1f, 0.5f, 1f);
            Players.Add(player);
        }

        /// <summary>
        /// Creates missing ancestors first through the recursive call and caches each part, so
        /// asking for "grip" first builds hips, spine, chest, armR, forearmR, handR and grip in one
        /// go. Every part gets a kinematic Rigidbody and a ConfigurableJoint.
        /// </summary>
        private GameObject BodyPart(Player player, string name)
        {
            if (!player.BodyParts.TryGetValue(name, out var part))
            {
                var layout = bodyLayout[name];
                var parent = layout.Parent == null ? player.Agent.gameObject : BodyPart(player, layout.Parent);
                part = Child(parent, name, layout.Position);
                var rigid = part.AddComponent<Rigidbody>();
                rigid.isKinematic = true;
                part.AddComponent<ConfigurableJoint>();
                player.BodyParts[name] = part;
            }
            return part;
        }

        /// <summary>
        /// One shuttle per scene serves both players. A requested component type is added only
        /// once, so Shuttle and ShuttleManager fields on any component land on the same object.
        /// </summary>
        private Component GetShuttle(Type type)
        {
            if (Shuttle == null)
            {
                Shuttle = Child(Root, "Shuttle", new Vector3(0f, 1.5f, 4f));
                Shuttle.tag = "Shuttle";
                Shuttle.AddComponent<SphereCollider>().radius = 0.05f;
                Shuttle.GetComponent<SphereCollider>().isTrigger = true;
                Shuttle.AddComponent<Rigidbody>();
            }
            return Shuttle.GetComponent(type) ?? Shuttle.AddComponent(type);
        }

        /// <summary>
        /// Arm robots hold the racket on their joint object, humanoids on handR. It is cached per
        /// player, so a later call with another type still returns the first racket component.
        /// </summary>
        private Component GetRacket(Player player, Type type)
        {
            if (player.Racket == null)
            {
                var isArmRobot = type.Namespace == "Badminton_Shrink";
                var holder = isArmRobot ? GetJoint(player) : BodyPart(player, "handR");
                var racket = Child(holder, "Racket", isArmRobot ? new Vector3(0f, 0.3f, 0.2f) : new Vector3(0f, 0f, 0.3f));
                racket.tag = "Racket";
                var box = racket.AddComponent<BoxCollider>();
                box.size = new Vector3(0.3f, 0.3f, 0.3f);
                box.isTrigger = true;
                racket.AddComponent<Rigidbody>().isKinematic = true;
                Child(racket, "RacketHead", new Vector3(0f, 0f, 0.2f));
                // The RacketHead child exists so that a racketHeadTransform field on this racket
                // component finds it through its own transform.
                player.Racket = racket.AddComponent(type);
            }
            return player.Racket;
        }

        private GameObject GetJoint(Player player)
        {
            if (player.Joint == null)
            {
                player.Joint = Child(player.Agent.gameObject, "Joint", new Vector3(0f, 1f, 0f));
                player.Joint.AddComponent<ConfigurableJoint>();
            }
            return player.Joint;
        }

        private GameObject Shared(string name, Type component)
        {
            if (!shared.TryGetValue(name, out var gameObject))
            {
                gameObject = Child(Root, name, Vector3.zero);
                if (component != null)
                {
                    gameObject.AddComponent(component);
                }
                shared[name] = gameObject;
            }
            return gameObject;
        }

        /// <summary>
        /// With a single player this returns that same player, so "opponent" then points at the
        /// agent itself.
        /// </summary>
        private Player Other(Player player) => Players.Count > 1 ? Players[1 - Players.IndexOf(player)] : player;

        /// <summary>
        /// A name ending in 1 picks player 0 and one ending in 2 picks player 1, which needs two
        /// players to exist; any other name keeps the caller's player.
        /// </summary>
        private Player Numbered(string name, Player player)
        {
            if (name.EndsWith("1"))
            {
                return Players[0];
            }
            return name.EndsWith("2") ? Players[1] : player;
        }

        private static FieldInfo FindField(Type type, string name) => SerializedFields(type).FirstOrDefault(f => f.Name == name);

        /// <summary>
        /// Walks from the concrete type up to, but not including, MonoBehaviour. DeclaredOnly stops
        /// fields from being yielded twice, and only public fields or [SerializeField] fields are
        /// kept.
        /// </summary>
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsPublic || field.GetCustomAttribute<SerializeField>() != null)
                    {
                        yield return field;
                    }
                }
            }
        }

        /// <summary>
        /// Only fields still at their default are filled, so values set by initialisers or earlier
        /// wiring stay. A component handed out is wired in turn, a racket with its owning player
        /// and anything else with the current one; Transforms and Agents are not recursed into,
        /// since Build wires each agent itself.
        /// </summary>
        private void Wire(Component component, Player player)
        {
            if (!wired.Add(component))
            {
                return;
            }
            foreach (var field in SerializedFields(component.GetType()))
            {
                var current = field.GetValue(component);
                // Value types compare against a fresh default, so a float with a nonzero
                // initialiser counts as set and is kept.
                var isDefault = current == null || (field.FieldType.IsValueType && current.Equals(Activator.CreateInstance(field.FieldType)));
                if (!isDefault)
                {
                    continue;
                }
                var value = Resolve(component, field, player);
                if (value != null)
                {
                    field.SetValue(component, value);
                    if (value is Component other && !(value is Transform) && !(other is Agent))
                    {
                        Wire(other, Players.FirstOrDefault(p => p.Racket == other) ?? player);
                    }
                }
            }
        }

        /// <summary>
        /// Matches go by type first and then by name, and the order matters: ShuttleManager is
        /// caught by the shuttle check before the later "Manager" suffix check. A null result
        /// leaves the field untouched.
        /// </summary>
        private object Resolve(Component owner, FieldInfo field, Player player)
        {
            var type = field.FieldType;
            var name = field.Name;
            if (type == typeof(Transform))
            {
                return ResolveTransform(owner, name, player);
            }
            if (type == typeof(Rigidbody))
            {
                // hipRigid gets the hips body part; any other Rigidbody field gets the owner's own
                // Rigidbody, if it has one.
                return name == "hipRigid" ? HipRigid(player) : owner.GetComponent<Rigidbody>();
            }
            if (type == typeof(GameObject))
            {
                // localSpace gets the player's spawn area, and any other GameObject field gets a
                // per-name shared object carrying a ParticleSystem.
                return name == "localSpace" ? player.SpawnArea : Shared(name, typeof(ParticleSystem));
            }
            if (type.Name == "Shuttle" || type.Name == "ShuttleManager")
            {
                return GetShuttle(type);
            }
            if (type.Name == "Racket")
            {
                return GetRacket(Numbered(name, player), type);
            }
            if (typeof(Agent).IsAssignableFrom(type))
            {
                return name == "opponent" ? Other(player).Agent : Numbered(name, player).Agent;
            }
            if (type == typeof(DistributionPlot) || type.Name == "ShuttleShooter")
            {
                // One DistributionPlot and one ShuttleShooter are made per scene and shared by
                // every field of that type.
                return Shared(type.Name, type).GetComponent(type);
            }
            if (type == typeof(TextMeshProUGUI))
            {
                // Each text field gets its own new object, not a shared one.
                return Child(Root, name, Vector3.zero).AddComponent<TextMeshProUGUI>();
            }
            if (type == typeof(OrientationCubeController))
            {
                return player.Cube.GetComponent<OrientationCubeController>();
            }
            if (type == typeof(BehaviorParameters) || type.Name == "ArmMotorController")
            {
                return player.Agent.GetComponent(type) ?? player.Agent.gameObject.AddComponent(type);
            }
            if (type == typeof(ConfigurableJoint))
            {
                return GetJoint(player).GetComponent<ConfigurableJoint>();
            }
            // This also catches manager-typed fields in agent-only scenes, where Manager is null
            // and the field stays empty.
            if (type.Name.EndsWith("Manager"))
            {
                return Manager;
            }
            if (type == typeof(UnityEvent) || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(UnityEvent<>)))
            {
                return Activator.CreateInstance(type);
            }
            // Only names in the numbers table get a value; other floats keep 0 or their
            // initialiser.
            if (type == typeof(float))
            {
                return numbers.TryGetValue(name, out var number) ? (object)number : null;
            }
            if (type == typeof(Vector3[]))
            {
                // Every Vector3[] field gets these same three entries, whatever its name.
                return new[] { new Vector3(30f, 0f, 15f), new Vector3(45f, 10f, 20f), new Vector3(20f, -10f, 12f) };
            }
            if (type == typeof(bool))
            {
                // isLeader and IsMyTurn are true only for player 0; other bool names stay at their
                // default.
                return name == "evaluated" ? options.Evaluated
                    : name == "isLeader" || name == "IsMyTurn" ? player == Players[0]
                    : (object)null;
            }
            return null;
        }

        /// <summary>
        /// For agents whose namespace ends in one of these names, the hips become non-kinematic and
        /// gravity-free, so Unity physics moves them by forces and velocity; elsewhere they stay
        /// kinematic.
        /// </summary>
        private Rigidbody HipRigid(Player player)
        {
            var rigid = BodyPart(player, "hips").GetComponent<Rigidbody>();
            var pushed = new[] { "Rigid", "Rover_Locate_Arm", "Experiment_Rover" };
            if (pushed.Any(p => player.Agent.GetType().Namespace.EndsWith(p)))
            {
                rigid.isKinematic = false;
                rigid.useGravity = false;
            }
            return rigid;
        }

        /// <summary>
        /// Body part names are matched first, and any unlisted name falls to the player's target.
        /// racketHeadTransform is found only under the owner itself, so it is null, and the field
        /// left empty, for an owner without that child.
        /// </summary>
        private Transform ResolveTransform(Component owner, string name, Player player)
        {
            if (bodyLayout.ContainsKey(name))
            {
                return BodyPart(player, name).transform;
            }
            switch (name)
            {
                case "originTransform":
                    return player.Side.transform;
                case "racketHeadTransform":
                    return owner.transform.Find("RacketHead");
                case "shuttleTransform":
                    return Shuttle?.transform ?? GetShuttle(typeof(Shuttle)).transform;
                case "jointTransform":
                    return GetJoint(player).transform;
                case "agentTransform1":
                case "agentTransform2":
                    return Numbered(name, player).Agent.transform;
                case "spawnArea":
                case "spawnArea1":
                case "spawnArea2":
                    return Numbered(name, player).SpawnArea.transform;
                case "targetArea":
                    // Shared by every owner, and its position and scale are reapplied each time
                    // the name is resolved.
                    var area = Shared("TargetArea", null);
                    area.transform.localPosition = new Vector3(0.7f, 1.35f, 0.2f);
                    area.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
                    return area.transform;
                default:
                    return player.Target.transform;
            }
        }
    }
}
