/*
 * Drives the strategic map's mission-selection state. It lays out a campaign's regions, fills
 * their nodes with missions, and turns a click on a node into a mission choice and a request for
 * the next state. SetUpCampaign pairs each region with a region sheet, links neighbouring regions
 * and then calls SetUpNodes. SetUpNodes restores or generates the missions, wires node callbacks,
 * prunes nodes with no route to the boss, draws the walked path and places the player marker.
 * Region and node lists are rebuilt on demand from the region selector into pooled lists. The
 * preview transition reads the selected node it exposes.
 */
using System;
using System.Collections.Generic;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Characters;
using Rentetor.ValleLia.Missions;
using Rentetor.ValleLia.Missions.UI;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    public class MissionSelectionController : Rentetor.Tools.FSM.StateController
    {
        /// <summary>
        /// When set, SetGraph resets to None and blocks every node that has no open route to the
        /// boss node.
        /// </summary>
        [SerializeField]                    Values.BoolValueRef    _verifyPathToBoss = new(false);
        /// <summary>
        /// When set, SetPath fills gaps in the walked path so that each pair of consecutive entries
        /// are map neighbours.
        /// </summary>
        [SerializeField]                    Values.BoolValueRef    _showContinuousPath = new(false);

        [SerializeField] private MissionSpawnFactory             _spawnMissionFactory;
        
        /// <summary>
        /// Written on a successful selection in OnNodeSelected and cleared in Activate; the two
        /// reward references below follow the same rule.
        /// </summary>
        [SerializeField] private MissionSheetReference           _selectedMission;
        [SerializeField] private MissionRewardReference          _selectedMissionMainReward;
        [SerializeField] private MissionRewardReference          _selectedMissionSecondaryReward;

        [SerializeField] private RegionSelectorController        _regionSelector;
        [SerializeField] private StrategicMapContext             _context;
        [SerializeField] private RectTransform               _playerSign;

        [SerializeField] private CharacterReference          _selectedCharacter;

        /// <summary>
        /// Runtime-only state: the node holding the Current state after setup, and the last clicked
        /// node. Activate resets both.
        /// </summary>
        [NonSerialized] private StrategicMapNode _current;
        [NonSerialized] private StrategicMapNode _selectedNode;

        private Action<StrategicMapNode> _onNodeSelectedAction;
        /// <summary>
        /// Cached so that every node subscribes the same delegate instance, and SetButtons
        /// allocates no new delegate per node.
        /// </summary>
        private Action<StrategicMapNode> OnNodeSelectedAction => _onNodeSelectedAction ??= OnNodeSelected;

        internal StrategicMapNode SelectedNode => _selectedNode;
        internal RectTransform    PlayerSign   => _playerSign;
        
        public void SetUpCampaign(CampaignSheet campaign)
        {
            // With no campaign the region view is cleared, but SetUpNodes still runs over whatever
            // regions are active.
            if (campaign == null)
            {
                _regionSelector.SetupView(null);
                SetUpNodes();
                return;
            }
            
            _regionSelector.SetupView(campaign);
            using (PoolableList<RegionSheet>.Pool(out List<RegionSheet> sheets))
            using (PoolableList<MapRegion>.Pool(out List<MapRegion> regions))
            {
                // Regions and sheets are paired by list position; when a region's sheet is null,
                // SetUp hides that region.
                campaign.FillRegions(sheets);
                _regionSelector.FillRegions(regions);
                
                // The marker stays hidden until SetCurrent finds a Current node.
                _playerSign.SafeSetGameobjectActive(false);

                int regionCount = regions.Count;
                for (int i = 0; i < regionCount; i++)
                {
                    MapRegion region = regions.SafeGetWithDefault(i);
                    RegionSheet sheet   = sheets.SafeGetWithDefault(i);
                    region.campaign = campaign;
                    SetUp(region, sheet);
                }

                // Each region is linked only to the next one in list order. With 3 regions the
                // pairs are 0-1 and 1-2, and the last region gets no successor.
                for (int i = 0; i < regionCount - 1; i++)
                {
                    MapRegion region     = regions.SafeGetWithDefault(i);
                    MapRegion nextRegion = regions.SafeGetWithDefault(i + 1);
                    region.TryConnectRegion(nextRegion);
                }
            }
            SetUpNodes();
        }
        
        public void SetUpNodes()
        {
            using (PoolableList<MapRegion>.Pool(out List<MapRegion> regions))
            using (PoolableList<StrategicMapNode>.Pool(out List<StrategicMapNode> allNodes))
            {
                // Only active regions and their active nodes take part; both helpers append to the
                // lists they are given.
                FillRegions(regions, false);
                FillNodes(allNodes, false);
                
                // Picked missions are cleared first, so both the restore and a fresh generation
                // start from empty nodes.
                ClearNodes(allNodes);
                
                // Always get the same seed in SpawnLogics randoming
                int seed = _context.SetRandomSeed(true);
                // A saved map is restored when possible. Otherwise missions are generated from the
                // seed and the result is saved, so a later call restores it instead.
                if(!_context.TryRestoreMap(allNodes))
                {
                    _spawnMissionFactory.Compute(regions, seed).SetupNodes();
                    _context.SaveMap(allNodes);
                }
                
                int regionCount = regions.Count;

                _playerSign.SafeSetGameobjectActive(false);
                
                // The call with false closes the seeded section that the call with true opened
                // above, once generation is done.
                _context.SetRandomSeed(false);
                
                SetButtons(allNodes);
                // Order matters here: SetGraph sets node states, and the Current lookup, the
                // visited path and the region visited flags below all read those states.
                SetGraph(allNodes);

                // Spawn player at current node :
                TryGetFirstNodeOfState(allNodes, EStrategicNodeState.Current, out StrategicMapNode current);
                
                // If no node holds Current, current is null and SetCurrent leaves the marker
                // hidden.
                SetPath(regions, allNodes);
                SetCurrent(current);

                // Passed the active region count so that SetRegions can hide region views past it.
                SetRegions(regionCount);
            }
        }

        private static void ClearNodes(List<StrategicMapNode> allNodes)
        {
            foreach (StrategicMapNode node in allNodes)
            {
                node.ClearPickedMission();
            }
        }
        
        /// <summary>
        /// Appends to the caller's list without clearing it. With includeInactive false, a region
        /// is kept only when its own GameObject is active.
        /// </summary>
        public void FillRegions(List<MapRegion> regions, bool includeInactive = false)
        {
            using (PoolableList<MapRegion>.Pool(out List<MapRegion> allRegions))
            {
            	_regionSelector.FillRegions(allRegions);
            	
            	foreach (MapRegion region in allRegions)
            	{
            	    if (includeInactive || region.SafeGetGameobjectActiveSelf())
            	    {
            		    regions.Add(region);
            	    }
            	}
            }
        }
        
        /// <summary>
        /// Appends the nodes of the kept regions; the same flag is passed on to each region's own
        /// node fill.
        /// </summary>
        public void FillNodes(List<StrategicMapNode> nodes, bool includeInactive = false)
        {
            using (PoolableList<MapRegion>.Pool(out List<MapRegion> allRegions))
            {
            	_regionSelector.FillRegions(allRegions);
            	
            	foreach (MapRegion region in allRegions)
            	{
            	    if (includeInactive || region.SafeGetGameobjectActiveSelf())
            	    {
            		    FillRegionNodes(nodes, region, includeInactive);
            	    }
            	}
            }
        }

        public int GetRegionIndex(StrategicMapNode node)
        {
            TryGetRegionIndex(node, out _, out int index);
            return index;
        }

        /// <summary>
        /// The index is the region's position in the selector's full list, inactive regions
        /// included, but only active nodes are searched. A node found nowhere gives false, a null
        /// region and -1. Each call builds a fresh node list for every region it tries.
        /// </summary>
        public bool TryGetRegionIndex(StrategicMapNode node, out MapRegion region, out int index)
        {
            using (PoolableList<MapRegion>.Pool(out List<MapRegion> allRegions))
            {
            	_regionSelector.FillRegions(allRegions);
            	
            	int count = allRegions.Count;
            	for (int i = 0; i < count; i++)
            	{
            	    region = allRegions.SafeGetWithDefault(i);
            	    using (PoolableList<StrategicMapNode>.Pool(out List<StrategicMapNode> nodes))
            	    {
            	        FillRegionNodes(nodes, region, false);
            
            	        if (nodes.Contains(node))
            	        {
            	            index = i;
            	            return true;
            	        }
                    }
            	}

            	region = null;
            	index  = -1;
            	return false;
            }
        }
        
        /// <summary>
        /// Runs each time the state is entered: the runtime selection and the three mission
        /// references are cleared. Node setup is not redone here.
        /// </summary>
        protected override void Activate()
        {
            _current = null;
            _selectedNode = null;
            _selectedMission.SafeSetObject(null);
            _selectedMissionMainReward.SafeSetObject(null);
            _selectedMissionSecondaryReward.SafeSetObject(null);
        }

        protected override void CleanUp() { }

        protected override void Deactivate() { }

        protected override void UpdateController() { }
        
        private void FillRegionNodes(List<StrategicMapNode> nodes, MapRegion region, bool includeInactive)
        {
            if (region.IsNull())
            {
                return;
            }

            region.FillNodes(nodes, includeInactive);
        }

        /// <summary>
        /// Handler subscribed to every node's SelectionCallback. A null node resets the context's
        /// node seed to the current node's seed, or 0 when there is none.
        /// </summary>
        private void OnNodeSelected(StrategicMapNode node)
        {
            _selectedNode = node;
            
            if (_selectedNode == null)
            {
                _context.SetCurrentNodeSeed(_current?.Seed ?? 0);
                return;
            }

            _context.SetCurrentNodeSeed(_selectedNode.Seed);
            
            MissionSheet mission = _selectedNode.GetMission(out SPickedMission pickedMission);
            
            // The seed and _selectedNode are already set even when the node can't be reached. Only
            // the mission references and the state change are skipped, so the FSM stays in this
            // state.
            if (!_context.CanGoTo(_selectedNode))
                return;
            
            _selectedMission           .SafeSetObject(mission);
            _selectedMissionMainReward.SafeSetObject(pickedMission.mainReward);
            _selectedMissionSecondaryReward .SafeSetObject(pickedMission.secondaryReward);
            // Clears any previously chosen character for the new mission.
            _selectedCharacter                       .SetObject(null);
            
            // Asks the FSM to move on; OpenMissionPreviewTransition then reads SelectedNode.
            TryRequestNextState();
        }
        
        private void SetUp(MapRegion region, RegionSheet sheet)
        {
            if (region.IsNull())
            {
                return;
            }

            // A null sheet hides the region and its UI. A sheet or biome is assigned only when
            // present, so a missing one leaves the region's earlier value in place. BuildNodes
            // runs either way.
            bool activate = sheet.IsNotNull();
            bool activateBiome = activate && sheet.Biome.IsNotNull();
            region.SafeSetGameobjectActive(activate);
            region.UI.SafeSetGameobjectActive(activate);
            
            if (activate)
            {
                region.sheet = sheet;
            }
            if (activateBiome)
            {
                region.biome = sheet.Biome;
            }
            region.BuildNodes();
        }
        
        private void SetButtons(List<StrategicMapNode> nodes)
        {
            foreach (StrategicMapNode node in nodes)
            {
                // Removing before adding keeps each node at one subscription when SetUpNodes runs
                // again.
                node.SelectionCallback -= OnNodeSelectedAction;
                node.SelectionCallback += OnNodeSelectedAction;
            }
        }
        
        private void SetGraph(List<StrategicMapNode> nodes)
        {
            StrategicMapNode boss = null;
            // The context sets node states first; everything after this only runs when
            // _verifyPathToBoss is set.
            _context.SetNodeStates(nodes);

            if (!_verifyPathToBoss)
            {
                return;
            }
            // Pathfinding : allow only path that connect to the boss by checking that there are available path from nodes to boss
            List<Node> pathfindingNodes = new(nodes.Count);
            // Every neighbour link becomes an edge of cost 1; the capacity assumes about four
            // neighbours per node. If several nodes are of type Boss, the last one found is used.
            List<Edge> pathfindingEdges = new(nodes.Count * 4);
            foreach (StrategicMapNode node in nodes)
            {
                pathfindingNodes.Add(node.Node);
                foreach (StrategicMapNode neighbour in node.Neighbours)
                {
                    Edge edge = node.Node.Connect(neighbour.Node, 1);
                    pathfindingEdges.Add(edge);
                }
                
                if (node.Type == EStrategicNodeType.Boss)
                {
                    boss = node;
                }
            }

            foreach (StrategicMapNode node in nodes)
            {
                // Current and Visited nodes are blocked so that a route to the boss can't pass
                // back through them.
                bool blocked = node.HasState(EStrategicNodeState.Current) || node.HasState(EStrategicNodeState.Visited);
                node.Node.BlockNode(blocked);
            }

            DijkstraGraph graph = new(pathfindingNodes, pathfindingEdges);
            NodePath path = new();
            // Nodes are checked in list order, and a failing node is blocked at once, so later
            // searches can't route through it either.
            foreach (StrategicMapNode node in nodes)
            {
                if (node == boss)
                {
                    continue;
                }
                
                if (boss != null)
                {
                    graph.FindPath(path, node.Node, boss.Node);
                }

                // A zero distance is taken as no route: the node's state is reset to None and the
                // node is blocked.
                if (path == null || path.Distance == 0)
                {
                    node.SetState(EStrategicNodeState.None);
                    node.Node.BlockNode(true);
                }
            }
        }
        
        private void SetPath(List<MapRegion> regions, List<StrategicMapNode> nodes)
        {
            if (regions.IsNullOrEmpty())
            {
                return;
            }
            
            using (PoolableList<StrategicMapNode>.Pool(out List<StrategicMapNode> visitedPath))
            {
                // The context supplies the walked nodes in order, and every region receives the
                // same list.
                _context.FillVisitedPath(nodes, visitedPath);

                if (_showContinuousPath)
                {
                    FillPathWithContinuousNodes(visitedPath);
                }
                

                foreach (MapRegion region in regions)
                {
                    region.SetVisitedPath(visitedPath);
                }
            }
        }

        /// <summary>
        /// Rewrites path in place so that each consecutive pair are map neighbours, inserting the
        /// path's own nodes needed to walk between them.
        /// </summary>
        private static void FillPathWithContinuousNodes(List<StrategicMapNode> path)
        {
            using (PoolableList<Edge>.Pool(out List<Edge> edges))
            using (PoolableList<Node>.Pool(out List<Node> nodes))
            using (PoolableDictionary<Node, StrategicMapNode>.Pool(out Dictionary<Node, StrategicMapNode> toMapNode))
            {
                // Create Graph from only path nodes
                DijkstraGraph graph = new(nodes, edges);
                NodePath dijkstraPath = new();
                foreach (StrategicMapNode stratNode in path)
                {
                    Node node = stratNode.Node;
                    // Clears edges left by earlier graph building, such as SetGraph's, so only the
                    // edges added here remain on these nodes. Each node starts out blocked.
                    node.ClearAllEdges();
                    node.SetBlocked(true);
                    nodes.Add(node);
                    toMapNode[node] = stratNode;
                    
                    foreach (StrategicMapNode neighbour in stratNode.Neighbours)
                    {
                        Node neighbourNode = neighbour.Node;
                        Edge edge = node.Connect(neighbourNode, 1);
                        edges.Add(edge);
                    }
                }
                
                // Find missing nodes so all path nodes are adjacent and can be followed by player
                for (var i = 1; i < path.Count; i++)
                {
                    StrategicMapNode from = path[i - 1];
                    StrategicMapNode to = path[i];
                    Node fromNode = from.Node;
                    Node toNode = to.Node;
                    
                    bool isAdjacent = from.Neighbours.Contains(to);
                    // Nodes are unblocked only as the loop reaches them. Each search can therefore
                    // pass only through earlier path entries and the two endpoints, so gaps are
                    // filled with nodes already walked.
                    fromNode.SetBlocked(false);
                    toNode.SetBlocked(false);
                    if (!isAdjacent)
                    {
                        graph.FindPath(dijkstraPath, fromNode, toNode);
                        if (dijkstraPath != null && dijkstraPath.Distance != 0)
                        {
                            List<Node> dijkstraNodes = dijkstraPath.Nodes;
                            // The endpoints are skipped, and only nodes found in toMapNode are
                            // inserted. Example: for path A, C with route A-B-C, B is inserted at
                            // 1 and i becomes 2, which points at C again. The loop's increment
                            // then moves past the pair B-C, which is now adjacent.
                            for (var j = 1; j < dijkstraNodes.Count - 1; j++)
                            {
                                if (toMapNode.TryGetValue(dijkstraNodes[j],
                                        out StrategicMapNode stratNode))
                                {
                                    path.Insert(i++, stratNode);
                                }
                            }

                            // Cleared only after a route was found, ready for the next search.
                            dijkstraPath.Clear();
                        }
                    }
                }

                // Clean up nodes and graph
                foreach (Node node in nodes)
                {
                    node.ClearAllEdges();
                }
                edges.FreeAndClear();
            }
        }
        
        private void SetCurrent(StrategicMapNode current)
        {
            _current = current;
            // With no current node the seed becomes 0 and the marker stays hidden, as SetUpNodes
            // left it.
            _context.SetCurrentNodeSeed(current?.Seed ?? 0);
            
            if (current == null)
                return;
            
            _playerSign.SafeSetGameobjectActive(true);
            _playerSign.position = current.transform.position;
        }
        
        private void SetRegions(int regionCount)
        {
            using (PoolableList<MapRegion>.Pool(out List<MapRegion> regions))
            {
                _regionSelector.FillRegions(regions);
                
                // A region view counts as visited when any of its node views has a node in the
                // Visited state.
                foreach (RegionUI regionView in _regionSelector.MapView.Regions)
                {
                    bool isVisited = false;
                    foreach (NodeUI node in regionView.Nodes)
                    {
                        if (node.Node == null || !node.Node.HasState(EStrategicNodeState.Visited))
                        {
                            continue;
                        }
                        
                        isVisited = true;
                        break;
                    }

                    int index = GetRegionIndex(regionView);
                    // Views whose index reaches regionCount are hidden. A view with no node found
                    // in any region gets -1, so it stays active.
                    regionView.SafeSetGameobjectActive(index < regionCount);

                    regionView.SetVisited(isVisited);
                }
            }
        }
        
        private bool TryGetFirstNodeOfType(IEnumerable<StrategicMapNode> nodes, EStrategicNodeType type, out StrategicMapNode node)
        {
            foreach (StrategicMapNode n in nodes)
            {
                if (n.Type != type)
                    continue;

                node = n;
                return true;
            }

            node = null;
            return false;
        }
        
        private bool TryGetFirstNodeOfState(IEnumerable<StrategicMapNode> nodes, EStrategicNodeState state, out StrategicMapNode node)
        {
            foreach (StrategicMapNode n in nodes)
            {
                if (!n.HasState(state))
                    continue;

                node = n;
                return true;
            }

            node = null;
            return false;
        }
        
        /// <summary>
        /// Returns the region index of the first node view whose node is found in a region, or -1.
        /// </summary>
        private int GetRegionIndex(RegionUI region)
        {
            foreach (NodeUI node in region.Nodes)
            {
                int index = GetRegionIndex(node.Node);

                if (index >= 0)
                {
                    return index;
                }
            }

            return -1;
        }

        [Serializable]   
        private class RegionPivotOffset
        {
            public RegionUI region;
            public Vector2 pivotOffset = Vector2.one / 2;
        }   
    }
}
