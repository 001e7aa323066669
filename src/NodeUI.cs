/*
 * Drives the strategic map's interface. NodeUI mirrors a StrategicMapNode's state bits, type, seed
 * and hover into bindable value targets. PathUI derives its own flags from the two NodeUI ends it
 * links. RegionUI groups the nodes and paths and reports button clicks to selection listeners.
 * Node update and hover callbacks reach NodeUI, which forwards hover to subscribers such as
 * PathUI. Each component subscribes in OnEnable and unsubscribes in OnDisable. RegionUI also keeps
 * a static registry of live regions and one Selected region, and its editor helpers wire each path
 * to the nodes its rectangle overlaps.
 */
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using Rentetor.Tools.GUI;
using Rentetor.Tools.ValueTarget;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/StrategicMap/NodeUI")]
    public class NodeUI : MonoBehaviour
    {
        ////////////////////////////////////////////////////////////////////////
        // STATIC & CONSTS
        ////////////////////////////////////////////////////////////////////////

        private const StringComparison StringComparison = System.StringComparison.InvariantCultureIgnoreCase;

        /// <summary>
        /// Rule tested against each neighbour in SetState; an available node counts as newly
        /// available only when no neighbour matches it.
        /// </summary>
        private static readonly SNodeStateRule IsNewAvailableRule = new SNodeStateRule(EStrategicNodeState.Visited, EStrategicNodeState.Current);
      
        ////////////////////////////////////////////////////////////////////////
        // FIELDS
        ////////////////////////////////////////////////////////////////////////

        [SerializeField] private EStrategicNodeType _type;
        /// <summary>
        /// Optional anchor; Pivot falls back to this object's own RectTransform when it is unset.
        /// </summary>
        [SerializeField] private RectTransform _pivot;

        /// <summary>
        /// Holds the enclosing MapRegion sheet's UniqueId, but only for boss and mini-boss nodes;
        /// every other case clears it to an empty string.
        /// </summary>
        [SerializeField] private StringTarget _regionId;
        [SerializeField] private BoolTarget _isHover;
        [SerializeField] private BoolTarget _isCurrent;
        [SerializeField] private BoolTarget _isVisited;
        /// <summary>
        /// True for a ZoneNeighbour node that has no neighbour matching IsNewAvailableRule.
        /// </summary>
        [SerializeField] private BoolTarget _isNewAvailable;
        [SerializeField] private BoolTarget _isAvailable;
        [SerializeField] private BoolTarget _isTargetted;
        [SerializeField] private BoolTarget _isEntry;
        [SerializeField] private BoolTarget _isBoss;
        [SerializeField] private BoolTarget _isMiniBoss;
        /// <summary>
        /// Copied from the node's VisitedIndex on each node change; 0 when there is no node.
        /// </summary>
        [SerializeField] private IntTarget _visitedIndex;
        /// <summary>
        /// Refreshed whenever Node is assigned and on each node change; 0 without a node.
        /// </summary>
        [SerializeField] private IntTarget _seed;

        /// <summary>
        /// Views looked up by id in TryGetTransition and reset when the node changes;
        /// FillChildsTransition repopulates them from children.
        /// </summary>
        [SerializeField] private List<TransitionView> _transitions;

        private StrategicMapNode _node;
        /// <summary>
        /// Combined hover subscribers added through ListenHover, invoked with this NodeUI and the
        /// hover flag.
        /// </summary>
        private Action<NodeUI, bool> _onHoverCallback;
        private Action _onNodeChangeCallback;

        /// <summary>
        /// Objects recorded alongside each ListenHover subscription and removed on unsubscribe; the
        /// list is allocated on first access through Listeners.
        /// </summary>
        private List<UnityEngine.Object> _listeners;
        
        ////////////////////////////////////////////////////////////////////////
        // PROPERTIES
        ////////////////////////////////////////////////////////////////////////

        private Action OnNodeChangeCallback => _onNodeChangeCallback ?? (_onNodeChangeCallback = Node_OnChange);
        private List<UnityEngine.Object> Listeners => _listeners ?? (_listeners = new List<UnityEngine.Object>());

        /// <summary>
        /// Returns the serialized pivot if set. Otherwise returns this transform cast to
        /// RectTransform, which is null on a plain Transform.
        /// </summary>
        public RectTransform Pivot => _pivot.IsNotNull() ? _pivot : transform as RectTransform;
        /// <summary>
        /// Switching nodes moves this view's update and hover subscriptions from the old node to
        /// the new one. While the view is disabled only the field changes, and OnEnable registers
        /// later.
        /// </summary>
        public StrategicMapNode Node
        {
            get => _node;
            set
            {
                // The seed refresh runs before the equality check, so reassigning the same node
                // still updates _seed.
                _seed.SafeSetValue(value.Safe()?.Seed ?? 0);

                if (_node == value) return;

                if (isActiveAndEnabled)
                {
                    // Unregister from the old node before the swap, otherwise the old node would
                    // keep calling back into this view.
                    Register(false);

                    _node = value;

                    Register(true);
                }
                else
                    _node = value;

                // Resetable transitions return to their start for the new node; an unchanged node
                // returns early and skips this.
                ResetTransitions();
            }
        }

        /// <summary>
        /// SetState reads the type from the node itself, not from the serialized _type.
        /// </summary>
        [Obsolete("We use the node type field now")]
        public EStrategicNodeType Type => _type;

        ////////////////////////////////////////////////////////////////////////
        // METHODS
        ////////////////////////////////////////////////////////////////////////

        public void BuildSprites(Sprite dark, Sprite hover)
        {
        }

        /// <summary>
        /// Turns the state bits plus the node's type into the bound flags. Example: state Visited |
        /// ZoneNeighbour (4 | 16 = 20) sets _isVisited and _isAvailable and leaves _isCurrent and
        /// _isTargetted false. It sets _isNewAvailable only if no neighbour matches
        /// IsNewAvailableRule.
        /// </summary>
        public void SetState(EStrategicNodeState state)
        {
            _isVisited.SafeSetValue(state.HasFlag(EStrategicNodeState.Visited));

            bool isAvailable = state.HasFlag(EStrategicNodeState.ZoneNeighbour);
            _isAvailable.SafeSetValue(isAvailable);

            // The short-circuit && runs the neighbour scan only for available nodes; the scan
            // reads Node.Neighbours, so Node must be assigned when the state has ZoneNeighbour.
            bool isNewAvailable = isAvailable && !TryGetAnyNeighbourByState(IsNewAvailableRule, out _);
            _isNewAvailable.SafeSetValue( isNewAvailable );

            _isCurrent.SafeSetValue(state.HasFlag(EStrategicNodeState.Current));

            _isTargetted.SafeSetValue(state.HasFlag(EStrategicNodeState.Targetted));

            var node = Node.Safe();
            // A missing node counts as Standard, so the entry, boss and mini-boss flags all go
            // false.
            var type = node?.Type ?? EStrategicNodeType.Standard;
            _isEntry.SafeSetValue( type == EStrategicNodeType.EntryPoint );

            bool isBoss = type == EStrategicNodeType.Boss;
            _isBoss.SafeSetValue( isBoss );

            bool isMiniBoss = type == EStrategicNodeType.MiniBoss;
            _isMiniBoss.SafeSetValue( isMiniBoss );

            // Only boss and mini-boss nodes reach the MapRegion lookup; if no MapRegion is found
            // among the node's parents, the region id is cleared as well.
            if (!(isBoss || isMiniBoss) || !node.TryGetComponentInParent(true, out MapRegion region))
            {
                _regionId.SafeSetValue( string.Empty ); 
            }
            else
            {
                var sheet = region.sheet.Safe();

                // A missing sheet passes null here rather than an empty string.
                _regionId.SafeSetValue(sheet?.UniqueId);
            }
        }

        /// <summary>
        /// Adds or removes the callback and its listener record together; to detach, pass the same
        /// callback that was attached.
        /// </summary>
        public void ListenHover(UnityEngine.Object listener, Action<NodeUI, bool> callback, bool toggle)
        {
            if (toggle)
            {
                _onHoverCallback += callback;

                Listeners.Add(listener);
            }
            else
            {
                Listeners.Remove(listener);

                _onHoverCallback -= callback;
            }
        }

        public bool TryGetTransition(string transitionName, out TransitionView transition)
        {
            // Looks up a transition view by id in the serialized list.
            return _transitions.TryGetComponentById(transitionName, out transition, StringComparison.InvariantCulture);
        }

        public void ClearRegion()
        {
            // Empties the region id without touching any other flag.
            _regionId.SafeSetValueIfChange( string.Empty );
        }

        ////////////////////////////////////////////////////////////////////////
        // LIFECYCLE
        ////////////////////////////////////////////////////////////////////////

        private void OnEnable()
        {
            // Registration follows the enabled state, so a disabled view gets no node callbacks.
            Register(true);
        }
        private void OnDisable()
        {
            Register(false);
        }

        /// <summary>
        /// Subscribes or unsubscribes both the node's update callback and its hover event; with no
        /// node assigned it does nothing.
        /// </summary>
        private void Register(bool toggle)
        {
            if (_node.IsNull())
                return;

            // The cached Node_OnChange delegate is passed both ways, so unregistering names the
            // same instance that was registered.
            _node.RegisterUpdateCallback( OnNodeChangeCallback, toggle);

            if (toggle)
                _node.HoverCallback += Node_OnHoverCallback;
            else
                _node.HoverCallback -= Node_OnHoverCallback;
        }

        /// <summary>
        /// Mirrors hover into _isHover, then forwards it with this view to the ListenHover
        /// subscribers.
        /// </summary>
        private void Node_OnHoverCallback(StrategicMapNode node, bool isHover)
        {
            _isHover.SafeSetValue( isHover );

            _onHoverCallback?.Invoke(this, isHover);
        }

        /// <summary>
        /// Full refresh on node update; a missing node resets the state to None and zeroes the seed
        /// and visited index.
        /// </summary>
        private void Node_OnChange()
        {
            StrategicMapNode node = Node.Safe();

            SetState(node?.State ?? EStrategicNodeState.None);

            _seed.SafeSetValue(node?.Seed ?? 0);
            _visitedIndex.SafeSetValue(node?.VisitedIndex ?? 0);
        }

        /// <summary>
        /// Returns the first neighbour the rule matches, in Node.Neighbours order. Returns false
        /// with a null neighbour when none match or the list is empty.
        /// </summary>
        private bool TryGetAnyNeighbourByState(SNodeRule rule, out StrategicMapNode neighbour)
        {
            foreach (StrategicMapNode n in Node.Neighbours)
            {
                if (rule.Match(n))
                {
                    neighbour = n;
                    
                    return true;
                }
            }

            neighbour = null;
            
            return false;
        }

        private void ResetTransitions()
        {
            // Only ResetableTransitionView entries are reset; the other views keep their current
            // state.
            foreach (TransitionView transition in _transitions)
                if (transition is ResetableTransitionView resetable)
                    resetable.ResetTransition();
        }

        private void FillChildsTransition()
        {
            // Replaces the list contents with every TransitionView on this object and its
            // children, including inactive ones.
            GetComponentsInChildren(true, _transitions);
        }
    }

    /// <summary>
    /// A pair of node rules tested against a path's two end nodes, optionally in both orientations.
    /// </summary>
    [Serializable]
    [Rentetor.Attributes.Drawers.DrawChildProperty("_from")]
    internal struct SPathRule
    {
        ////////////////////////////////////////////////////////////////////////
        // CONSTS & STATIC
        ////////////////////////////////////////////////////////////////////////

        public static readonly SPathRule Any = new SPathRule(SNodeStateRule.Any);

        ////////////////////////////////////////////////////////////////////////
        // FIELDS
        ////////////////////////////////////////////////////////////////////////

        [SerializeField]
        private SNodeRule _from;
        [SerializeField]
        private SNodeRule _to;
        /// <summary>
        /// When set, Match also accepts the rules with the two ends swapped.
        /// </summary>
        [SerializeField]
        private bool _anyDirection;

        ////////////////////////////////////////////////////////////////////////
        // PROPERTIES
        ////////////////////////////////////////////////////////////////////////

        public bool AnyDirection { get => _anyDirection; set => _anyDirection = value; }
        public SNodeRule From { get => _from; set => _from = value; }
        public SNodeRule To { get => _to; set => _to = value; }

        ////////////////////////////////////////////////////////////////////////
        // CTOR
        ////////////////////////////////////////////////////////////////////////
        
        public SPathRule(SNodeStateRule from, SNodeStateRule to, bool anyDirection)
        {
            _from = from;
            _to = to;
            _anyDirection = anyDirection;       
        }
        /// <summary>
        /// Defaults anyDirection to true.
        /// </summary>
        public SPathRule(SNodeStateRule from, SNodeStateRule to) : this(from, to, true)
        { }
        /// <summary>
        /// Single-rule form: From gets the rule, To is SNodeStateRule.Any, and both orientations
        /// are tried.
        /// </summary>
        public SPathRule(SNodeStateRule rule) : this(rule, SNodeStateRule.Any, true)
        { }

        ////////////////////////////////////////////////////////////////////////
        // METHODS
        ////////////////////////////////////////////////////////////////////////

        public bool Match(PathUI path)
        {
            // A null path never matches.
            if (path.IsNull())
                return false;

            // Each end resolves through its NodeUI's Node; a missing NodeUI or node gives null,
            // which is passed to the rule as it is.
            StrategicMapNode first = path.Node1.Safe()?.Node.Safe();
            StrategicMapNode second = path.Node2.Safe()?.Node.Safe();
            
            if (_from.Match(first) && _to.Match(second))            
                return true;            
            // When From equals To, the swapped test would repeat the forward one, so it is
            // skipped; one-way rules skip it too.
            if (!_anyDirection || _from.Equals(_to))
                return false;

            // Example: with From=A and To=B, if Node1 matches only B and Node2 only A, the forward
            // test fails and this swapped test succeeds.
            return _from.Match(second) && _to.Match(first);
        }

        ////////////////////////////////////////////////////////////////////////
        // CONVERT
        ////////////////////////////////////////////////////////////////////////

        public static implicit operator SPathRule(SNodeStateRule state) => new SPathRule(state);
    }

    /// <summary>
    /// Sets a path's used and available flags from its two end nodes and highlights the path while
    /// one end is hovered.
    /// </summary>
    [AddComponentMenu("ValleLia/StrategicMap/PathUI")]
    public class PathUI : MonoBehaviour
    {
        ////////////////////////////////////////////////////////////////////////
        // CONSTS & STATIC
        ////////////////////////////////////////////////////////////////////////

        private static readonly SPathRule IsUsedRule = new SPathRule(EStrategicNodeState.Visited, EStrategicNodeState.Visited);
        /// <summary>
        /// Used together with IsUsedRule in SetVisited: From is Current and To is Visited, tested
        /// in either order.
        /// </summary>
        private static readonly SPathRule IsNewPathRule = new SPathRule(EStrategicNodeState.Current, EStrategicNodeState.Visited);
        /// <summary>
        /// Single-state form: From is Visited, To is SNodeStateRule.Any, and both orientations are
        /// tried.
        /// </summary>
        private static readonly SPathRule IsAvailableRule = new SPathRule(EStrategicNodeState.Visited);
        /// <summary>
        /// From is Current and To is SNodeStateRule.Exclusion(Visited); it is consulted only after
        /// IsAvailableRule has matched.
        /// </summary>
        private static readonly SPathRule IsNewAvailableRule = new SPathRule(EStrategicNodeState.Current, SNodeStateRule.Exclusion(EStrategicNodeState.Visited));

        ////////////////////////////////////////////////////////////////////////
        // FIELDS
        ////////////////////////////////////////////////////////////////////////

        [SerializeField] private SpriteTarget _editorSprite;
        [SerializeField] private SpriteTarget _availableSprite;
        [SerializeField] private SpriteTarget _erasedSprite;
        [SerializeField] private SpriteTarget _highlightedSprite;
        [SerializeField] private SpriteTarget _usedSprite;

        /// <summary>
        /// Ends assigned by RegionUI.BuildPaths; either one can be null when fewer than two nodes
        /// overlap the path.
        /// </summary>
        [SerializeField] private NodeUI _pathNode1;
        [SerializeField] private NodeUI _pathNode2;
        
        [SerializeField] private BoolTarget _isAvailable;
        [SerializeField] private BoolTarget _isNewAvailable;
        [SerializeField] private BoolTarget _isUsed;
        [SerializeField] private BoolTarget _isNewUsed;
        /// <summary>
        /// True while a hovered end is a ZoneNeighbour and the other end is Visited.
        /// </summary>
        [SerializeField] private BoolTarget _isHighlight;

        [SerializeField] private List<TransitionView> _transitions;

        private Action<NodeUI, bool> _onHoverCallback;
        
        /// <summary>
        /// Cached so Register subscribes and unsubscribes the same delegate on both ends.
        /// </summary>
        private Action<NodeUI, bool> OnHoverCallback => _onHoverCallback ?? (_onHoverCallback = OnHover);

        ////////////////////////////////////////////////////////////////////////
        // PROPERTIES
        ////////////////////////////////////////////////////////////////////////

        public NodeUI Node1 { get => _pathNode1; set => _pathNode1 = value; }
        /// <summary>
        /// Changing an end while enabled leaves the hover subscription on the old end;
        /// subscriptions are taken in OnEnable and released in OnDisable.
        /// </summary>
        public NodeUI Node2 { get => _pathNode2; set => _pathNode2 = value; }

        ////////////////////////////////////////////////////////////////////////
        // METHODS
        ////////////////////////////////////////////////////////////////////////

        public bool TryGetTransition(string transitionName, out TransitionView transition)
        {
            return _transitions.TryGetComponentById(transitionName, out transition, StringComparison.InvariantCulture);
        }

        ////////////////////////////////////////////////////////////////////////
        // LIFECYCLE
        ////////////////////////////////////////////////////////////////////////

        private void OnEnable()
        {
            Register(true);
        }
        private void OnDisable()
        {
            Register(false);
        }

        private void Register(bool toggle)
        {
            // Subscribes to hover on each end that is present; ListenHover also records this path
            // as a listener on that NodeUI.
            Node1.Safe()?.ListenHover(this, OnHoverCallback, toggle);
            Node2.Safe()?.ListenHover(this, OnHoverCallback, toggle);
        }

        public void BuildSprites(Sprite available, Sprite erased, Sprite highlighted, Sprite used)
        {
            // The editor sprite and the available sprite both receive the same available sprite.
            _editorSprite.SafeSetValue( available );

            _availableSprite.SafeSetValue( available );
            _erasedSprite.SafeSetValue( erased );
            _highlightedSprite.SafeSetValue( highlighted );
            _usedSprite.SafeSetValue( used );
        }

        // NEW METHODS

        internal void SetVisited(bool toggle)
        {
            // Each new flag is gated by its base flag: isNewUsed needs isUsed, and isNewAvailable
            // needs isAvailable.
            bool isUsed = IsUsedRule.Match(this);
            _isUsed.SafeSetValue( isUsed );

            bool isNewUsed = isUsed && IsNewPathRule.Match(this);
            _isNewUsed.SafeSetValue( isNewUsed );

            bool isAvailable = IsAvailableRule.Match(this);
            _isAvailable.SafeSetValue( isAvailable );

            bool isNewAvailable = isAvailable && IsNewAvailableRule.Match(this);
            _isNewAvailable.SafeSetValue( isNewAvailable );
        }

        ////////////////////////////////////////////////////////////////////////
        // CALLBACKS
        ////////////////////////////////////////////////////////////////////////

        private void OnHover(NodeUI node, bool isHover)
        {
            // Ending a hover always clears the highlight, whatever the node states are.
            if (!isHover)
            {
                _isHighlight.SafeSetValue( false );
                
                return;
            }

            // Past the early return isHover is true, so this comes down to the ZoneNeighbour
            // check.
            bool isAvailable = isHover && node.Node.HasState(EStrategicNodeState.ZoneNeighbour);
            // The opposite end is checked only when the hovered end is available; the check fails
            // when the hovered NodeUI is not an end of this path or either end is missing.
            bool hasOtherUsed = isAvailable && TryGetOtherNode(node, out var otherNode) && otherNode.Node.HasState(EStrategicNodeState.Visited);

            _isHighlight.SafeSetValue(isAvailable && hasOtherUsed);
        }

        /// <summary>
        /// Gives the end opposite node. Succeeds only when node is one of the ends and both ends
        /// are set; when node is neither end, other is null.
        /// </summary>
        private bool TryGetOtherNode(NodeUI node, out NodeUI other)
        {
            if (Node1 == node)
            {
                other = Node2;

                // Example: Node1 hovered with Node2 unset gives other = null and returns false.
                return Node1.IsNotNull() && Node2.IsNotNull();
            }
            else if (Node2 == node)
            {
                other = Node1;

                return Node1.IsNotNull() && Node2.IsNotNull();
            }

            other = null;

            return false;
        }

        private void ResetTransitions()
        {
            // Only ResetableTransitionView entries are reset; the other views are left as they
            // are.
            foreach (TransitionView transition in _transitions)
                if (transition is ResetableTransitionView resetable)
                    resetable.ResetTransition();
        }

        private void FillChildsTransition()
        {
            // Replaces the list contents with every TransitionView on this object and its
            // children, including inactive ones.
            GetComponentsInChildren(true, _transitions);
        }
    }

    /// <summary>
    /// Groups one region's node and path views, raises selection when its button is clicked, and
    /// registers itself in the static Instances list.
    /// </summary>
    [AddComponentMenu("ValleLia/StrategicMap/RegionUI")]
    public class RegionUI : MonoBehaviour
    {
        ////////////////////////////////////////////////////////////////////////
        // STATIC
        ////////////////////////////////////////////////////////////////////////

        public static List<RegionUI> Instances = new List<RegionUI>(10);

        ////////////////////////////////////////////////////////////////////////
        // SERIALIZED
        ////////////////////////////////////////////////////////////////////////

        [SerializeField] private LButton _button;
        /// <summary>
        /// Optional zoom anchor; ZoomPivot falls back to this object's own RectTransform when it is
        /// unset.
        /// </summary>
        [SerializeField] private RectTransform _zoomPivot;
        [SerializeField] private Sprite _skybox;
        [SerializeField] private SpriteTarget _background;
        [SerializeField] private RectTransform _nodesRoot;
        /// <summary>
        /// Filled from _nodesRoot by FillChildrens; BuildPaths matches paths only against this
        /// list.
        /// </summary>
        [SerializeField] private List<NodeUI> _nodes;
        [SerializeField] private RectTransform _pathsRoot;
        /// <summary>
        /// Filled from _pathsRoot by FillChildrens; FillNeighbors, TryGetPath and SetVisitedPath
        /// iterate it.
        /// </summary>
        [SerializeField] private List<PathUI> _paths;        
        
        ////////////////////////////////////////////////////////////////////////
        // FIELDS
        ////////////////////////////////////////////////////////////////////////

        private Action _onClickCallback;
        /// <summary>
        /// Selection subscribers, each raised with this region when the button is clicked.
        /// </summary>
        private Action<RegionUI> _onSelection;

        private List<UnityEngine.Object> _listeners;

        ////////////////////////////////////////////////////////////////////////
        // PROPERTIES
        ////////////////////////////////////////////////////////////////////////

        private Action OnClickCallback => _onClickCallback ?? (_onClickCallback = () => OnClick());
        /// <summary>
        /// Objects recorded with each ListenSelection subscription; the list is allocated on first
        /// access.
        /// </summary>
        private List<UnityEngine.Object> Listeners => _listeners ?? (_listeners = new List<UnityEngine.Object>());

        public RectTransform ZoomPivot => _zoomPivot.IsNotNull() ? _zoomPivot : transform as RectTransform;
        public RectTransform NodesRoot => _nodesRoot;
        public RectTransform PathsRoot => _pathsRoot;

        public List<NodeUI> Nodes => _nodes;
        public List<PathUI> Paths => _paths;

        public bool Visited { get; private set; }

        public Sprite Skybox { get => _skybox; private set => _skybox = value; }

        [Obsolete]
        public UnityEngine.UI.Image Dark => null;
                
        /// <summary>
        /// Shared by all regions; OnDestroy clears it when it points at the region being destroyed.
        /// </summary>
        public static RegionUI Selected { get; set; }
        
        ////////////////////////////////////////////////////////////////////////
        // LIFECYCLE
        ////////////////////////////////////////////////////////////////////////

        private void Awake()
        {
            // A region stays registered from Awake until OnDestroy, so Instances can include
            // disabled regions.
            Instances.Add( this );
        }

        private void OnEnable()
        {
            // Button listening follows the enabled state.
            Register(true);
        }
        private void OnDisable()
        {
            Register(false);
        }

        private void OnDestroy()
        {
            Instances.Remove( this );

            // Keeps Selected from referring to a destroyed region.
            if (this == Selected)
                Selected = null;
        }

        ////////////////////////////////////////////////////////////////////////
        // METHODS
        ////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Call to try to reference the editor sprites.
        /// </summary>
        /// <remarks>
        /// For setup purpose, should not be used in Play mode
        /// </remarks>
        public void BuildSprites(Sprite background)
        {
            // Assigns the background sprite target.
            _background.SafeSetValue( background);
        }

        public System.Collections.IEnumerator Zoom(bool zoomIn, float duration)
        {
            return null;
        }

        public void SetVisited(bool visited)
        {
            Visited = visited;
        }

        /// <summary>
        /// Same pattern as NodeUI.ListenHover: to unsubscribe, pass the same callback instance that
        /// was subscribed.
        /// </summary>
        public void ListenSelection(UnityEngine.Object listener, Action<RegionUI> callback, bool toggle)
        {
            if (toggle)
            {
                _onSelection += callback;

                Listeners.Add(listener);
            }
            else
            {
                Listeners.Remove(listener);

                _onSelection -= callback;
            }
        }

        /// <summary>
        /// Appends, without clearing, the opposite end of every path that touches node; each
        /// candidate goes through AddNotNullNoDuplicate.
        /// </summary>
        internal void FillNeighbors(NodeUI node, List<NodeUI> neighbours)
        {
            foreach (PathUI path in Paths)
            {
                if (path.IsNull())
                    continue;

                // Because of the else-if, a path whose Node1 is node contributes only its Node2.
                if (path.Node1 == node)
                    neighbours.AddNotNullNoDuplicate(path.Node2);
                else if (path.Node2 == node)
                    neighbours.AddNotNullNoDuplicate(path.Node1);
            }
        }

        // NEW METHODS

        internal void SetVisitedPath(List<StrategicMapNode> path)
        {
            // Recomputes each non-null path's flags from the current states of its end nodes.
            foreach (PathUI pathUI in _paths)
                if (pathUI.IsNotNull())
                    pathUI.SetVisited(false);
        }

        ////////////////////////////////////////////////////////////////////////
        // CALLBACKS
        ////////////////////////////////////////////////////////////////////////

        private void Register(bool toggle)
        {
            // The cached delegate gives the button the same instance on add and on remove.
            _button.Listen(OnClickCallback, toggle);
        }

        /// <summary>
        /// Raises selection with this region; nothing happens when there are no subscribers.
        /// </summary>
        private void OnClick() => _onSelection?.Invoke(this);
        
        ////////////////////////////////////////////////////////////////////////
        // BUTTONS
        ////////////////////////////////////////////////////////////////////////

        // NEW BUTTONS

        private void FillChildrens()
        {
            // Each list is replaced with the components found under its root; a missing root
            // leaves that list unchanged.
            if (_nodesRoot.IsNotNull())
                _nodesRoot.GetComponentsInChildren(_nodes);
            if (_pathsRoot.IsNotNull())
                _pathsRoot.GetComponentsInChildren(_paths);
        }
        /// <summary>
        /// Editor wiring step: each path's ends become the nodes whose world rects overlap the
        /// path's world rect. It depends on _nodes already being filled, as FillChildrens does.
        /// </summary>
        private void BuildPaths()
        {
            foreach (PathUI path in _paths)
            {
                if (path.IsNull())
                    continue;

                var pathTransform = path.transform as RectTransform;
                if(pathTransform != null)
                {
                    var rect = pathTransform.GetWorldRect();

                    // Pooled scratch list, disposed at the end of the using block.
                    using(Rentetor.Tools.PoolableList<NodeUI>.Pool( out var nodes) )
                    {
                        // FILL NODE
                        FillNodeInRect(rect, nodes);

                        // Ends are picked by overlap count, in _nodes order. Two overlaps fill
                        // both ends; one fills only Node2 and warns; none clears both ends and
                        // logs an error; three or more keep the first two and log an error.
                        switch (nodes.Count)
                        {
                            case 2:
                                path.Node1 = nodes[0];
                                path.Node2 = nodes[1];
                                break;
                            case 1:
                                path.Node1 = null;
                                path.Node2 = nodes[0];

                                Debug.LogWarning("The path " + path.name + " has only one neighbour " + nodes[0].name, path);
                                break;
                            case 0:
                                path.Node1 = null;
                                path.Node2 = null;

                                Debug.LogError("The path " + path.name + " has no neighboor ", path);
                                break;
                            default:                                
                                path.Node1 = nodes[0];
                                path.Node2 = nodes[1];

                                Debug.LogError($"The path {path.name} has more that 2 neighboors [{nodes.Count}]", path);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends overlapping nodes in _nodes order and skips nodes without a RectTransform.
        /// Rect.Overlaps uses strict comparisons, so rects that only share an edge do not count.
        /// </summary>
        private void FillNodeInRect(Rect rect, List<NodeUI> nodes)
        {
            foreach(var node in _nodes)
            {
                var rcTransform = node.transform as RectTransform;
                if(rcTransform != null)
                {
                    var nodeRect = rcTransform.GetWorldRect();
                    if (rect.Overlaps(nodeRect))
                        nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// Finds the first path linking the two nodes in either order; returns false with a null
        /// path when none does.
        /// </summary>
        private bool TryGetPath(NodeUI node, NodeUI next, out PathUI path)
        {
            foreach(var p in _paths)
            {
                if (p.IsNull())
                    continue;

                if (p.Node1 == node && p.Node2 == next)
                {
                    path = p;

                    return true;
                }
                else if (p.Node1 == next && p.Node2 == node)
                {
                    path = p;

                    return true;
                }
            }

            path = null;

            return false;
        }
    }
}
