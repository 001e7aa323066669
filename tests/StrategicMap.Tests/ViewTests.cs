/*
 * Checks that the node, path and region views mirror campaign state through their ValueTarget
 * fields: node flags and indices, path availability and use, hover highlights, navigation
 * fallback, and reward icons loaded through Addressables. Each scene is loaded, started with seed
 * 7 and entered into North. Inputs are "command argument" strings, and Program.Play must accept
 * each of them. Travel continues a node click through the mission and back to the map. Private
 * fields are read by reflection through CampaignScene.Get, and V casts a field to ValueTarget<T>
 * to read its current value.
 */
using System.Collections.Generic;
using Rentetor.Tools.GUI;
using Rentetor.Tools.Navigation;
using Rentetor.Tools.ValueTarget;
using Rentetor.ValleLia.Missions.UI;
using Rentetor.ValleLia.StrategicMap;
using StrategicMap.Example;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Xunit;
using S = Rentetor.ValleLia.StrategicMap.EStrategicNodeState;

namespace StrategicMap.Tests
{
    public class ViewTests
    {
        private static void Play(CampaignScene scene, params string[] inputs)
        {
            foreach (var input in inputs)
            {
                // "node North-Mill" splits into the command and its argument, and a one-word input
                // passes null.
                var parts = input.Split(' ');
                // The failing input becomes the assertion message.
                Assert.True(Program.Play(scene, parts[0], parts.Length > 1 ? parts[1] : null), input);
            }
        }

        private static readonly string[] Travel = { "frames", "play", "frames", "back", "frames" };

        private static CampaignScene InNorth()
        {
            var scene = CampaignScene.Load();
            scene.Start(7);
            Play(scene, "region North", "frames");
            return scene;
        }

        /// <summary>
        /// Throws if the field is not a ValueTarget of that type.
        /// </summary>
        private static T V<T>(object view, string field) => ((ValueTarget<T>)CampaignScene.Get(view, field)).Value;
        private static bool B(object view, string field) => V<bool>(view, field);
        private static RegionUI Region(CampaignScene scene, string name) => scene.Regions().Find(r => r.name == name).UI;
        /// <summary>
        /// Searches only the North region's paths.
        /// </summary>
        private static PathUI Path(CampaignScene scene, string name) => Region(scene, "North").Paths.Find(p => p.name == name);

        [Fact]
        public void NodeView_MirrorsItsNodeAlongTheFlow()
        {
            using var scene = InNorth();
            var gate = scene.Node("North-Gate");
            var mill = scene.Node("North-Mill");
            // The entry node Gate starts current and visited, at visited index 0, and its view
            // mirrors its seed.
            Assert.True(B(gate.UI, "_isCurrent") && B(gate.UI, "_isVisited") && B(gate.UI, "_isEntry"));
            Assert.Equal(0, V<int>(gate.UI, "_visitedIndex"));
            Assert.Equal(gate.Seed, V<int>(gate.UI, "_seed"));
            Assert.True(B(mill.UI, "_isAvailable"));
            Assert.False(B(mill.UI, "_isVisited") || B(mill.UI, "_isCurrent"));
            // Reads the node's mission sheet UI. Available Mill shows its mission, while Tower
            // shows none.
            MissionSheetUi Sheet(string id) => (MissionSheetUi)CampaignScene.Get(scene.Node(id), "_missionUi");
            Assert.Same(mill.GetMission(), Sheet("North-Mill").Instance);
            Assert.Null(Sheet("North-Tower").Instance);

            Play(scene, "node North-Mill");
            // After travelling to Mill, current moves off Gate and Mill is visited at index 1 and
            // no longer available.
            Play(scene, Travel);
            Assert.False(B(gate.UI, "_isCurrent"));
            Assert.True(B(mill.UI, "_isCurrent") && B(mill.UI, "_isVisited"));
            Assert.False(B(mill.UI, "_isAvailable"));
            Assert.Equal(1, V<int>(mill.UI, "_visitedIndex"));
        }

        [Fact]
        public void NodeView_TypesRegionIdNewAvailabilityMissionSheetAndButton()
        {
            using var scene = InNorth();
            // With seed 7 the boss lands on North-Ford, and its view carries the region id
            // "north".
            Play(scene, "node North-Mill", "frames", "play", "frames", "boss", "frames");
            var boss = scene.Node("North-Ford");
            Assert.Equal(EStrategicNodeType.Boss, boss.Type);
            Assert.True(B(boss.UI, "_isBoss"));
            Assert.Equal("north", V<string>(boss.UI, "_regionId"));

            // Mini-boss mission on an unvisited node, then on a visited one, then cleared.
            var camp = scene.Node("North-Camp");
            var warlord = new SPickedMission { mission = scene.Sheets["warlord"] };
            // The warlord sheet makes unvisited Camp a MiniBoss. The visited Gate does not become
            // one.
            camp.SetPickedMission(warlord);
            Assert.Equal(EStrategicNodeType.MiniBoss, camp.Type);
            Assert.True(B(camp.UI, "_isMiniBoss"));
            Assert.Equal("north", V<string>(camp.UI, "_regionId"));
            var gate = scene.Node("North-Gate");
            gate.SetPickedMission(warlord);
            Assert.NotEqual(EStrategicNodeType.MiniBoss, gate.Type);
            Assert.False(B(gate.UI, "_isMiniBoss"));
            // Restoring Standard clears the flag and sets the region id to the empty string.
            camp.RestoreType(EStrategicNodeType.Standard);
            Assert.False(B(camp.UI, "_isMiniBoss"));
            Assert.Equal("", V<string>(camp.UI, "_regionId"));

            // Newly available: reachable with no visited neighbour (Ford has the visited Gate).
            var ford = boss;
            var shrine = scene.Node("South-Shrine");
            // The one-argument SetState replaces the whole state, while the form with a bool adds
            // a flag, as for Targetted.
            shrine.SetState(S.ZoneNeighbour);
            Assert.True(B(shrine.UI, "_isNewAvailable"));
            ford.SetState(S.ZoneNeighbour);
            Assert.True(B(ford.UI, "_isAvailable"));
            Assert.False(B(ford.UI, "_isNewAvailable"));
            shrine.SetState(S.Targetted, true);
            Assert.True(B(shrine.UI, "_isTargetted"));

            // The mission sheet shows while CurrentNeighbour is set; the button needs ZoneNeighbour.
            var sheet = (MissionSheetUi)CampaignScene.Get(ford, "_missionUi");
            var button = (LButton)CampaignScene.Get(ford, "_button");
            // CurrentNeighbour alone shows the sheet and keeps the button off. Replacing it with
            // ZoneNeighbour hides the sheet and enables the button.
            ford.SetState(S.CurrentNeighbour);
            Assert.Same(ford.GetMission(), sheet.Instance);
            Assert.False(button.interactable);
            ford.SetState(S.ZoneNeighbour);
            Assert.Null(sheet.Instance);
            Assert.True(button.interactable);
            ford.SetState(S.CurrentNeighbour | S.ZoneNeighbour);
            Assert.Same(ford.GetMission(), sheet.Instance);
        }

        [Fact]
        public void PathAndRegionViews_FollowTheVisitedNodes()
        {
            using var scene = InNorth();
            var gateMill = Path(scene, "Gate-Mill");
            // Gate-Mill leaves the visited Gate for a reachable node, and Camp-Ford touches no
            // visited node.
            Assert.True(B(gateMill, "_isAvailable") && B(gateMill, "_isNewAvailable"));
            Assert.False(B(gateMill, "_isUsed"));
            var campFord = Path(scene, "Camp-Ford");
            Assert.False(B(campFord, "_isAvailable") || B(campFord, "_isNewAvailable") || B(campFord, "_isUsed"));
            Assert.True(Region(scene, "North").Visited);
            Assert.False(Region(scene, "South").Visited);

            Play(scene, "node North-Mill");
            Play(scene, Travel);
            // After travelling over Gate-Mill it is used and newly used, and Mill-Tower opens as
            // newly available.
            Assert.True(B(gateMill, "_isUsed") && B(gateMill, "_isNewUsed") && B(gateMill, "_isAvailable"));
            Assert.False(B(gateMill, "_isNewAvailable"));
            var gateFord = Path(scene, "Gate-Ford");
            Assert.True(B(gateFord, "_isAvailable"));
            Assert.False(B(gateFord, "_isNewAvailable") || B(gateFord, "_isUsed"));
            var millTower = Path(scene, "Mill-Tower");
            Assert.True(B(millTower, "_isAvailable") && B(millTower, "_isNewAvailable"));

            Play(scene, "node North-Tower");
            Play(scene, Travel);
            Assert.True(B(gateMill, "_isUsed"));
            // NewUsed clears on the next travel and moves to the path just taken.
            Assert.False(B(gateMill, "_isNewUsed"));
            Assert.True(B(millTower, "_isNewUsed"));
        }

        [Fact]
        public void Hover_ReachesNodeViewAndPaths_HighlightingFromVisitedGround()
        {
            using var scene = InNorth();
            Play(scene, "node North-Mill");
            Play(scene, Travel);
            var ford = scene.Node("North-Ford");
            var heard = new List<bool>();
            // Records each hover state sent to the node's callback.
            ford.HoverCallback += (node, on) => heard.Add(on);
            var gateFord = Path(scene, "Gate-Ford");
            var fordTower = Path(scene, "Ford-Tower");

            Play(scene, "hover North-Ford");
            Assert.Equal(new[] { true }, heard);
            Assert.True(B(ford.UI, "_isHover"));
            Assert.True(B(gateFord, "_isHighlight"));
            Assert.False(B(fordTower, "_isHighlight")); // the other end is not visited

            Play(scene, "unhover North-Ford");
            Assert.Equal(new[] { true, false }, heard);
            Assert.False(B(ford.UI, "_isHover"));
            Assert.False(B(gateFord, "_isHighlight"));

            // The hovered end must be the reachable one: Gate is visited, not reachable.
            Play(scene, "hover North-Gate");
            Assert.True(B(scene.Node("North-Gate").UI, "_isHover"));
            Assert.False(B(gateFord, "_isHighlight"));
            Assert.False(B(Path(scene, "Gate-Mill"), "_isHighlight"));
        }

        [Fact]
        public void Navigation_KeepsAnItemInsideANode_ElseFallsBackByState()
        {
            using var scene = InNorth();
            var region = scene.Regions().Find(r => r.name == "North");
            var nodes = new List<StrategicMapNode>();
            // Fills the list with the region's nodes.
            region.FillNodes(nodes);
            LButton NavOf(string id) => scene.Node(id).GetComponent<LButton>();
            var context = new NavigationContext();

            // A button inside a node is kept as it is.
            INavigable selected = NavOf("North-Ford");
            Assert.True(region.TryGetSelected(context, ref selected));
            Assert.Same(NavOf("North-Ford"), selected);

            // With nothing selected, the fallback picks Mill.
            selected = null;
            Assert.True(region.TryGetSelected(context, ref selected));
            Assert.Same(NavOf("North-Mill"), selected);

            selected = Region(scene, "North").GetComponent<LButton>(); // the region's button, not inside a node
            Assert.True(region.TryGetSelected(context, ref selected));
            Assert.Same(NavOf("North-Mill"), selected);

            // Disabling Ford's button makes it inactive, so it gets replaced.
            NavOf("North-Ford").enabled = false;
            selected = NavOf("North-Ford"); // inactive
            Assert.True(region.TryGetSelected(context, ref selected));
            Assert.Same(NavOf("North-Mill"), selected);

            // Priority over list order: zone neighbour, current neighbour, current, visited.
            foreach (var n in nodes) n.SetState(S.None);
            var order = new[] { ("North-Gate", S.Visited), ("North-Camp", S.Current), ("North-Mill", S.CurrentNeighbour), ("North-Tower", S.ZoneNeighbour) };
            foreach (var (id, state) in order) scene.Node(id).SetState(state);
            // Goes from the highest priority down, clearing each node after its check so the next
            // one wins.
            for (int i = order.Length - 1; i >= 0; i--)
            {
                selected = null;
                Assert.True(region.TryGetSelected(context, ref selected));
                Assert.Same(NavOf(order[i].Item1), selected);
                scene.Node(order[i].Item1).SetState(S.None);
            }
            // With every node in None no choice is left, and TryGetSelected returns false.
            selected = null;
            Assert.False(region.TryGetSelected(context, ref selected));
        }

        [Fact]
        public void RewardIcons_LoadedFromThePick_ReleasedOnChangeAndDestroy_MissingKeyLogged()
        {
            using var scene = InNorth();
            var ford = scene.Node("North-Ford");
            ford.GetMission(out var pick);
            Assert.NotNull(pick.secondaryReward);
            var main = (SpriteTarget)CampaignScene.Get(ford, "_rewardIcon");
            var second = (SpriteTarget)CampaignScene.Get(ford, "_secondaryRewardIcon");
            // Each icon must be the exact catalogue sprite for its reward's runtime key.
            Assert.Same(Addressables.Catalog[pick.mainReward.IconRef.RuntimeKey], main.Value);
            Assert.Same(Addressables.Catalog[pick.secondaryReward.IconRef.RuntimeKey], second.Value);
            Assert.True(second.gameObject.activeSelf);
            AsyncOperationHandle<Sprite> Handle(string f) => (AsyncOperationHandle<Sprite>)CampaignScene.Get(ford, f);
            var mainHandle = Handle("_mainIconLoadOperation");
            var secondHandle = Handle("_secondaryIconLoadOperation");
            Assert.True(mainHandle.IsValid() && secondHandle.IsValid());

            // A pick without a secondary reward releases both old handles and clears and hides the
            // second icon.
            ford.SetPickedMission(new SPickedMission { mission = pick.mission, mainReward = scene.Rewards["supplies"] });
            Assert.False(mainHandle.IsValid() || secondHandle.IsValid());
            Assert.Same(Addressables.Catalog["icon-supplies"], main.Value);
            Assert.Null(second.Value);
            Assert.False(second.gameObject.activeSelf);
            Assert.Null(CampaignScene.Get(ford, "_secondaryRewardIcon"));

            var suppliesHandle = Handle("_mainIconLoadOperation");
            // Destroying the node releases the current icon handle.
            Object.Destroy(ford.gameObject);
            Assert.False(suppliesHandle.IsValid());

            var errors = new List<string>();
            // Collects only messages logged as errors.
            Application.LogCallback log = (message, _, type) => { if (type == LogType.Error) errors.Add(message); };
            Application.logMessageReceived += log;
            try
            {
                // With the key removed the load fails, the icon stays null and the error names the
                // key.
                Addressables.Catalog.Remove("icon-missing");
                var tower = scene.Node("North-Tower");
                tower.SetPickedMission(new SPickedMission { mission = pick.mission, mainReward = scene.Rewards["map"] });
                Assert.Null(((SpriteTarget)CampaignScene.Get(tower, "_rewardIcon")).Value);
                Assert.Contains(errors, e => e.Contains("icon-missing"));
            }
            finally
            {
                // The handler is removed in finally so it outlives neither a failure nor this
                // test.
                Application.logMessageReceived -= log;
            }
        }
    }
}
