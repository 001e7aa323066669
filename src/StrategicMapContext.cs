/*
 * Stores a run's strategic map progress in a lazily created Data object that ISaveable turns to
 * and from JSON. The stored state is the ordered history of visited node ids, a per-node snapshot
 * of seed, mission, narrative flag and rewards, flags about the latest node entered, and a
 * run-wide random seed. SaveMap copies snapshots from the live nodes, and TryRestoreMap writes
 * them back onto the nodes. SetNodeStates derives each node's Current, Visited and neighbour flags
 * from the history, which ForceGoTo and TryGoTo extend. SetRandomSeed swaps UnityEngine.Random's
 * global state to the saved seed and back, so a true call should be followed by a false one.
 */
using System;
using System.Collections.Generic;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using Rentetor.Tools.Extensions;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Rentetor.ValleLia.StrategicMap
{
    [CreateAssetMenu(fileName = "StrategicMapContext", menuName = MenuName + "StrategicMapContext")]
    public class StrategicMapContext : RentetorScriptableObject, ISaveable
    {
        public const string MenuName = "ValleLia/StrategicMap/";
        
        [SerializeField]            private MissionsTable _missionsTable;
        
        /// <summary>
        /// NonSerialized, so Unity's asset serialization never stores progress; it persists only
        /// through Serialize and Deserialize.
        /// </summary>
        [NonSerialized]             private Data          _data;
        [NonSerialized]             private Random.State  _previousRandomState;
        [NonSerialized]             private bool          _changedRandomState;
        [NonSerialized]             private int           _currentNodeSeed;
        
        /// <summary>
        /// Created on first access, so every query before loading sees empty lists and default
        /// flags.
        /// </summary>
        private Data SaveData => _data ??= new();
        private List<string> VisitedNodeNames => SaveData.VisitedNodeNames;

        public bool LatestNodeIsBoss => SaveData.LatestNodeIsBoss;
        public bool LatestNodeIsMiniBoss => SaveData.LatestNodeIsMiniBoss;
        public bool LatestNodeIsNarrative => SaveData.LatestNodeIsNarrative;
        public int LatestNodeRegionIndex => SaveData.LatestNodeRegionIndex;
        /// <summary>
        /// True when the history holds at most the starting entry, for example [A] or [].
        /// </summary>
        public bool IsFirstNode => VisitedNodeNames.SafeCount() <= 1;

        /// <summary>
        /// The first entry is the starting node, so [A, B, C] counts 2 visits; an empty history
        /// gives -1.
        /// </summary>
        public int VisitedCount => VisitedNodeNames.SafeCount() - 1;
        public int CurrentNodeSeed => _currentNodeSeed;
        
        /// <summary>
        /// The list getters create missing lists, so callers never have to check for null.
        /// </summary>
        [Serializable] private class Data
        {
            [SerializeField] List<string>   _visitedNodeNames;
            [SerializeField] List<NodeData> _nodes;

            public List<string> VisitedNodeNames => _visitedNodeNames ??= new(10);
            public List<NodeData> Nodes => _nodes ??= new(16);

            public bool LatestNodeIsBoss;
            public bool LatestNodeIsMiniBoss;
            public bool LatestNodeIsNarrative;
            /// <summary>
            /// -1 marks that no region has been recorded; RandomSeed uses -1 in the same way while
            /// PickedRandomSeed is false.
            /// </summary>
            public int LatestNodeRegionIndex = -1;
            public bool PickedRandomSeed;
            public int RandomSeed = -1;
        }
        /// <summary>
        /// One entry per map node, matched to the live node by NodeId on restore.
        /// </summary>
        [Serializable] private class NodeData
        {
            public string NodeId;
            public int Seed;
            public string MissionId;
            public bool IsNarrative;
            public SMissionRewardsData Rewards;
        }
        
        
        
        /// <summary>
        /// For example, with current node A next to B and a visited node C next to D: A gets
        /// Current|Visited, C gets Visited, B gets CurrentNeighbour|ZoneNeighbour, D gets
        /// ZoneNeighbour, and every other node gets None. The current node's neighbours are also
        /// added to the zone set, so CurrentNeighbour always comes with ZoneNeighbour.
        /// </summary>
        internal void SetNodeStates(List<StrategicMapNode> allNodes)
        {
            using var _ = PoolableHashSet<StrategicMapNode>.Pool(out var neighbourNodes);
            using var __ = PoolableHashSet<StrategicMapNode>.Pool(out var currentNodeNeighbours);
            using var ___ = PoolableHashSet<StrategicMapNode>.Pool(out var visitedNodes);
            using var ____ = allNodes.Pool(out var remainingNodes);
            List<string> visited = VisitedNodeNames;
            // This call can append to the history, either the entry point on a fresh run or a
            // boss's entry point neighbour, so it is not read-only.
            if (TryGetCurrentNode(allNodes, out var currentNode))
            {
                currentNode.SetState(EStrategicNodeState.Current | EStrategicNodeState.Visited);
                visitedNodes.Add(currentNode);
                currentNodeNeighbours.AddRangeNotNullNoDuplicate(currentNode.Neighbours);
                neighbourNodes.AddRangeNotNullNoDuplicate(currentNodeNeighbours);
                remainingNodes.Remove(currentNode);
                // The index is the node's position in the history, and IndexOf gives -1 when the
                // node was never visited.
                currentNode.SetNodeVisitedIndex(visited.IndexOf(currentNode.UniqueId));
            }
            foreach (var node in remainingNodes)
            {
                var index = visited.IndexOf(node.UniqueId);
                node.SetNodeVisitedIndex(index);
                if (index < 0) continue;
                node.SetState(EStrategicNodeState.Visited);
                visitedNodes.Add(node);
                neighbourNodes.AddRangeNotNullNoDuplicate(node.Neighbours);
            }
            // Visited nodes are dropped before flagging, so a visited node never gets neighbour
            // flags even when it is adjacent.
            remainingNodes.RemoveRange(visitedNodes);
            foreach (var node in remainingNodes)
            {
                var nodeState = EStrategicNodeState.None;
                if (currentNodeNeighbours.Contains(node)) nodeState |= EStrategicNodeState.CurrentNeighbour;
                if (neighbourNodes.Contains(node))
                    nodeState |= EStrategicNodeState.ZoneNeighbour;
                node.SetState(nodeState);
            }
        }

        /// <summary>
        /// Resolves the node named by the latest history entry. An empty latest entry records the
        /// entry point as the first visit. If no node matches the entry, it logs an error and falls
        /// back to the entry point without recording it.
        /// </summary>
        internal bool TryGetCurrentNode(List<StrategicMapNode> allNodes, out StrategicMapNode currentNode)
        {
            string latestName = VisitedNodeNames.Last();
            if (latestName.IsNullOrEmpty())
            {
                if (TryGetFirstNode(allNodes, out currentNode))
                {
                    VisitedNodeNames.Add(currentNode.UniqueId);
                    return true;
                }
                return false;
            }
            foreach (var node in allNodes)
            {
                string uniqueId = node.UniqueId;
                if (latestName != uniqueId) continue;
                // A Boss node with an active, enabled EntryPoint neighbour hands over to that
                // neighbour, which is recorded once.
                if (node.Type == EStrategicNodeType.Boss && TryGetNeighbourOfType(node, EStrategicNodeType.EntryPoint, out var entryPoint))
                {
                    VisitedNodeNames.AddNotNullNoDuplicate(entryPoint.UniqueId);
                    currentNode = entryPoint;
                    return true;
                }
                currentNode = node;
                return true;
            }
            Debug.LogError("Can't get the Current node, respawn at the start of the map");
            return TryGetFirstNode(allNodes, out currentNode);
        }
        /// <summary>
        /// ZoneNeighbour covers every node next to any visited node, not only nodes next to the
        /// current one.
        /// </summary>
        internal bool CanGoTo(StrategicMapNode node) => node.HasState(EStrategicNodeState.ZoneNeighbour);
        internal void TryGoTo(StrategicMapNode node, int regionIndex)
        {
            // Re-entering the Current node is allowed as well.
            if (!CanGoTo(node) && !node.HasState(EStrategicNodeState.Current))
            {
                Debug.LogError($"Cannot go to {node}!", this);
                return;
            }
            ForceGoTo(node, regionIndex);
        }
        
        /// <summary>
        /// A true call saves Random.state and seeds Random from the saved seed. That seed is drawn
        /// from the clock only once, cast to int, and reused until ResetRandomSeed is called. A
        /// false call restores the state captured by the most recent true call, and does nothing if
        /// no true call has run. It returns the saved seed, or -1 if no seed was ever picked.
        /// </summary>
        internal int SetRandomSeed(bool toggle)
        {
            if (toggle)
            {
                _previousRandomState = Random.state;
                _changedRandomState = true;
                if (!SaveData.PickedRandomSeed)
                {
                    SaveData.PickedRandomSeed = true;
                    SaveData.RandomSeed = (int)DateTime.Now.Ticks;
                }
                Random.InitState(SaveData.RandomSeed);
            } else if (_changedRandomState)
                Random.state = _previousRandomState;
            return SaveData.RandomSeed;
        }
        /// <summary>
        /// Appends nodes to path in history order and skips ids that match no node; path is not
        /// cleared first.
        /// </summary>
        internal void FillVisitedPath(List<StrategicMapNode> allNodes, List<StrategicMapNode> path)
        {
            List<string> visited = VisitedNodeNames;
            for (int i = 0; i < visited.Count; i++)
            {
                string nodeUniqueId = visited[i];
                if (!TryGetNodeById(allNodes, nodeUniqueId, out var node)) continue;
                path.Add(node);
            }
        }
        internal void SetCurrentNodeSeed(int seed) => _currentNodeSeed = seed;

        /// <summary>
        /// Snapshots are paired with allNodes by index: existing entries are overwritten in place
        /// and extra nodes are appended, so allNodes must keep the same order between saves. An
        /// empty first history entry is replaced by the entry point being recorded.
        /// </summary>
        internal void SaveMap(List<StrategicMapNode> allNodes)
        {
            List<string> visitedNodeNames = VisitedNodeNames;
            string currentNodeId = visitedNodeNames.First();
            if (currentNodeId.IsNullOrEmpty() && TryGetFirstNode(allNodes, out var first))
                visitedNodeNames.Add(currentNodeId = first.UniqueId);
            List<NodeData> nodes = SaveData.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                var nodeData = nodes[i];
                var node     = allNodes[i];
                nodeData.NodeId = node.UniqueId;
                nodeData.Seed = node.Seed;
                // Overwriting refreshes every field, so the rewards match the node's new mission.
                nodeData.MissionId = node.GetMission(out var picked).Safe()?.UniqueId;
                nodeData.IsNarrative = node.IsNarrative;
                // Rewards come from the same pick that GetMission returned.
                nodeData.Rewards = new(picked.mainReward, picked.secondaryReward);
            }
            for (int i = nodes.Count; i < allNodes.Count; i++)
            {
                var node = allNodes[i];
                node.GetMission(out var pickedMission);
                var nodeData = new NodeData
                {
                    NodeId = node.UniqueId,
                    Seed = node.Seed,
                    MissionId = pickedMission.mission.Safe()?.UniqueId,
                    IsNarrative = node.IsNarrative,
                    Rewards = new(pickedMission.mainReward , pickedMission.secondaryReward),
                };
                nodes.Add(nodeData);
            }
        }
        
        /// <summary>
        /// Returns false at once when there are no snapshots, and also false when any node lacks a
        /// snapshot, although the other nodes are still restored. The node named by the first
        /// history entry, or else the entry point, is restored as EntryPoint; all others become
        /// Standard. For example, with history [A, B], A becomes EntryPoint and both A and B are
        /// marked Visited.
        /// </summary>
        internal bool TryRestoreMap(List<StrategicMapNode> allNodes)
        {
            List<NodeData> nodes = SaveData.Nodes;
            if (nodes.IsNullOrEmpty()) return false;
            string currentNodeId = SaveData.VisitedNodeNames.First();
            if (currentNodeId.IsNullOrEmpty() && TryGetFirstNode(allNodes, out var first)) currentNodeId = first.UniqueId;
            bool success = true;
            foreach (var node in allNodes)
            {
                string nodeId = node.UniqueId;
                if (!TryGetNodeDataById(nodes, nodeId, out var data))
                {
                    success = false;
                    continue;
                }
                var sheet = _missionsTable.GetSheet(data.MissionId);
                node.SetNodeSeed(data.Seed);
                node.RestoreType(currentNodeId == nodeId ? EStrategicNodeType.EntryPoint : EStrategicNodeType.Standard);
                var rewards = data.Rewards;
                // Declared per node, so a node whose reward lookup fails gets no reward.
                MissionReward mainReward = default, secondaryReward = default;
                // Each lookup fills its reward by ref only when it finds one.
                rewards.TryGetReward(sheet, ref mainReward  , EMissionRewardCategory.Main);
                rewards.TryGetReward(sheet, ref secondaryReward, EMissionRewardCategory.Secondary);
                SPickedMission pickedMission = new SPickedMission
                {
                    mission = sheet,
                    mainReward = mainReward,
                    secondaryReward = secondaryReward
                };

                var visitedNodeNames = SaveData.VisitedNodeNames;
                bool isVisited = visitedNodeNames.Contains(nodeId);
                node.SetState(EStrategicNodeState.Visited, isVisited);
                node.SetPickedMission(pickedMission);
                node.SetIsNarrative(data.IsNarrative);
            }

            return success;
        }
        
        /// <summary>
        /// True when any snapshot's mission id equals the id of any given mission; the pooled id
        /// set is returned when the using block ends.
        /// </summary>
        public bool HasAnyMission(List<MissionSheet> missions)
        {
            using (missions.PoolIds(out var ids))
            {
                foreach (var nodeData in SaveData.Nodes)
                {
                    if (ids.Contains(nodeData.MissionId)) return true;
                }
                return false;
            }
        }
        
        /// <summary>
        /// Returns the seed of the first snapshot holding this mission, or -1 for a null sheet or
        /// no match.
        /// </summary>
        public int MissionRandomSeed(MissionSheet sheet)
        {
            if (sheet.IsNull()) return -1;
            foreach (var nodeData in SaveData.Nodes)
            {
                if (nodeData.MissionId == sheet.UniqueId)
                    return nodeData.Seed;
            }
            return -1;
        }
        public int GetRandomSeed() => SaveData.PickedRandomSeed ? SaveData.RandomSeed : -1;
        /// <summary>
        /// Marks the seed as picked, so the next SetRandomSeed(true) uses it instead of drawing one
        /// from the clock.
        /// </summary>
        public void OverrideRandomSeed(int seed)
        {
            SaveData.PickedRandomSeed = true;
            SaveData.RandomSeed = seed;
        }
        /// <summary>
        /// The next SetRandomSeed(true) draws a fresh seed from the clock.
        /// </summary>
        public void ResetRandomSeed()
        {
            SaveData.PickedRandomSeed = false;
            SaveData.RandomSeed = -1;
        }
        /// <summary>
        /// TryRestoreMap returns false until SaveMap runs again.
        /// </summary>
        public void ResetNodes() => SaveData.Nodes.Clear();
        public void AfterOutpost() => SaveData.LatestNodeIsBoss = false;
        
        /// <summary>
        /// No adjacency check is made; the name is appended even when it is already present, and
        /// all of the latest-node fields are overwritten.
        /// </summary>
        public void ForceGoTo(StrategicMapNode node, int regionIndex)
        {
            var data = SaveData;
            data.VisitedNodeNames.Add(node.name);
            data.LatestNodeIsBoss = node.Type == EStrategicNodeType.Boss;
            data.LatestNodeIsMiniBoss = node.Type == EStrategicNodeType.MiniBoss;
            data.LatestNodeIsNarrative = node.IsNarrative;
            data.LatestNodeRegionIndex = regionIndex;
        }

        /// <summary>
        /// The caller must dispose the returned pooled list; it holds each distinct non-null sheet
        /// found among the snapshots.
        /// </summary>
        public PoolableList<MissionSheet> PoolMissions(out List<MissionSheet> missions)
        {
            var poolableMissions = PoolableList<MissionSheet>.Pool(out missions);
            foreach (var nodeData in SaveData.Nodes)
            {
                var sheet = _missionsTable.GetSheet(nodeData.MissionId);
                missions.AddNotNullNoDuplicate(sheet);
            }
            return poolableMissions;
        }

        /// <summary>
        /// Drops all progress, including the random seed; the captured Random state fields are left
        /// as they are.
        /// </summary>
        public void Clear() => _data = new();

        public string Serialize() => JsonUtility.ToJson(SaveData);
        public void Deserialize(string json) => _data = JsonUtility.FromJson<Data>(json);


        private bool IsNeighbour(StrategicMapNode node1, StrategicMapNode node2) => 
            node1.Neighbours.Contains(node2) ||
            node2.Neighbours.Contains(node1);
        /// <summary>
        /// Takes the first EntryPoint in list order, without the active check that
        /// TryGetNeighbourOfType applies.
        /// </summary>
        private bool TryGetFirstNode(List<StrategicMapNode> allNodes, out StrategicMapNode firstNode)
        {
            foreach (var node in allNodes)
            {
                if (node.Type != EStrategicNodeType.EntryPoint) continue;
                firstNode = node;
                return true;
            }
            firstNode = default;
            return false;
        }
        private bool TryGetNeighbour(StrategicMapNode node, string uniqueId, out StrategicMapNode neighbour) =>
            TryGetNodeById(node.Neighbours, uniqueId, out neighbour);
        /// <summary>
        /// Linear search that returns the first node with a matching id.
        /// </summary>
        private bool TryGetNodeById(List<StrategicMapNode> allNodes, string uniqueId, out StrategicMapNode node)
        {
            foreach (var candidate in allNodes)
            {
                if (candidate.UniqueId != uniqueId) continue;
                node = candidate;
                return true;
            }
            node = null;
            return false;
        }
        /// <summary>
        /// Linear search that returns the first snapshot with a matching NodeId.
        /// </summary>
        private bool TryGetNodeDataById(List<NodeData> allNodes, string uniqueId, out NodeData node)
        {
            foreach (var candidate in allNodes)
            {
                if (candidate.NodeId != uniqueId) continue;
                node = candidate;
                return true;
            }
            node = null;
            return false;
        }
        /// <summary>
        /// Skips neighbours that are inactive or disabled, even when their type matches.
        /// </summary>
        private bool TryGetNeighbourOfType(StrategicMapNode node, EStrategicNodeType type, out StrategicMapNode neighbour)
        {
            foreach (var candidate in node.Neighbours)
            {
                if (!candidate.isActiveAndEnabled || candidate.Type != type) continue;
                neighbour = candidate;
                return true;
            }
            neighbour = null;
            return false;
        }

        /// <summary>
        /// An empty id picks the first reward; an id that matches nothing returns null.
        /// </summary>
        private MissionReward GetReward(List<MissionReward> rewards, string rewardId)
        {
            if (rewardId.IsNullOrEmpty()) return rewards.First();
            foreach (var candidate in rewards)
            {
                if (candidate.RewardType.UniqueId != rewardId) continue;
                return candidate;
            }
            return null;
        }
    }
}
