/*
 * Runs a strategic map from the command line. Main reads the leading "--" options as name and
 * value pairs, loads the campaign scene and starts it with the optional seed. It then plays each
 * remaining token as an input, taking the next token as its value when the input needs one, and
 * prints the views after each input. Play reaches the views through their private button and hover
 * fields, so the scene state carries from one input to the next in command-line order. The exit
 * code is 0 when every input is known and 1 after the first bad option or input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rentetor.Tools.GUI;
using Rentetor.Tools.ValueTarget;
using Rentetor.ValleLia.StrategicMap;
using UnityEngine;

namespace StrategicMap.Example
{
    /// <summary>
    /// Loads a campaign, builds its map and plays the inputs of the command line, printing what
    /// the views show after each.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Fail prints this after every error message.
        /// </summary>
        private const string Usage = "usage: [--campaign FILE] [--seed N] [input ...]\n" +
            "inputs: region NAME | node NAME | hover NAME | unhover NAME | frames | play | go | cancel | back | boss | save FILE | load FILE | print";

        public static int Main(string[] args)
        {
            // Stays null unless --campaign is given, and seed stays null unless --seed parses as
            // an int.
            string campaign = null;
            int? seed = null;
            var inputs = new Queue<string>(args);
            // Options are read only while they lead, so in "--seed 7 node A" the seed is 7 and
            // "node A" is the first input.
            while (inputs.Count > 0 && inputs.Peek().StartsWith("--"))
            {
                string option = inputs.Dequeue();
                // An option given last, with no value, stops the run.
                if (inputs.Count == 0) return Fail($"{option} needs a value");
                string value = inputs.Dequeue();
                // A --seed whose value is not an integer falls through to the unknown option
                // message.
                if (option == "--campaign") campaign = value;
                else if (option == "--seed" && int.TryParse(value, out int n)) seed = n;
                else return Fail($"unknown option {option} {value}");
            }

            var scene = CampaignScene.Load(campaign);
            scene.Start(seed);
            // Reads the seed back from the context rather than echoing the option.
            Console.WriteLine($"== campaign {scene.Campaign.name}, seed {scene.Context.GetRandomSeed()}");
            Print(scene);
            while (inputs.Count > 0)
            {
                string input = inputs.Dequeue();
                // A value is taken only for inputs that NeedsArgument lists, so "node" as the last
                // token leaves argument null and fails below.
                string argument = NeedsArgument(input) && inputs.Count > 0 ? inputs.Dequeue() : null;
                if (NeedsArgument(input) && argument == null) return Fail($"{input} needs a value");
                // TrimEnd drops the trailing space left when there is no argument.
                Console.WriteLine($"== {input} {argument}".TrimEnd());
                // Inputs played before an unknown one have already changed the scene.
                if (!Play(scene, input, argument)) return Fail($"unknown input {input}");
                Print(scene);
            }
            return 0;
        }

        /// <summary>
        /// The inputs that take a value; the others stand alone.
        /// </summary>
        private static bool NeedsArgument(string input) => input is "region" or "node" or "hover" or "unhover" or "save" or "load";

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            Console.Error.WriteLine(Usage);
            return 1;
        }

        /// <summary>
        /// Delivers one input as the engine would: a click, a pointer move, frames, a choice of the
        /// flow, or a save or load of the map.
        /// </summary>
        public static bool Play(CampaignScene scene, string input, string argument)
        {
            switch (input)
            {
                case "region":
                    // Regions are matched by GameObject name, and the click goes to the region
                    // UI's private button.
                    var region = scene.Regions().Find(r => r.name == argument);
                    ((LButton)CampaignScene.Get(region.UI, "_button")).Click();
                    break;
                case "node":
                    ((LButton)CampaignScene.Get(scene.Node(argument), "_button")).Click();
                    break;
                case "hover":
                case "unhover":
                    // Calls pointer enter or exit directly on the node's private hover getter.
                    var hover = (BoolTargetGetter)CampaignScene.Get(scene.Node(argument), "_isHovered");
                    if (input == "hover") hover.OnPointerEnter();
                    else hover.OnPointerExit();
                    break;
                case "frames":
                    Console.WriteLine($"{scene.RunFrames()} frames");
                    break;
                case "play":
                case "go":
                case "cancel":
                    // The result of Choose is ignored, so a choice the preview cannot take still
                    // counts as a known input.
                    scene.Preview.Choose(input);
                    break;
                case "back":
                case "boss":
                    // Sets the nodes up again before the mission state makes its choice.
                    scene.Missions.SetUpNodes();
                    scene.Mission.Choose(input);
                    break;
                case "save":
                    // Serializes the context twice: once for the file, once to print.
                    File.WriteAllText(argument, scene.Context.Serialize());
                    Console.WriteLine(scene.Context.Serialize());
                    break;
                case "load":
                    // After the context is read back, the campaign is set up again from it.
                    scene.Context.Deserialize(File.ReadAllText(argument));
                    scene.Missions.SetUpCampaign(scene.Campaign);
                    break;
                // Does nothing itself, since Main prints after every input.
                case "print":
                    break;
                default:
                    // Main turns this into a failure with the usage text.
                    return false;
            }
            return true;
        }

        public static void Print(CampaignScene scene)
        {
            // A null active state prints as "-".
            var state = scene.ActiveState;
            Console.WriteLine($"state: {(state == null ? "-" : state.GetType().Name)}{(scene.IsTransitioning ? " (transitioning)" : "")}" +
                $"  region: {(RegionUI.Selected == null ? "-" : RegionUI.Selected.name)}");
            Console.WriteLine($"selection: mission={Name(scene.SelectedMission.Object)} main={Name(scene.SelectedMainReward.Object)} " +
                $"secondary={Name(scene.SelectedSecondaryReward.Object)} character={Name(scene.SelectedCharacter.Object)}");
            // The sign's position is shown only when its own GameObject is active.
            Console.WriteLine($"player sign: {(scene.PlayerSign.gameObject.activeSelf ? scene.PlayerSign.position.ToString() : "hidden")}");
            foreach (var region in scene.Regions())
            {
                // "visited" is printed only for a region that has a UI.
                Console.WriteLine($"region {region.name}: {(region.gameObject.activeSelf ? "shown" : "hidden")}" +
                    $"{(region.UI != null && region.UI.Visited ? ", visited" : "")}");
                // Nodes of hidden regions are not listed.
                if (!region.gameObject.activeSelf) continue;
                var nodes = new List<StrategicMapNode>();
                region.FillNodes(nodes);
                foreach (var node in nodes)
                {
                    // Gets the node's mission along with the rewards picked for it.
                    var mission = node.GetMission(out var pick);
                    Console.WriteLine($"  {node.UniqueId,-14} {node.Type,-10} {Flags(node.State),-32} {Name(mission),-13} " +
                        $"main={Name(pick.mainReward),-11} secondary={Name(pick.secondaryReward),-9} seed={node.Seed}");
                }
            }
        }

        /// <summary>
        /// The order of this table sets the order of the names, so a node with both flags prints as
        /// "Current|Visited".
        /// </summary>
        private static readonly (EStrategicNodeState flag, string name)[] StateNames =
        {
            (EStrategicNodeState.Current, "Current"), (EStrategicNodeState.Visited, "Visited"), (EStrategicNodeState.CurrentNeighbour, "CurrentNeighbour"),
            (EStrategicNodeState.ZoneNeighbour, "ZoneNeighbour"), (EStrategicNodeState.Targetted, "Targetted"),
        };

        /// <summary>
        /// A state made only of flags missing from the table prints an empty string.
        /// </summary>
        private static string Flags(EStrategicNodeState state) => state == EStrategicNodeState.None ? "None"
            : string.Join("|", StateNames.Where(s => state.HasFlag(s.flag)).Select(s => s.name));

        /// <summary>
        /// Uses Unity's overloaded ==, so a destroyed object also prints as "-".
        /// </summary>
        private static string Name(UnityEngine.Object obj) => obj == null ? "-" : obj.name;
    }
}
