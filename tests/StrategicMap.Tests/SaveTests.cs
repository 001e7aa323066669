/*
 * Checks that the map context serializes to JSON and restores the same map. A game played to
 * North-Mill is saved to a temporary file and loaded into a fresh scene. The save's fields are
 * compared with the live nodes, and hand-edited saves show which data wins when saved and
 * generated nodes differ. Edit and Patrol rewrite one node entry in the serialized text so tests
 * can feed a changed save back through Deserialize. Other tests cover seed and mission queries
 * answered from saved entries, ResetNodes and Clear, and TryGoTo refusing an unreachable node.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rentetor.ValleLia.Missions;
using Rentetor.ValleLia.StrategicMap;
using StrategicMap.Example;
using UnityEngine;
using Xunit;
using S = Rentetor.ValleLia.StrategicMap.EStrategicNodeState;

namespace StrategicMap.Tests
{
    /// <summary>StrategicMapContext is the map's save data.</summary>
    public class SaveTests
    {
        /// <summary>
        /// Opens North, picks Mill, plays it and comes back, which leaves Gate and Mill visited
        /// with Mill current.
        /// </summary>
        private const string ToMill = "region North frames node North-Mill frames play frames back frames";

        /// <summary>
        /// Same snapshot as in MapFlowTests: id, mission name, reward names and seed.
        /// </summary>
        private static (string, string, string, string, int) Pick(StrategicMapNode node)
        {
            var mission = node.GetMission(out var pick);
            return (node.UniqueId, mission?.name, pick.mainReward?.name, pick.secondaryReward?.name, node.Seed);
        }

        private static List<(string, string, string, string, int)> Picks(CampaignScene scene) => scene.Nodes().Select(Pick).ToList();

        /// <summary>The scene's save text with one node's entry changed by edit (removed when it gives null).</summary>
        private static string Edit(CampaignScene scene, string nodeId, System.Func<JObject, JObject> edit)
        {
            // Single throws unless exactly one entry has the id. Removing the entry changes the
            // _nodes array that ToString then writes out.
            var save = JObject.Parse(scene.Context.Serialize());
            var entry = (JObject)save["_nodes"].Single(n => (string)n["NodeId"] == nodeId);
            var result = edit(entry);
            if (result == null) entry.Remove();
            return save.ToString();
        }

        /// <summary>
        /// Only the mission id and the main reward id change. SecondaryRewardId is left as it was
        /// saved.
        /// </summary>
        private static JObject Patrol(JObject entry)
        {
            entry["MissionId"] = "patrol";
            entry["Rewards"]["MainRewardId"] = "Gold";
            return entry;
        }

        [Fact]
        public void SavesAndLoadsTheSameMap()
        {
            // The temporary file carries the save from the first scene to the second and is
            // deleted once loaded.
            string file = Path.GetTempFileName();
            List<(string, string, string, string, int)> picks;
            using (var scene = CampaignScene.Load())
            {
                scene.Start(7);
                MapFlowTests.Run(scene, $"{ToMill} save {file}");
                picks = Picks(scene);
            }
            // Mill's pick (hold) has no secondary reward, the entries no mission.
            Assert.Contains(picks, p => p.Item1 == "North-Mill" && p.Item2 == "hold" && p.Item4 == null);

            using var fresh = CampaignScene.Load();
            // The fresh scene is never started: loading alone brings back the picks, the entry
            // type, the visited states, the sign's place and the seed.
            MapFlowTests.Run(fresh, $"load {file}");
            File.Delete(file);
            Assert.Equal(picks, Picks(fresh));
            Assert.Equal(EStrategicNodeType.EntryPoint, fresh.Node("North-Gate").Type);
            Assert.Equal(S.Visited, fresh.Node("North-Gate").State);
            Assert.Equal(S.Current | S.Visited, fresh.Node("North-Mill").State);
            Assert.Equal(fresh.Node("North-Mill").transform.position, fresh.PlayerSign.position);
            Assert.Equal(7, fresh.Context.GetRandomSeed());
        }

        [Fact]
        public void SaveTextHoldsTheListedFields()
        {
            using var scene = CampaignScene.Load();
            // A context that was never started serializes empty lists, with -1 as the seed and as
            // the latest region index.
            var empty = JObject.Parse(scene.Context.Serialize());
            Assert.Empty(empty["_visitedNodeNames"]);
            Assert.Empty(empty["_nodes"]);
            Assert.False((bool)empty["PickedRandomSeed"]);
            Assert.Equal(-1, (int)empty["RandomSeed"]);
            Assert.Equal(-1, (int)empty["LatestNodeRegionIndex"]);

            scene.Start(7);
            MapFlowTests.Run(scene, ToMill);
            var save = JObject.Parse(scene.Context.Serialize());
            // Visited names follow the order of travel. Mill is a plain node of region 0, so the
            // three latest-node flags are false.
            Assert.Equal(new[] { "North-Gate", "North-Mill" }, save["_visitedNodeNames"].Select(n => (string)n));
            foreach (var flag in new[] { "LatestNodeIsBoss", "LatestNodeIsMiniBoss", "LatestNodeIsNarrative" })
                Assert.False((bool)save[flag]);
            Assert.Equal(0, (int)save["LatestNodeRegionIndex"]);
            Assert.True((bool)save["PickedRandomSeed"]);
            Assert.Equal(7, (int)save["RandomSeed"]);
            var nodes = scene.Nodes();
            // There is one entry per node, in the scene's node order, so entries and nodes can be
            // zipped pairwise.
            Assert.Equal(nodes.Select(n => n.UniqueId), save["_nodes"].Select(n => (string)n["NodeId"]));
            foreach (var (node, entry) in nodes.Zip(save["_nodes"]))
            {
                var mission = node.GetMission(out var pick);
                Assert.Equal(node.Seed, (int)entry["Seed"]);
                Assert.Equal(mission?.UniqueId, (string)entry["MissionId"]);
                Assert.Equal(node.IsNarrative, (bool)entry["IsNarrative"]);
                // Rewards are saved by their reward type's UniqueId, while the pick holds reward
                // objects, and a missing reward gives a null id.
                Assert.Equal(pick.mainReward?.RewardType.UniqueId, (string)entry["Rewards"]["MainRewardId"]);
                Assert.Equal(pick.secondaryReward?.RewardType.UniqueId, (string)entry["Rewards"]["SecondaryRewardId"]);
            }
        }

        [Fact]
        public void ASaveLackingANodeRestoresWhatItHasAndGeneratesAnew()
        {
            using var scene = CampaignScene.Load();
            scene.Start(7);
            var picks = Picks(scene);
            var save = JObject.Parse(Edit(scene, "North-Mill", Patrol));
            ((JArray)save["_nodes"]).Single(n => (string)n["NodeId"] == "North-Camp").Remove();
            scene.Context.Deserialize(save.ToString());

            // TryRestoreMap returns false for the incomplete save, yet still applies the entries
            // it has to the nodes. The secondary stays null because Mill's original pick had none.
            Assert.False(scene.Context.TryRestoreMap(scene.Nodes()));
            var mill = scene.Node("North-Mill");
            Assert.Equal("patrol", mill.GetMission(out var pick).name);
            Assert.Equal("gold", pick.mainReward.name);
            Assert.Null(pick.secondaryReward);

            // Generated again with the saved seed: the map as it was first, and saved as it is.
            scene.Missions.SetUpNodes();
            Assert.Equal(picks, Picks(scene));
            // The second call finds the full save written by the first one, so the picks stay as
            // they are.
            scene.Missions.SetUpNodes();
            Assert.Equal(picks, Picks(scene));
        }

        [Fact]
        public void ResetNodesRegeneratesAndClearDropsEverything()
        {
            using var scene = CampaignScene.Load();
            scene.Start(7);
            MapFlowTests.Run(scene, ToMill);
            var picks = Picks(scene);

            // A full save is restored as it is, not generated.
            scene.Context.Deserialize(Edit(scene, "North-Mill", Patrol));
            scene.Missions.SetUpNodes();
            // The edited Mill entry wins over generation because the save covers every node.
            Assert.Equal("patrol", scene.Node("North-Mill").GetMission().name);

            // ResetNodes drops the node entries but keeps the seed and the visited path.
            // SetUpNodes therefore regenerates the first picks and puts the player back on Mill.
            scene.Context.ResetNodes();
            scene.Missions.SetUpNodes();
            Assert.Equal(picks, Picks(scene));
            Assert.Equal(7, scene.Context.GetRandomSeed());
            Assert.Equal(S.Current | S.Visited, scene.Node("North-Mill").State);

            // Clear drops the seed, the visited list and every entry, after which VisitedCount
            // reads -1.
            scene.Context.Clear();
            Assert.Equal(-1, scene.Context.GetRandomSeed());
            Assert.Equal(-1, scene.Context.VisitedCount);
            Assert.Empty(JObject.Parse(scene.Context.Serialize())["_nodes"]);
            // A new seed, and the player back on North's entry with nothing else visited.
            scene.Missions.SetUpNodes();
            Assert.NotEqual(7, scene.Context.GetRandomSeed());
            var visited = scene.Nodes().Where(n => n.HasState(S.Visited)).ToList();
            Assert.Equal(S.Current | S.Visited, Assert.Single(visited).State);
            Assert.Equal(EStrategicNodeType.EntryPoint, visited[0].Type);
            Assert.StartsWith("North-", visited[0].UniqueId);
            // The player stands on the entry node, yet VisitedCount reads 0 after this setup.
            Assert.Equal(0, scene.Context.VisitedCount);
        }

        [Fact]
        public void SeedAndMissionQueriesAnswerFromTheSavedNodes()
        {
            using var scene = CampaignScene.Load();
            scene.Start(7);
            var mill = scene.Node("North-Mill");
            var hold = scene.Sheets["hold"];
            var patrol = scene.Sheets["patrol"];
            // MissionRandomSeed finds the saved entry holding the sheet and answers with its seed.
            // A sheet on no node, or null, answers -1.
            Assert.Equal(mill.Seed, scene.Context.MissionRandomSeed(hold));
            Assert.Equal(-1, scene.Context.MissionRandomSeed(patrol));
            Assert.Equal(-1, scene.Context.MissionRandomSeed(null));

            // The saved nodes, not the scene's, answer.
            scene.Context.Deserialize(Edit(scene, "North-Mill", Patrol));
            Assert.Equal("hold", mill.GetMission().name);
            Assert.Equal(mill.Seed, scene.Context.MissionRandomSeed(patrol));
            Assert.Equal(-1, scene.Context.MissionRandomSeed(hold));
            // One listed sheet on a saved node is enough for HasAnyMission. Hold is no longer
            // saved and boss-north is on no entry.
            Assert.True(scene.Context.HasAnyMission(new List<MissionSheet> { scene.Sheets["legend"], patrol }));
            Assert.False(scene.Context.HasAnyMission(new List<MissionSheet> { hold, scene.Sheets["boss-north"] }));
            // The expected set is the scene's missions with Mill's replaced by patrol, and without
            // nulls or repeats.
            var expected = scene.Nodes().Select(n => n == mill ? patrol : n.GetMission()).Where(m => m != null).Distinct();
            // The pooled list is only read inside the using block that disposes the returned
            // value.
            using (scene.Context.PoolMissions(out var missions))
                Assert.Equal(expected.OrderBy(m => m.name), missions.OrderBy(m => m.name));

            Assert.Equal(7, scene.Context.GetRandomSeed());
            // OverrideRandomSeed replaces the seed, and ResetRandomSeed sets it back to -1.
            scene.Context.OverrideRandomSeed(3);
            Assert.Equal(3, scene.Context.GetRandomSeed());
            scene.Context.ResetRandomSeed();
            Assert.Equal(-1, scene.Context.GetRandomSeed());
        }

        [Fact]
        public void TryGoToRefusesAnUnreachableNode()
        {
            using var scene = CampaignScene.Load();
            scene.Start(7);
            string before = scene.Context.Serialize();
            var errors = new List<string>();
            // Errors logged through Unity are collected. The handler is removed in finally so a
            // failing assertion cannot leave it attached.
            void OnLog(string message, string stack, LogType type) { if (type == LogType.Error) errors.Add(message); }
            Application.logMessageReceived += OnLog;
            try
            {
                // Keep is not next to the current Gate, so TryGoTo logs one error and leaves the
                // save text as it was.
                scene.Context.TryGoTo(scene.Node("North-Keep"), 0);
                Assert.Single(errors);
                Assert.Equal(before, scene.Context.Serialize());

                // The current node and a reachable one are taken.
                scene.Context.TryGoTo(scene.Node("North-Gate"), 0);
                scene.Context.TryGoTo(scene.Node("North-Ford"), 0);
                Assert.Single(errors);
            }
            finally { Application.logMessageReceived -= OnLog; }
            var visited = JObject.Parse(scene.Context.Serialize())["_visitedNodeNames"].Select(n => (string)n);
            Assert.Equal(new[] { "North-Gate", "North-Gate", "North-Ford" }, visited);
        }
    }
}
