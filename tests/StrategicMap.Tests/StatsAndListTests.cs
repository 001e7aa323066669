/*
 * Tests the map's supporting pieces. MissionSpawnStats counts how often each mission is picked per
 * completion count over simulated spawns and lists its contexts.
 * MissionPickedSecondaryObjectiveView chooses a secondary objective, and ZoomInActivator activates
 * a state once. StrategicMapNodeListController shows a StrategicMapNodeList's entries with pooled
 * items and separators. Load builds a component on an inactive object and sets its private fields
 * through reflection, so the component's startup runs only when a test activates it, with the
 * fields already in place.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Gameplay.Strategic_Map.Scripts.Flow;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using Rentetor.ValleLia.Missions;
using Rentetor.ValleLia.StrategicMap;
using StrategicMap.Example;
using UnityEngine;
using Xunit;

namespace StrategicMap.Tests
{
    public class StatsAndListTests
    {
        /// <summary>
        /// Empty overrides: the tests only use IsActive and Exit from the base class.
        /// </summary>
        private sealed class Probe : StateController
        {
            protected override void Activate() { }
            protected override void Deactivate() { }
            protected override void CleanUp() { }
            protected override void UpdateController() { }
        }

        /// <summary>
        /// Every context here is named sim, so only CompletionCount tells contexts apart for the
        /// stats.
        /// </summary>
        private static SSimulationSpawnContext Ctx(int count) => new() { Name = "sim", CompletionCount = count };

        // A component as the engine loads it: fields set while its object is inactive.
        private static T Load<T>(Transform parent, params (string field, object value)[] fields) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            // Unity delays Awake and OnEnable of a component added to an inactive object until the
            // object is activated.
            go.SetActive(false);
            go.transform.SetParent(parent);
            var component = go.AddComponent<T>();
            foreach (var (field, value) in fields) CampaignScene.Set(component, field, value);
            return component;
        }

        [Fact]
        public void SpawnStatsGiveDropRatesPerContextOverDistinctSeeds()
        {
            using var scene = CampaignScene.Load();
            scene.Start(7);
            var regions = new List<MapRegion>();
            scene.Missions.FillRegions(regions);
            var stats = ScriptableObject.CreateInstance<MissionSpawnStats>();
            // placed maps a (completion count, mission id) pair to the seeds that picked the
            // mission. seeds keeps every seed run per count, so the expected rate is placed seeds
            // over run seeds.
            var placed = new Dictionary<(int, string), HashSet<int>>();
            var seeds = new Dictionary<int, HashSet<int>> { [0] = new(), [2] = new() };
            void Run(int count, int seed)
            {
                // Each run computes a spawn for the count and seed, records its picks, and pushes
                // the spawn into the stats.
                var spawn = scene.Factory.Compute(Ctx(count), regions, seed);
                foreach (var picked in spawn.PickedMissions.GetPickedMissions())
                {
                    var key = (count, picked.Value.mission.UniqueId);
                    if (!placed.TryGetValue(key, out var set)) placed[key] = set = new();
                    set.Add(seed);
                }
                seeds[count].Add(seed);
                stats.Populate(scene.Campaign, spawn);
            }
            void Check()
            {
                foreach (int count in seeds.Keys)
                    foreach (var sheet in scene.Sheets.Values)
                    {
                        bool any = placed.TryGetValue((count, sheet.UniqueId), out var set);
                        // Stats exist for a sheet and count exactly when some run under that count
                        // picked the sheet.
                        Assert.Equal(any, stats.TryGetStats(scene.Campaign, sheet, Ctx(count), out var s));
                        // For example, a mission picked under seeds 1 and 3 of four runs gives 2 /
                        // 4 = 0.5.
                        if (any) Assert.Equal((float)set.Count / seeds[count].Count, s.DropRate, 5);
                    }
            }

            for (int seed = 1; seed <= 4; seed++) Run(0, seed);
            Check();
            // A mission picked in fewer than all four runs. Its stats object is kept to see
            // whether later pushes change it.
            var partial = placed.First(p => p.Key.Item1 == 0 && p.Value.Count < 4);
            Assert.True(stats.TryGetStats(scene.Campaign, scene.Sheets[partial.Key.Item2], Ctx(0), out var earlier));
            // Later pushes (a repeated seed among them) move the rates already handed out.
            for (int seed = 3; seed <= 9; seed++) Run(0, seed);
            for (int seed = 20; seed <= 22; seed++) Run(2, seed);
            Run(2, 5);
            Check();
            // The stats object handed out before now reports the mission's picks over nine seeds.
            Assert.Equal((float)placed[partial.Key].Count / 9, earlier.DropRate, 5);
            Assert.False(stats.TryGetStats(scene.Campaign, scene.Sheets["boss-north"], Ctx(0), out _));
            Assert.False(stats.TryGetStats(scene.Campaign, scene.Sheets["raid"], Ctx(5), out _));
            // Twelve is the number of distinct seeds over all contexts: 1 to 9 plus 20 to 22. Seed
            // 5 under count 2 is already among them.
            Assert.Equal(12, stats.GetSimulationCount(scene.Campaign));

            // Loaded from disk, the index is not serialized: the next run rebuilds it.
            var loaded = ((System.Collections.IDictionary)CampaignScene.Get(stats, "_stats"))[scene.Campaign];
            // The campaign's entry comes from the private _stats dictionary, and its _missionStat
            // index is set to null.
            CampaignScene.Set(loaded, "_missionStat", null);
            Run(2, 30);
            Check();
            // A pick whose sheet is gone counts its seed and indexes no mission.
            var spawn = scene.Factory.Compute(Ctx(2), regions, 31);
            // The first pick's sheet is destroyed before Populate. Seed 30 made the count 13, and
            // seed 31 still raises it to 14.
            Object.Destroy(spawn.PickedMissions.GetPickedMissions().First().Value.mission);
            stats.Populate(scene.Campaign, spawn);
            Assert.Equal(14, stats.GetSimulationCount(scene.Campaign));

            // Clearing the campaign drops both the simulation count and every rate.
            stats.Clear(scene.Campaign);
            Assert.Equal(0, stats.GetSimulationCount(scene.Campaign));
            Assert.False(stats.TryGetStats(scene.Campaign, scene.Sheets["legend"], Ctx(0), out _));
        }

        [Fact]
        public void SpawnStatsContextsAreTheDistinctCompletionCountsOfTheRegions()
        {
            using var scene = CampaignScene.Load();
            var stats = ScriptableObject.CreateInstance<MissionSpawnStats>();
            var contexts = new List<SSimulationSpawnContext>();
            // North has completions [0, 2], South none: its count 0 is North's already.
            stats.FillContexts(scene.Campaign, contexts);
            // A context name is made of the region, a question mark and the count. A count already
            // listed by an earlier region is not added again.
            Assert.Equal(new[] { ("north?0", 0), ("north?2", 2) }, contexts.Select(c => (c.Name, c.CompletionCount)));

            var south = scene.RegionSheets["South"].EditorCompletion.CompletionPools;
            var north = scene.RegionSheets["North"].EditorCompletion.CompletionPools;
            // South gains counts 2 and 4, and North loses its first pool, which had count 0. Count
            // 2 stays listed under North, the first region to have it, and 0 disappears.
            south.Add(new() { pool = scene.Pools["desert"], count = 2 });
            south.Add(new() { pool = scene.Pools["desert"], count = 4 });
            north.RemoveAt(0);
            contexts.Clear();
            stats.FillContexts(scene.Campaign, contexts);
            Assert.Equal(new[] { ("north?2", 2), ("south?4", 4) }, contexts.Select(c => (c.Name, c.CompletionCount)));

            south.Clear();
            contexts.Clear();
            stats.FillContexts(scene.Campaign, contexts);
            // A region with no completion pools still adds a count of 0, here after North's 2.
            Assert.Equal(new[] { 2, 0 }, contexts.Select(c => c.CompletionCount));
        }

        [Fact]
        public void PickedSecondaryObjectivePrefersForcedThenSeededDrawThenBaseChoice()
        {
            using var scene = CampaignScene.Load();
            var reference = ScriptableObject.CreateInstance<MissionObjectiveReference>();
            // The view is built inactive with the context and reference set, and then enabled.
            var view = Load<MissionPickedSecondaryObjectiveView>(null, ("_context", scene.Context), ("_reference", reference));
            view.gameObject.SetActive(true);
            var siege = scene.Sheets["siege"];
            var drawn = new HashSet<MissionObjective>();
            // For each seed the drawn objective is one of siege's and is written to the reference.
            // Switching to raid and back gives the same objective, so changing missions does not
            // draw anew.
            for (int seed = 0; seed < 12; seed++)
            {
                scene.Context.OverrideRandomSeed(seed);
                view.SetInstance(siege);
                var first = view.Objective;
                Assert.Contains(first, siege.SecondaryObjectives);
                Assert.Same(first, reference.Object);
                view.SetInstance(scene.Sheets["raid"]);
                view.SetInstance(siege);
                Assert.Same(first, view.Objective);
                drawn.Add(first);
            }
            // Over twelve seeds exactly two different objectives come up.
            Assert.Equal(2, drawn.Count);

            var forced = scene.Sheets["raid"].SecondaryObjectives[0];
            try
            {
                // A forced objective wins even when it belongs to another mission, and a null
                // entry falls back to a draw. The static dictionary's entry is removed in finally.
                MissionPickedSecondaryObjectiveView.ForcedObjectives[siege] = forced;
                view.SetInstance(siege);
                Assert.Same(forced, view.Objective);
                Assert.Same(forced, reference.Object);
                MissionPickedSecondaryObjectiveView.ForcedObjectives[siege] = null;
                view.SetInstance(siege);
                Assert.Contains(view.Objective, siege.SecondaryObjectives);
            }
            finally { MissionPickedSecondaryObjectiveView.ForcedObjectives.Remove(siege); }

            // Without a context there is no seeded draw: every seed gives the first secondary
            // objective.
            CampaignScene.Set(view, "_context", null);
            for (int seed = 0; seed < 4; seed++)
            {
                scene.Context.OverrideRandomSeed(seed);
                view.SetInstance(siege);
                Assert.Same(siege.SecondaryObjectives[0], view.Objective);
                Assert.Same(siege.SecondaryObjectives[0], reference.Object);
            }
            // A mission without secondary objectives clears both the view and the reference.
            view.SetInstance(scene.Sheets["hold"]);
            Assert.Null(view.Objective);
            Assert.Null(reference.Object);
            Object.Destroy(view.gameObject);
        }

        [Fact]
        public void ZoomInActivatesOnceOnlyWhenItsMissionWasHeldAtStart()
        {
            using var scene = CampaignScene.Load();
            // The probes and activators all hang under one holder that finally destroys.
            var holder = new GameObject("Zoom");
            try
            {
                var state = holder.AddComponent<Probe>();
                var held = ScriptableObject.CreateInstance<MissionSheetReference>();
                held.SetObject(scene.Sheets["raid"]);
                // The mission reference already holds raid when the activator is enabled, so one
                // frame later the state is active. After Exit, three more frames do not activate
                // it again.
                var zoom = Load<ZoomInActivator>(holder.transform, ("_state", state), ("_mission", held));
                zoom.gameObject.SetActive(true);
                Time.AdvanceFrame();
                Assert.True(state.IsActive);
                state.Exit();
                for (int i = 0; i < 3; i++) Time.AdvanceFrame();
                Assert.False(state.IsActive);

                var other = holder.AddComponent<Probe>();
                var empty = ScriptableObject.CreateInstance<MissionSheetReference>();
                // Here the reference is empty at enable and only filled a frame later. The state
                // never activates, and TryActivate returns false.
                var late = Load<ZoomInActivator>(holder.transform, ("_state", other), ("_mission", empty));
                late.gameObject.SetActive(true);
                Time.AdvanceFrame();
                empty.SetObject(scene.Sheets["raid"]);
                for (int i = 0; i < 3; i++) Time.AdvanceFrame();
                Assert.False(other.IsActive);
                Assert.False(late.TryActivate());
            }
            finally { Object.Destroy(holder); }
        }

        [Fact]
        public void NodeListShowsEachNodeWithSeparatorsAndFollowsItsAsset()
        {
            using var scene = CampaignScene.Load();
            scene.Start(7);
            var nodes = scene.Nodes().Take(4).ToList();
            var root = new GameObject("NodeLists");
            var prefabs = new GameObject("Prefabs");
            // The prefabs sit under an inactive parent, so their components do not run while
            // unused.
            prefabs.SetActive(false);
            try
            {
                var itemPrefab = new GameObject("Item");
                itemPrefab.transform.SetParent(prefabs.transform);
                itemPrefab.AddComponent<StrategicMapNodeControllerItem>();
                itemPrefab.AddComponent<StrategicMapNodeUI>();
                var separator = new GameObject("Separator");
                separator.transform.SetParent(prefabs.transform);
                separator.AddComponent<PoolableTransform>();

                // Builds a controller bound to the list and sets its pools through private fields.
                // Without a separator prefab the controller shows only items.
                StrategicMapNodeListController Build(StrategicMapNodeList list, bool separated)
                {
                    var controller = Load<StrategicMapNodeListController>(root.transform, ("_entries", list));
                    var pooler = (BehaviourPooler<StrategicMapNodeControllerItem>)CampaignScene.Get(controller, "_pooler");
                    pooler.Prefab = itemPrefab.GetComponent<StrategicMapNodeControllerItem>();
                    pooler.Root = controller.transform;
                    var separators = (TransformPooler)CampaignScene.Get(controller, "_separatorPooler");
                    separators.Root = controller.transform;
                    if (separated) separators.Prefab = separator.GetComponent<PoolableTransform>();
                    controller.gameObject.SetActive(true);
                    return controller;
                }
                void Check(StrategicMapNodeListController controller, IList<StrategicMapNode> expected, bool separated)
                {
                    // The items must show the expected nodes in order, and the active children
                    // must alternate item and separator.
                    Assert.Equal(expected, controller.Items.Select(i => i.UI.Instance));
                    var t = controller.transform;
                    var shown = Enumerable.Range(0, t.childCount).Select(t.GetChild).Where(c => c.gameObject.activeSelf)
                        .Select(c => c.GetComponent<PoolableTransform>() != null ? "-" : "item");
                    var layout = expected.Select(_ => "item");
                    // SelectMany puts a separator before every item but the first, so four nodes
                    // give seven children: item, -, item, -, item, -, item.
                    if (separated) layout = layout.SelectMany((s, i) => i == 0 ? new[] { s } : new[] { "-", s });
                    Assert.Equal(layout, shown);
                }

                var list = ScriptableObject.CreateInstance<StrategicMapNodeList>();
                list.Set(nodes);
                var withSeparators = Build(list, true);
                var plain = Build(list, false);
                Check(withSeparators, nodes, true);
                Check(plain, nodes, false);

                // Both controllers follow the asset's changes without being built again.
                list.Remove(nodes[1]);
                Check(withSeparators, list.Value.ToList(), true);
                list.Add(nodes[1]);
                Check(withSeparators, list.Value.ToList(), true);
                Check(plain, list.Value.ToList(), false);
                // After Clear no item and no separator stays active.
                list.Clear();
                Check(withSeparators, new List<StrategicMapNode>(), true);
            }
            finally
            {
                Object.Destroy(root);
                Object.Destroy(prefabs);
            }
        }
    }
}
