/*
 * Drives one node of the strategic map. It holds symmetric neighbour links, a node type and state
 * flags, and a runtime-only picked mission whose reward icons are loaded through Addressables and
 * released on change or destroy. Build binds the node to its NodeUI, moves it to the UI pivot,
 * renames it and rebuilds its neighbours from the region UI. SetupConfig resets the picked mission
 * and moves the legacy mission fields into the config. Almost every mutator ends in
 * CallUpdateCallback, which goes through TryCallUpdateCallbackOrDelay and reaches subscribers only
 * through the explicit ILockableUpdateable member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rentetor.Helpers.Coroutines;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Missions;
using Rentetor.ValleLia.Missions.UI;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.Tools;
using Rentetor.Tools.Extensions;
using Rentetor.Tools.GUI;
using Rentetor.Tools.ValueTarget;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Serialization;
using Random = System.Random;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/Strategic Map/StrategicMapNode")]
    public class StrategicMapNode : MonoBehaviour, IPoolable, ILockableUpdateable
    {
        /// <summary>
        /// Closed, serializable pooler of SpriteTargets for secondary reward icons. SetRewardIcons
        /// frees every pooled icon and then draws at most one per call.
        /// </summary>
        [Serializable]
        private class RewardViewPooler : BehaviourPooler<SpriteTarget>
        {
            public RewardViewPooler(int initialCount) : base(initialCount)
            {}
        }

        [SerializeField] private SpriteTarget _rewardIcon;
        [SerializeField] private SpriteTarget _bossIcon;
        [SerializeField] private RewardViewPooler _secondaryRewardIcons;
        [SerializeField] private LButton _button;
        [SerializeField] private BoolTargetGetter _isHovered;
        [SerializeField] private BoolTarget _isVisited;
        [SerializeField] private BoolTarget _isEntry;
        [SerializeField] private BoolTarget _isBoss;
        [SerializeField] private BoolTarget _isRegionVisited;
        [SerializeField] private BoolTarget _isZoomed;
        [SerializeField] private BoolTarget _isNarrative;
        /// <summary>
        /// Links are kept in both directions by SetNeighbour.
        /// </summary>
        [SerializeField] private List<StrategicMapNode> _neighbours;
        [SerializeField] private SRegionNodeConfig _config;
        [SerializeField] private NodeUI _ui;
        [SerializeField] private StrategicMapNodeUI _nodeUi;
        [SerializeField] private MissionSheetUi _missionUi;
        private Node _node;
        private Action _onUpdatedCallback;
        private Action<StrategicMapNode> _selectionCallback;
        private Action<StrategicMapNode, bool> _hoverCallback;

        /// <summary>
        /// Equal to the GameObject name, which Build changes to "&lt;region&gt;-&lt;nodeUI&gt;".
        /// For example, region "North" and node UI "A" give "North-A", so the id read before Build
        /// differs from the one read after it.
        /// </summary>
        public string UniqueId => name;

        public NodeUI UI
        {
            get => _ui;
            set => _ui = value;
        }

        public SRegionNodeConfig Config => _config;

        /// <summary>
        /// Not serialized, so it exists only at runtime and starts as default.
        /// </summary>
        [NonSerialized] private SPickedMission _pickedMission;

        public EStrategicNodeType Type
        {
            get => _type;
            // The setter only refreshes when the value changes. Build writes _type directly and
            // calls UpdateType itself, so the bool targets refresh even when the type is
            // unchanged.
            private set
            {
                if (_type == value) return;
                _type = value;
                UpdateType();
            }
        }

        public List<StrategicMapNode> Neighbours
        {
            // Creates the list if it is missing and drops destroyed nodes on every read, so the
            // count can shrink between two reads without any explicit removal.
            get
            {
                _neighbours = _neighbours ?? new();
                _neighbours.RemoveAll(n => n.SafeIsUnityNull());
                return _neighbours;
            }
        }

        public Node Node
        {
            // Built lazily from the position at first access. Later moves, including
            // UpdatePosition, do not change it.
            get => _node ??= new Node(transform.position, default);
        }

        private Action<bool> OnHoverCallback
        {
            // Cached so that registration and unregistration hand over the same delegate instance,
            // and no delegate is allocated on each OnEnable.
            get => _onHoverCallback ??= OnHover;
        }

        private Action _onSelectedAction;
        public event Action<StrategicMapNode> SelectionCallback
        {
            add => _selectionCallback += value;
            remove => _selectionCallback -= value;
        }
        public event Action<StrategicMapNode, bool> HoverCallback
        {
            add => _hoverCallback += value;
            remove => _hoverCallback -= value;
        }

        private Action OnSelectedAction
        {
            get => _onSelectedAction ??= OnSelected;
        }
        public EStrategicNodeState State { get; private set; }
        public int VisitedIndex => _visitedIndex;
        public int Seed => _seed;
        public bool IsNarrative { get; private set; }

        /// <summary>
        /// HasFlag needs every bit of the argument to be set, so a combined value passes only if
        /// all of its flags are present.
        /// </summary>
        public bool HasState(EStrategicNodeState state)
        {
            return State.HasFlag(state);
        }

        /// <summary>
        /// The ??= retries the cast on every access while the result is null, which happens when
        /// the transform is not a RectTransform.
        /// </summary>
        public RectTransform Rect => _rect ??= transform as RectTransform;
        private RectTransform _rect;

        /// <summary>
        /// Stays 0 until SetNodeVisitedIndex is called, and that method defaults to -1.
        /// </summary>
        [NonSerialized] private int _visitedIndex;
        [NonSerialized] private int _seed;
        
        /// <summary>
        /// Paired with OnDisable, so the button and hover subscriptions exist only while the node
        /// is enabled.
        /// </summary>
        private void OnEnable()
        {
            Register(true);
            UpdatePosition();
        }
        private void OnDisable()
        {
            Register(false);
        }

        /// <summary>
        /// Releases the Addressables handles that SetRewardIcons still holds.
        /// </summary>
        private void OnDestroy()
        {
            UnloadMainIcon();
            UnloadSecondaryIcon();
        }

        private void Register(bool toggle)
        {
            _button.Listen(OnSelectedAction, toggle);
            _isHovered.SafeRegister(this, OnHoverCallback, toggle);
        }
        
        internal void SetupConfig(bool isEntry, SRegionNodeConfig config)
        {
            // This sets the type to Standard, and the next line then overrides it with EntryPoint
            // when needed.
            ClearPickedMission();
            Type = isEntry ? EStrategicNodeType.EntryPoint : EStrategicNodeType.Standard;
            _config = config;
            
            // Migration runs before the callback, so subscribers already see the migrated config.
            SupportOldConfig();
            CallUpdateCallback();
        }

        internal void Build(MapRegion region, NodeUI nodeUI)
        {
            UI = nodeUI;
            _nodeUi.Safe()?.SetInstance(this);

            // Without a NodeUI, Build stops here without positioning the node and without calling
            // the update callback.
            if (nodeUI.IsNull()) return;
            nodeUI.Node = this;

            _type = nodeUI.Type;
            UpdateType();
            // The null-conditional passes null when the region has no sheet.
            _bossIcon.SafeSetValue(region.sheet.Safe()?.completedIcon);
            UpdatePosition();
            // Without a region UI the node keeps its old name and neighbours.
            if (region.UI.IsNull())
            {
                CallUpdateCallback();
                return;
            }
            
            name = $"{region.name}-{nodeUI.name}";
            // Only this side is emptied. The neighbours keep their back-links, and the
            // no-duplicate add in SetNeighbour stops them from doubling.
            Neighbours.Clear();

            // The pooled list is returned when the method exits.
            using var _ = PoolableList<NodeUI>.Pool(out var neighboursUiPool);
            region.UI.FillNeighbors(nodeUI, neighboursUiPool);

            foreach (var neighborUi in neighboursUiPool)
            {
                // Neighbour UIs with no matching node in the region are skipped.
                if (region.TryGetNode(neighborUi, out var neighborNode)) SetNeighbour(true, neighborNode);
            }

            CallUpdateCallback();
        }
        
        private void UpdateType()
        {
            // MiniBoss and Standard set both targets to false.
            _isBoss.SafeSetValue(Type == EStrategicNodeType.Boss);
            _isEntry.SafeSetValue(Type == EStrategicNodeType.EntryPoint);
            
            CallUpdateCallback();
        }

        private void UpdatePosition()
        {
            if(UI.IsNull()) return;
            transform.SetPosition(UI.Pivot.position);
        }

        /// <summary>
        /// Updates both nodes, so the adjacency stays symmetric whichever side calls.
        /// </summary>
        internal void SetNeighbour(bool toggle, StrategicMapNode neighbour)
        {
            if (toggle)
            {
                Neighbours.AddNotNullNoDuplicate(neighbour);
                neighbour.Neighbours.AddNotNullNoDuplicate(this);
            }
            else
            {
                Neighbours.Remove(neighbour);
                neighbour.Neighbours.Remove(this);
            }
            
            CallUpdateCallback();
        }

        public MissionSheet GetMission() => GetMission(out _);
        public MissionSheet GetMission(out SPickedMission pickedMission)
        {
            pickedMission = _pickedMission;
            return pickedMission.mission;
        }

        public void RestoreType(EStrategicNodeType type)
        {
            Type = type;
        }

        public void SetBossPickedMission(SPickedMission pickedMission)
        {
            // Set before SetPickedMission, which can still replace it with MiniBoss. A mini-boss
            // mission on an unvisited node therefore ends up MiniBoss.
            Type = EStrategicNodeType.Boss;
            SetPickedMission(pickedMission);
        }

        public void SetPickedMission(SPickedMission pickedMission)
        {
            _pickedMission = pickedMission;
            // The promotion happens only while the node is unvisited. Otherwise the current type
            // is kept.
            if (_pickedMission.mission.IsNotNull()
                && _pickedMission.mission.IsMiniBossMission 
                && !State.HasFlag(EStrategicNodeState.Visited)) {
                Type = EStrategicNodeType.MiniBoss;
            }
            SetRewardIcons(pickedMission);
            CallUpdateCallback();
        }
        
        public void SetIsNarrative(bool isNarrative)
        {
            IsNarrative = isNarrative;
            _isNarrative.SafeSetValue(isNarrative);
            
            CallUpdateCallback();
        }

        public void SetNodeVisitedIndex(int index = -1)
        {
            _visitedIndex = index;
            CallUpdateCallback();
        }

        public void SetNodeSeed(int seed)
        {
            _seed = seed;
            CallUpdateCallback();
        }

        public void ClearPickedMission()
        {
            // Resets the mission, the narrative flag, the type, the UI region and the reward
            // icons, then notifies once at the end.
            _pickedMission = default;
            IsNarrative = false;
            _isNarrative.SafeSetValue(false);            
            Type = EStrategicNodeType.Standard;
            
            _ui.Safe()?.ClearRegion();

            SetRewardIcons(default);

            CallUpdateCallback();
        }

        public void SetState(EStrategicNodeState state, bool toggle)
        {
            // SetFlag changes only the given flag, and the full overload then reapplies every
            // derived view.
            SetState(State.SetFlag(state, toggle));
        }
        
        public void SetState(EStrategicNodeState state)
        {
            State = state;
            
            _isVisited.SafeSetValue(state.HasFlag(EStrategicNodeState.Visited));

            // Clicking is allowed only for ZoneNeighbour nodes. The mission panel, through
            // SetMissionUi, shows only for CurrentNeighbour nodes.
            _button.SafeSetInteractable(state.HasFlag(EStrategicNodeState.ZoneNeighbour));
            UI?.SetState(state);
            
            SetMissionUi();
            
            CallUpdateCallback();
        }
        
        public void SetZoom(bool isZoom)
        {
            _isZoomed.SafeSetValue(isZoom);
        }

        public void SetRegionVisited(bool isRegionVisited)
        {
            _isRegionVisited.SafeSetValue(isRegionVisited);
        }
        
        /// <summary>
        /// This is not an iterator, so the checks run at call time. When there is no UI or no
        /// matching transition it returns CoroutineHelper.Null, so callers can yield the result in
        /// every case.
        /// </summary>
        public IEnumerator PlayAnimation(string animationId)
        {
            if (_ui.IsNull() || !_ui.TryGetTransition(animationId, out var animation))
                return CoroutineHelper.Null;
            
            return animation.Run();
        }
        
        public void RegisterUpdateCallback(Action callback, bool toggle)
        {
            if (toggle) _onUpdatedCallback += callback;
            else _onUpdatedCallback -= callback;
        }
        
        public void CallUpdateCallback()
        {
            // Mutators call this public entry. Only the explicit interface method below invokes
            // subscribers.
            this.TryCallUpdateCallbackOrDelay();
        }

        void ILockableUpdateable.CallUpdateCallback()
        {
            _onUpdatedCallback?.Invoke();
        }
        
        public void Prepare(){}
        public void ResetElement() {}

        private void UnloadMainIcon()
        {
            // The flag guards against releasing a default handle or releasing twice, and it is
            // cleared before the release.
            if (_hasMainIconLoadOperation)
            {
                _hasMainIconLoadOperation = false;
                Addressables.Release(_mainIconLoadOperation);
                _rewardIcon.SafeSetValue(null);
            }
        }
        private bool _hasMainIconLoadOperation;
        private AsyncOperationHandle<Sprite> _mainIconLoadOperation;

        private void UnloadSecondaryIcon()
        {
            if (_hasSecondaryIconLoadOperation)
            {
                _hasSecondaryIconLoadOperation = false;
                Addressables.Release(_secondaryIconLoadOperation);
                _secondaryRewardIcon.SafeSetValue(null);
                // Also hands the pooled SpriteTarget back and forgets it.
                _secondaryRewardIcons.Free(_secondaryRewardIcon);
                _secondaryRewardIcon = null;
            }
        }
        private bool _hasSecondaryIconLoadOperation;
        private AsyncOperationHandle<Sprite> _secondaryIconLoadOperation;
        private SpriteTarget _secondaryRewardIcon;

        private void OnSelected()
        {
            _selectionCallback?.Invoke(this);
        }

        private Action<bool> _onHoverCallback;

        private void OnHover(bool isHover)
        {
            _hoverCallback?.Invoke(this, isHover);
        }

        private void SetRewardIcons(SPickedMission pickedMission)
        {
            // The previous handles are released before new ones are taken, so each icon slot holds
            // at most one handle.
            UnloadMainIcon();
            UnloadSecondaryIcon();
            
            SetMissionUi();

            _secondaryRewardIcons.FreeAll();

            var mainReward = pickedMission.mainReward;
            var secondaryReward = pickedMission.secondaryReward;

            // Uses the reward's implicit bool conversion, and also needs a valid runtime key.
            if (mainReward && mainReward.IconRef.RuntimeKeyIsValid())
            {
                _mainIconLoadOperation = Addressables.LoadAssetAsync<Sprite>(mainReward.IconRef.RuntimeKey);
                // WaitForCompletion blocks until the sprite has loaded, so Result can be used on
                // the next line.
                _mainIconLoadOperation.WaitForCompletion();
                _hasMainIconLoadOperation = true;
                _rewardIcon.SafeSetValue(_mainIconLoadOperation.Result);
            }

            // With no secondary reward, no pooled icon is drawn.
            if (secondaryReward.IsNull()) return;
            
            if (secondaryReward && secondaryReward.IconRef.RuntimeKeyIsValid())
            {
                _secondaryRewardIcon = _secondaryRewardIcons.Get();
                _secondaryIconLoadOperation = Addressables.LoadAssetAsync<Sprite>(secondaryReward.IconRef.RuntimeKey);
                _secondaryIconLoadOperation.WaitForCompletion();
                _hasSecondaryIconLoadOperation = true;
                _secondaryRewardIcon.SafeSetValue(_secondaryIconLoadOperation.Result);
            }
        }

        private void SetMissionUi()
        {
            if (_missionUi.IsNotNull())
            {
                // The panel shows the picked mission only for CurrentNeighbour nodes, and
                // otherwise it is cleared with null.
                if (State.HasFlag(EStrategicNodeState.CurrentNeighbour))
                {
                    _missionUi.SetInstance(_pickedMission.mission);
                }
                else _missionUi.SetInstance(null);
            }
        }

        /// <summary>
        /// Legacy fields. FormerlySerializedAs keeps data that was saved under the name "mission".
        /// </summary>
        [SerializeField, FormerlySerializedAs("mission")] private MissionSheet _mission;
        [SerializeField] private MissionPool _missionPool;
        private EStrategicNodeType _type;

        private bool HasOldConfig => _mission.IsNotNull() || _missionPool.IsNotNull();

        /// <summary>
        /// True when any one of the four config fields is set.
        /// </summary>
        private bool HasNewConfig
        {
            get
            {
                return !_config.MainRewards.IsNullOrEmpty()
                       || _config.DefaultMissionPool.IsNotNull()
                       || _config.OverrideMission.IsNotNull()
                       || _config.OverrideMissionPool.IsNotNull();
            }
        }
        
        private void SupportOldConfig()
        {
            // No legacy data means nothing to do. Legacy data next to a new config is discarded.
            // Legacy data alone is copied into the override fields and then cleared.
            if (!HasOldConfig) return;
            if (HasNewConfig)
            {
                ClearOldConfig();
                return;
            }
            GetOldConfig();
        }

        private void GetOldConfig()
        {
            _config.OverrideMission = _mission;
            _config.OverrideMissionPool = _missionPool;
            ClearOldConfig();
        }

        private void ClearOldConfig()
        {
            _mission = null;
            _missionPool = null;
            this.RentetorSetDirty(false);
        }
    }
}
