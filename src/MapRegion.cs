/*
 * A strategic map region that owns a list of node components, builds them from a region UI,
 * answers lookups over them and relays the UI's selection events to its own subscribers.
 * BuildNodes pairs one pooled node with each NodeUI by index and hands each node this region;
 * SetupLayout and TryConnectRegion then configure those nodes. Selection flows from the RegionUI
 * into OnSelectionCallback, then OnSelection, then to every callback added through
 * ListenSelection. The subscription to the UI follows the component's enabled state and moves to
 * the new UI when ConnectUI swaps it.
 */
using System;
using System.Collections.Generic;
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using Rentetor.Tools.Navigation;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/Strategic Map/MapRegion")]
    public class MapRegion : MonoBehaviour, INavigableGroupSelected
    {
        [SerializeField]
        private RegionUI _ui = null;
        public RegionUI UI => _ui;

        /// <summary>
        /// A concrete, non-generic subclass so the pooler can be declared as a serialized field.
        /// </summary>
        [Serializable]
        private class NodePooler : BehaviourPooler<StrategicMapNode>
        {
            public NodePooler(int initialCount) : base(initialCount)
            {
            }
        }

        [SerializeField]
        private NodePooler _pooler = null;

        /// <summary>
        /// BuildNodes fills this so that entry i belongs to the UI's node i; the lookups below walk
        /// it in that order, so the first match wins.
        /// </summary>
        [SerializeField]
        private List<StrategicMapNode> _nodes = null;

        public BiomeSheet biome = null;
        public CampaignSheet campaign = null;
        public RegionSheet sheet = null;

        public Color mainColor = Color.red;

        private Action<RegionUI> _onSelectionCallback = null;
        /// <summary>
        /// Cached so the same delegate instance is passed to the UI when subscribing and when
        /// unsubscribing.
        /// </summary>
        private Action<RegionUI> OnSelectionCallback => _onSelectionCallback ??= _ => OnSelection();

        private void OnEnable()
        {
            this.Register(true);
        }

        private void OnDisable()
        {
            this.Register(false);
        }

        private void OnDrawGizmos()
        {
            if (_nodes.IsNullOrEmpty()) return;
            Gizmos.color = Color.red.SetAlpha(0.5f);
            Bounds bounds = _nodes.GetBounds();
            // Draws a line from the region's position to the nearest point of its nodes' bounds,
            // then the bounds' outline in the XY plane; with min (0,0) and size (4,2) the edges
            // run from (0,0) to (4,0) and (0,2), and from (4,2) back to (0,2) and (4,0).
            Gizmos.DrawLine(this.transform.position, bounds.ClosestPoint(this.transform.position));
            Gizmos.DrawLine(bounds.min, bounds.min + bounds.size.x * Vector3.right);
            Gizmos.DrawLine(bounds.min, bounds.min + bounds.size.y * Vector3.up);
            Gizmos.DrawLine(bounds.max, bounds.max - bounds.size.x * Vector3.right);
            Gizmos.DrawLine(bounds.max, bounds.max - bounds.size.y * Vector3.up);
        }

        private Action<MapRegion> _onSelection = null;
        private List<UnityEngine.Object> _listeners = null;
        private List<UnityEngine.Object> Listeners => _listeners ??= new List<UnityEngine.Object>();

        /// <summary>
        /// Passing true adds the callback and records the listener, and passing false removes both;
        /// adding the same callback twice makes it fire twice per selection.
        /// </summary>
        public void ListenSelection(UnityEngine.Object listener, Action<MapRegion> callback, bool toggle)
        {
            if (toggle)
            {
                _onSelection += callback;
                this.Listeners.Add(listener);
            }
            else
            {
                this.Listeners.Remove(listener);
                _onSelection -= callback;
            }
        }
        /// <summary>
        /// Appends to the caller's list without clearing it, and skips nodes whose GameObject is
        /// inactive unless includeInactive is set.
        /// </summary>
        public void FillNodes(List<StrategicMapNode> nodes, bool includeInactive = false)
        {
            foreach (StrategicMapNode node in _nodes)
            {
                if (!includeInactive && !node.SafeGetGameobjectActiveSelf()) continue;
                nodes.AddNotNullNoDuplicate(node);
            }
        }

        /// <summary>
        /// While enabled, the subscription is moved from the old UI to the new one; while disabled
        /// only the field changes, and OnEnable subscribes later.
        /// </summary>
        public void ConnectUI(RegionUI regionUI)
        {
            if (base.isActiveAndEnabled)
            {
                this.Register(false);
                _ui = regionUI;
                this.Register(true);
            }
            else _ui = regionUI;
        }

        public bool TryGetNodeOfType(EStrategicNodeType type, out StrategicMapNode node, bool includeInactive = false)
        {
            if (_nodes.IsNullOrEmpty())
            {
                node = null;
                return false;
            }
            foreach (StrategicMapNode candidate in _nodes)
            {
                if (!includeInactive && !candidate.SafeGetGameobjectActiveSelf()) continue;
                if (candidate.Type == type)
                {
                    node = candidate;
                    return true;
                }
            }
            node = null;
            return false;
        }

        public bool TryGetNodeOfState(EStrategicNodeState state, out StrategicMapNode node, bool includeInactive = false)
        {
            if (_nodes.IsNullOrEmpty())
            {
                node = null;
                return false;
            }
            foreach (StrategicMapNode candidate in _nodes)
            {
                if (!includeInactive && !candidate.SafeGetGameobjectActiveSelf()) continue;
                // HasFlag is true when every bit of state is set in the node's state, so a node
                // that carries several flags matches any one of them.
                if (candidate.State.HasFlag(state))
                {
                    node = candidate;
                    return true;
                }
            }
            node = null;
            return false;
        }

        public void BuildNodes()
        {
            RegionUI regionUI = _ui;
            // Without a UI the pooler is called with no count and no nodes are built.
            if (regionUI.IsNull())
            {
                _pooler.FreeOrGetCount(_nodes);
                return;
            }
            if (this.transform is RectTransform transform && regionUI.transform is RectTransform regionUITransform) transform.SetRectWithCurrentAnchors(regionUITransform);

            List<NodeUI> nodesUI = regionUI.Nodes;
            int count = nodesUI.SafeCount();
            // The loop below indexes _nodes up to count, so it relies on this call to leave at
            // least that many entries.
            _pooler.FreeOrGetCount(_nodes, count);

            for (int i = 0; i < count; i++)
            {
                StrategicMapNode node = _nodes[i];
                NodeUI nodeUI = nodesUI[i];
                node.Build(this, nodeUI);
                node.RentetorSetDirty();
            }
        }

        /// <summary>
        /// Nodes that have no config for this entry keep their current setup, and the node whose id
        /// equals the entry id is flagged as the entry.
        /// </summary>
        public void SetupLayout(RegionSheet.SLayout layout)
        {
            string entry = layout.EntryId;
            string id;
            foreach (StrategicMapNode node in _nodes)
            {
                id = node.UniqueId;
                if (!sheet.TryGetNodeConfig(entry, id, out var config)) continue;
                node.SetupConfig(entry == id, config);
            }
        }

        /// <summary>
        /// Links this region's first active boss node to the next region's first active entry node,
        /// and returns false without changes when the next region is null or either node is
        /// missing.
        /// </summary>
        public bool TryConnectRegion(MapRegion nextRegion)
        {
            if (nextRegion.IsNull() ||
                !this.TryGetNodeOfType(EStrategicNodeType.Boss, out var thisExit, false) ||
                !nextRegion.TryGetNodeOfType(EStrategicNodeType.EntryPoint, out var nextEntry)) return false;

            // Setup neighbourhood in the direction of the next region
            nextEntry.SetNeighbour(true, thisExit);
            return true;
        }

        public bool Contains(StrategicMapNode node)
        {
            return _nodes.Contains(node);
        }

        /// <summary>
        /// Keeps the current selection when it is active and has a StrategicMapNode in its parents.
        /// Otherwise it picks the first active node by state priority (ZoneNeighbour, then
        /// CurrentNeighbour, Current, Visited) and resolves that node to a navigable through the
        /// context.
        /// </summary>
        public bool TryGetSelected(NavigationContext context, ref INavigable selected)
        {
            if (selected.SafeIsActive() && selected.SafeGO().TryGetComponentInParent(true, out StrategicMapNode node)) return true;
            return (TryGetNodeOfState(EStrategicNodeState.ZoneNeighbour, out node)
                || TryGetNodeOfState(EStrategicNodeState.CurrentNeighbour, out node)
                || TryGetNodeOfState(EStrategicNodeState.Current, out node)
                || TryGetNodeOfState(EStrategicNodeState.Visited, out node))
                && context.TryGetNavigable(node.SafeGO(), out selected);
        }

        /// <summary>
        /// Matches by UI reference and, unlike the lookups above, includes inactive nodes.
        /// </summary>
        internal bool TryGetNode(NodeUI nodeUI, out StrategicMapNode node)
        {
            foreach (StrategicMapNode candidate in _nodes)
            {
                if (candidate.UI == nodeUI)
                {
                    node = candidate;
                    return true;
                }
            }
            node = null;
            return false;
        }

        internal void SetVisitedPath(List<StrategicMapNode> path)
        {
            this.UI.SetVisitedPath(path);
        }

        private void Register(bool toggle)
        {
            if (_ui.IsNull()) return;
            _ui.ListenSelection(this, OnSelectionCallback, toggle);
        }

        private void OnSelection()
        {
            // Passes this region to every callback registered through ListenSelection.
            _onSelection?.Invoke(this);
        }
    }
}
