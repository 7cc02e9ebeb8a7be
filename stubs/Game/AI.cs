// Stand-in for the game's computer player (namespace DiceKingdoms.Game): AIPlay reads its build
// orders - from the custom file when there is one, else from the game's own text - and samples one
// for a civilization and strategy by weight. The build-order text: blocks of
//   civilization=N weight=N strategy=S name=x [ technologies [ ... ] buildings [ ... ] ]
// Not the game's code or its orders: plain ones doing that work.
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using DiceKingdoms.Interface;
using UnityEngine;
using AIStrategy = DiceKingdoms.Game.Player.AIState.AIStrategy;

namespace DiceKingdoms.Game
{
    public class BuildOrder : Il2CppSystem.Object
    {
        public Civilization civilization;
        public int weight;
        public AIStrategy strategy;
        public string name;
        public List<TechnologyName> technologies = new();
        public List<BuildingType> buildings = new();

        public BuildOrder() { }
        public BuildOrder(IntPtr pointer) : base(pointer) { }
    }

    public class AIPlay : MonoBehaviour
    {
        private static readonly Regex Block = new(
            @"civilization=(\w+)\s+weight=(\d+)\s+strategy=(\w+)\s+name=(\w+)\s*\[\s*technologies\s*\[([^]]*)\]\s*buildings\s*\[([^]]*)\]\s*\]");

        /// <summary>The game's own build orders: two per civilization.</summary>
        public static string BuiltInBuildOrders { get; } = MakeBuiltIn();

        private static string MakeBuiltIn()
        {
            var text = new StringBuilder();
            for (int civ = 0; civ < 5; civ++)
            {
                text.Append($"civilization={civ} weight=5 strategy=MILITARY name=army{civ} [\n technologies [\n Warfare Archery Fortification UpgradeGuardTower\n ]\n")
                    .Append(" buildings [\n House Farm Barracks GuardTower Wall Barracks\n ]\n]\n\n");
                text.Append($"civilization={civ} weight=3 strategy=ECONOMY name=growth{civ} [\n technologies [\n Agriculture Forestry Masonry Trade\n ]\n")
                    .Append(" buildings [\n House Farm Sawmill Quarry Market House\n ]\n]\n\n");
            }
            return text.ToString();
        }

        /// <summary>Read instead of the game's orders when the file is there.</summary>
        public string customBuildOrdersPath = Path.Combine(AppContext.BaseDirectory, "custom-build-orders.txt");
        public Il2CppSystem.Collections.Generic.List<BuildOrder> buildOrders;
        public System.Random random = new();

        public AIPlay() { }
        public AIPlay(IntPtr pointer) : base(pointer) { }

        /// <summary>Reads the build orders; a block naming something the game lacks is an error.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitBuildOrders()
        {
            string text = !string.IsNullOrEmpty(customBuildOrdersPath) && File.Exists(customBuildOrdersPath)
                ? File.ReadAllText(customBuildOrdersPath)
                : BuiltInBuildOrders;
            var orders = new Il2CppSystem.Collections.Generic.List<BuildOrder>();
            foreach (Match m in Block.Matches(text))
            {
                var order = new BuildOrder
                {
                    civilization = Enum.Parse<Civilization>(m.Groups[1].Value),
                    weight = int.Parse(m.Groups[2].Value),
                    strategy = Enum.Parse<AIStrategy>(m.Groups[3].Value),
                    name = m.Groups[4].Value,
                };
                foreach (var t in Words(m.Groups[5].Value)) order.technologies.Add(Enum.Parse<TechnologyName>(t));
                foreach (var b in Words(m.Groups[6].Value))
                    order.buildings.Add(ParseBuildingType(b) ?? throw new InvalidDataException("unknown building " + b + " in build order " + order.name));
                orders.Add(order);
            }
            buildOrders = orders;
        }

        private static string[] Words(string text) => text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>A build order of the civilization by weight, of the strategy when it has one; null when it has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuildOrder SampleBuildOrder(Civilization civilization, AIStrategy strategy)
        {
            if (buildOrders == null) InitBuildOrders();
            var own = buildOrders.Where(o => o.civilization == civilization).ToList();
            var fitting = own.Where(o => o.strategy == strategy).ToList();
            if (fitting.Count > 0) own = fitting;
            int total = own.Sum(o => o.weight);
            if (total <= 0) return null;
            int pick = random.Next(total);
            foreach (var order in own)
                if ((pick -= order.weight) < 0) return order;
            return own[^1];
        }

        /// <summary>The building type of a name in a build order; null for a name the game lacks.</summary>
        public BuildingType ParseBuildingType(string name)
        {
            if (!Enum.TryParse(name, out BuildingTypeName type)) return null;
            return UnityEngine.Resources.FindObjectsOfTypeAll<BuildingTypes>().FirstOrDefault()?.Get(type);
        }
    }
}
