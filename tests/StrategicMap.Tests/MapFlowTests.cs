/*
 * Drives the example campaign scene through scripted inputs and checks the strategic map it
 * builds: node neighbours and starting states, the pick made when a node is chosen, travel between
 * nodes, and the Dijkstra graph used for pathfinding. Most tests load a scene, start it with seed
 * 7, and feed Run a space-separated script that Program.Play carries out one step at a time. They
 * then compare node states, the player sign's position and the selection references. Pick and
 * Picks snapshot every node's generated content so a test can check that travelling leaves it
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.StrategicMap;
using StrategicMap.Example;
using UnityEngine;
using Values;
using Xunit;
using S = Rentetor.ValleLia.StrategicMap.EStrategicNodeState;

namespace StrategicMap.Tests
{
    /// <summary>The example builds the map, takes a pick and travels.</summary>
    public class MapFlowTests
    {
        /// <summary>
        /// Each token is one input, and region, node, save and load also consume the next token as
        /// their argument. For example, "node North-Mill frames" becomes Play(node, North-Mill) and
        /// then Play(frames, null). Each step must return true, and the failing input is the
        /// assertion message.
        /// </summary>
        internal static void Run(CampaignScene scene, string inputs)
        {
            var queue = new Queue<string>(inputs.Split(' '));
            while (queue.Count > 0)
            {
                string input = queue.Dequeue();
                string argument = input is "region" or "node" or "save" or "load" ? queue.Dequeue() : null;
                Assert.True(Program.Play(scene, input, argument), input);
            }
        }

        /// <summary>
        /// Null missions or rewards become null names, so nodes without a mission still compare.
        /// The seed is part of the tuple, so a node regenerated with the same content but another
        /// seed would not match.
        /// </summary>
        private static (string, string, string, string, int) Pick(StrategicMapNode node)
        {
            var mission = node.GetMission(out var pick);
            return (node.UniqueId, mission?.name, pick.mainReward?.name, pick.secondaryReward?.name, node.Seed);
        }

        /// <summary>
        /// The list keeps the scene's node order, so comparing two lists checks that order as well.
        /// </summary>
        private static List<(string, string, string, string, int)> Picks(CampaignScene scene) => scene.Nodes().Select(Pick).ToList();

        [Fact]
        public void BuildsTheMap()
        {
            using var scene = CampaignScene.Load();
            // Seed 7 fixes the generation that the node ids, counts and states below rely on.
            scene.Start(7);

            var east = scene.Regions().Single(r => r.name == "East");
            Assert.False(east.gameObject.activeSelf);
            Assert.False(east.UI.gameObject.activeSelf);
            // Thirteen nodes with seed 7. The case further down, with a view missing, expects one
            // more.
            Assert.Equal(13, scene.Nodes().Count);

            // Neighbours are the view's paths, plus each region's boss node to the next region's
            // entry (N regions make N-1 links, so South's boss links to the hidden East's entry).
            var expected = scene.Nodes().ToDictionary(n => n, _ => new HashSet<StrategicMapNode>());
            // Paths are read from each active region view's private _paths list through
            // reflection, and every path counts in both directions.
            foreach (var region in scene.Regions().Where(r => r.gameObject.activeSelf))
                foreach (var path in (List<PathUI>)CampaignScene.Get(region.UI, "_paths"))
                {
                    expected[path.Node1.Node].Add(path.Node2.Node);
                    expected[path.Node2.Node].Add(path.Node1.Node);
                }
            // North-Keep and South-Landing are linked by hand in both directions. East-Pass is
            // found through the hidden region's own node list, and only South-Citadel's side of
            // that link is checked.
            expected[scene.Node("North-Keep")].Add(scene.Node("South-Landing"));
            expected[scene.Node("South-Landing")].Add(scene.Node("North-Keep"));
            var eastNodes = new List<StrategicMapNode>();
            east.FillNodes(eastNodes);
            expected[scene.Node("South-Citadel")].Add(eastNodes.Single(n => n.UniqueId == "East-Pass"));
            foreach (var (node, neighbours) in expected)
                Assert.True(neighbours.SetEquals(node.Neighbours), node.UniqueId);

            var gate = scene.Node("North-Gate");
            foreach (var node in scene.Nodes())
            {
                // At start only North-Gate is Current and Visited. Mill and Ford are both
                // CurrentNeighbour and ZoneNeighbour, and every other node has no state.
                var state = node == gate ? S.Current | S.Visited
                    : node.UniqueId is "North-Mill" or "North-Ford" ? S.CurrentNeighbour | S.ZoneNeighbour : S.None;
                Assert.True(state == node.State, $"{node.UniqueId}: {node.State}");
            }
            Assert.True(scene.PlayerSign.gameObject.activeSelf);
            Assert.Equal(gate.transform.position, scene.PlayerSign.position);

            // A node view missing from a region's list leaves its node without a view.
            using var missing = CampaignScene.Load();
            var views = new List<RegionUI>();
            ((GameObject)CampaignScene.Get(missing, "_prefabs")).GetComponentsInChildren(true, views);
            // A null entry in the first region view's node list still yields a node. The count
            // rises from 13 to 14, and that node, at index 7, has no UI.
            views[0].Nodes.Add(null);
            missing.Start(7);
            Assert.Equal(14, missing.Nodes().Count);
            Assert.Null(missing.Nodes()[7].UI);
        }

        [Fact]
        public void AMapWithoutAnEntryPointStartsWithNoCurrentNode()
        {
            using var scene = CampaignScene.Load();
            // Clearing every region sheet's layouts leaves the map with no entry point, so no node
            // gets a state and the sign stays hidden.
            foreach (var sheet in scene.RegionSheets.Values) sheet.Layouts.Clear();
            scene.Start(7);
            Assert.All(scene.Nodes(), n => Assert.Equal(S.None, n.State));
            Assert.False(scene.PlayerSign.gameObject.activeSelf);
        }

        [Fact]
        public void SetUpNodesRunsThroughThePathfindingWhenAsked()
        {
            using var scene = CampaignScene.Load();
            // The flag is replaced through reflection before Start, so the missions state walks
            // the visited path through pathfinding from the first setup on.
            CampaignScene.Set(scene.Missions, "_showContinuousPath", new BoolValueRef(true));
            scene.Start(7);
            // Gate -> Mill, then Ford (next to the visited Gate, not to Mill): a gap in the path.
            Run(scene, "region North frames node North-Mill frames go frames back frames node North-Ford frames go frames back frames");
            // Ford becomes Current, and the nodes passed before keep only Visited.
            Assert.Equal(S.Current | S.Visited, scene.Node("North-Ford").State);
            Assert.Equal(S.Visited, scene.Node("North-Mill").State);
            Assert.Equal(S.Visited, scene.Node("North-Gate").State);

            // Generation gives every node its layout type, so no node is Boss: every node is reset
            // to None and blocked, and no Current node is left for the player sign.
            CampaignScene.Set(scene.Missions, "_verifyPathToBoss", new BoolValueRef(true));
            // Setup runs again on the played map, now with the path-to-boss check enabled.
            scene.Missions.SetUpNodes();
            Assert.DoesNotContain(scene.Nodes(), n => n.Type == EStrategicNodeType.Boss);
            Assert.All(scene.Nodes(), n => Assert.Equal(S.None, n.State));
            Assert.False(scene.PlayerSign.gameObject.activeSelf);
            // The continuous path walk unblocks the visited path's nodes and clears their edges.
            var walked = new[] { "North-Gate", "North-Mill", "North-Ford" };
            foreach (var node in scene.Nodes())
            {
                Assert.Equal(!walked.Contains(node.UniqueId), node.Node.IsBlocked);
                if (walked.Contains(node.UniqueId)) Assert.Empty(node.Node.Edges);
            }
        }

        [Fact]
        public void DijkstraGraphFollowsItsRules()
        {
            // All nodes sit at the origin, so only the given edge costs drive the search.
            Node a = new(Vector3.zero, "a"), b = new(Vector3.zero, "b"), c = new(Vector3.zero, "c"),
                d = new(Vector3.zero, "d"), e = new(Vector3.zero, "e"), outside = new(Vector3.zero, "x");
            var edges = new List<Edge>();
            // Each link adds an edge both ways with the same cost, and both edges go into the list
            // handed to the graph.
            void Link(Node from, Node to, float cost) { edges.Add(from.Connect(to, cost)); edges.Add(to.Connect(from, cost)); }
            // Route costs: a-b-d is 1+1 = 2, a-c-d is 5+1 = 6, and a-x-d is 0.2, but x is left out
            // of the graph's node list.
            Link(a, b, 1); Link(b, d, 1); Link(a, c, 5); Link(c, d, 1);
            Link(a, outside, 0.1f); Link(outside, d, 0.1f);
            // e is in the graph but has no edges, which gives the unreachable case.
            var graph = new DijkstraGraph(new List<Node> { a, b, c, d, e }, edges);
            var path = new NodePath();

            // The cheaper way does not go through a node outside the graph's list.
            Assert.True(graph.FindPath(path, a, d));
            Assert.Equal(new[] { a, b, d }, path.Nodes);
            Assert.Equal(2, path.Distance);

            // With b blocked the only way left is a-c-d, with distance 5+1 = 6.
            b.BlockNode(true);
            Assert.True(graph.FindPath(path, a, d));
            Assert.Equal(new[] { a, c, d }, path.Nodes);
            Assert.Equal(6, path.Distance);

            // The search may start on a blocked node but never enters one.
            Assert.True(graph.FindPath(path, b, a));
            // The direct edge from b to a costs 1.
            Assert.Equal(new[] { b, a }, path.Nodes);
            // A failed search leaves the path empty with distance 0.
            Assert.False(graph.FindPath(path, c, b));
            Assert.Empty(path.Nodes);
            Assert.Equal(0, path.Distance);

            // A successful search refills the path first, so the failures after it show that the
            // path is cleared rather than left over.
            graph.FindPath(path, a, d);
            Assert.False(graph.FindPath(path, a, e));
            Assert.Empty(path.Nodes);
            Assert.Equal(0, path.Distance);
            // outside is reachable through edges but is not in the graph's list, so it cannot be a
            // target.
            Assert.False(graph.FindPath(path, a, outside));
            Assert.Empty(path.Nodes);
        }

        [Fact]
        public void PicksOnlyAReachableNode()
        {
            using var scene = CampaignScene.Load();
            scene.Start(7);
            Run(scene, "region North frames");
            // Opening the North region makes the missions state the active one.
            Assert.Same(scene.Missions, scene.ActiveState);

            // Any node but a ZoneNeighbour: nothing changes, nothing is asked.
            var character = ScriptableObject.CreateInstance<BiomeSheet>();
            scene.SelectedCharacter.SetObject(character);
            // Gate is the current node, Keep is not adjacent, and South-Landing lies in another
            // region.
            foreach (var id in new[] { "North-Gate", "North-Keep", "South-Landing" })
            {
                Run(scene, $"node {id}");
                Assert.Null(scene.SelectedMission.Object);
                Assert.Null(scene.SelectedMainReward.Object);
                Assert.Same(character, scene.SelectedCharacter.Object);
                Assert.False(scene.IsTransitioning);
                Assert.Same(scene.Missions, scene.ActiveState);
            }

            var mill = scene.Node("North-Mill");
            // The pick is read before the click. Clicking the ZoneNeighbour Mill copies that
            // mission and both rewards into the selection, clears the character, and starts a
            // transition that reaches the preview state after more frames.
            var mission = mill.GetMission(out var pick);
            Assert.NotNull(mission);
            Run(scene, "node North-Mill");
            Assert.Same(mill, scene.Missions.SelectedNode);
            Assert.Same(mission, scene.SelectedMission.Object);
            Assert.Same(pick.mainReward, scene.SelectedMainReward.Object);
            Assert.Same(pick.secondaryReward, scene.SelectedSecondaryReward.Object);
            Assert.Null(scene.SelectedCharacter.Object);
            Assert.True(scene.Missions.IsTransitioning);
            Run(scene, "frames");
            Assert.Same(scene.Preview, scene.ActiveState);
        }

        [Fact]
        public void TravelsToThePickedNode()
        {
            using var scene = CampaignScene.Load();
            scene.Start(7);
            // Picks are taken right after start, and travelling must leave every one of them
            // unchanged.
            var picks = Picks(scene);

            // After Mill is played and the player returns, Mill is Current. Ford stays only a
            // ZoneNeighbour because it is no longer next to the current node, and Tower becomes
            // reachable.
            Run(scene, "region North frames node North-Mill frames play frames back frames");
            Assert.Equal(S.Current | S.Visited, scene.Node("North-Mill").State);
            Assert.Equal(S.Visited, scene.Node("North-Gate").State);
            Assert.Equal(S.ZoneNeighbour, scene.Node("North-Ford").State);
            Assert.Equal(S.CurrentNeighbour | S.ZoneNeighbour, scene.Node("North-Tower").State);
            Assert.Equal(scene.Node("North-Mill").transform.position, scene.PlayerSign.position);
            Assert.Equal(picks, Picks(scene));
            Assert.Same(scene.Missions, scene.ActiveState);
            // Returning to the map clears the selected mission.
            Assert.Null(scene.SelectedMission.Object);

            var tower = scene.Node("North-Tower");
            // This time Tower is entered with go instead of play, and Keep then becomes reachable
            // from it.
            Run(scene, "node North-Tower");
            Assert.Same(tower.GetMission(), scene.SelectedMission.Object);
            Run(scene, "frames go frames back frames");
            Assert.Equal(S.Current | S.Visited, tower.State);
            Assert.Equal(S.Visited, scene.Node("North-Mill").State);
            Assert.Equal(S.CurrentNeighbour | S.ZoneNeighbour, scene.Node("North-Keep").State);
            Assert.Equal(picks, Picks(scene));
        }
    }
}
