/*
 * Keeps the strategic map's mission picks as two mirrored maps: node to picked mission, and
 * mission sheet to node. It also holds an exclusion set and an optional whitelist of available
 * sheets. Picking, re-picking and unpicking push an undo record before the maps change; the record
 * captures the node's current pick, and undoing calls UndoPick to restore it. PickMission first
 * adds the variant table's related sheets to the exclusions, then picks without excluding.
 * OverrideReward and SecondaryRewardFallback rewrite rewards of existing picks in place, and
 * SetupNodes hands each stored pick to its node.
 */
using System.Collections.Generic;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;

namespace Rentetor.ValleLia.StrategicMap
{
    public class PickedMissionsContext
    {
        public PickedMissionsContext() { }

        /// <summary>
        /// These are created lazily through the properties below, so Clear and every lookup work on
        /// a fresh instance without a separate setup call.
        /// </summary>
        private Dictionary<StrategicMapNode, SPickedMission> _missions;
        private Dictionary<MissionSheet, StrategicMapNode> _nodes;
        private HashSet<MissionSheet> _excludes;

        private Dictionary<StrategicMapNode, SPickedMission> Missions => _missions ??= new Dictionary<StrategicMapNode, SPickedMission>();
        private Dictionary<MissionSheet, StrategicMapNode> Nodes => _nodes ??= new Dictionary<MissionSheet, StrategicMapNode>();
        private HashSet<MissionSheet> Excludes => _excludes ??= new HashSet<MissionSheet>();

        internal UndoableStack UndoStack { get; set; }

        /// <summary>
        /// Empties all four collections but keeps UndoStack and pushes no undo record, so entries
        /// already on the stack still point at this context.
        /// </summary>
        internal void Clear()
        {
            Missions.Clear();
            Nodes.Clear();
            Excludes.Clear();
            Availables.Clear();
        }

        private HashSet<MissionSheet> _availables;
        private HashSet<MissionSheet> Availables => _availables ??= new HashSet<MissionSheet>();

        /// <summary>
        /// A non-empty Availables acts as a whitelist: any sheet outside it counts as excluded even
        /// if Excludes lacks it. An empty Availables disables that check, and only Excludes
        /// decides.
        /// </summary>
        internal bool IsExclude(MissionSheet mission)
        {
            if (Availables.IsNullOrEmpty() == false
                && Availables.Contains(mission) == false)
                return true;

            return Excludes.Contains(mission);
        }

        /// <summary>
        /// Replaces the whitelist rather than extending it; passing an empty list leaves Availables
        /// empty, which switches the whitelist check off in IsExclude.
        /// </summary>
        public void SetupAvailables(List<MissionSheet> sheets)
        {
            Availables.Clear();
            Availables.AddRangeNotNull(sheets);
        }

        /// <summary>
        /// Null or empty input returns at once. Sheets already in Excludes are removed from the
        /// pooled toAdd collection first, so only sheets not yet excluded are handed to the undo
        /// stack together with the Excludes set.
        /// </summary>
        public void AddExcludes(ICollection<MissionSheet> sheets)
        {
            if (sheets.IsNullOrEmpty()) return;

            var excludes = Excludes;
            using (sheets.Pool(out var toAdd))
            {
                toAdd.RemoveRange(excludes);
                UndoStack.PushRangeUndo(excludes, toAdd, true);
            }
        }

        public bool IsAlreadyPicked(MissionSheet mission, out StrategicMapNode node)
            => Nodes.TryGetValue(mission, out node);
        public bool TryGetPickedMission(StrategicMapNode node, out SPickedMission mission)
            => Missions.TryGetValue(node, out mission);

        /// <summary>
        /// Sheets that the variant table relates to the picked mission are added to Excludes before
        /// the pick is recorded, and the pick then pushes its own undo record.
        /// </summary>
        public void PickMission(MissionVariantTagsTable variantTable, StrategicMapNode node, SPickedMission mission)
        {
            using (PoolableHashSet<MissionSheet>.Pool(out var toExcludes))
            {
                variantTable.TryFill(mission.mission, toExcludes);
                AddExcludes(toExcludes);
            }

            PickMissionWithoutExcluding(node, mission);
        }

        public void PickMissionWithoutExcluding(StrategicMapNode node, SPickedMission pick)
        {
            // The record must be built before the maps change, because its constructor captures
            // the node's current pick as the state to restore; a node with no pick captures the
            // default value, which undoes to an unpick.
            UndoStack?.Push(new SUndoPickedMission(this, node));

            // Re-picking a node drops the old mission's entry in Nodes where it still points here.
            if (Missions.TryGetValue(node, out var old) && Nodes.TryGetValue(old.mission, out var oldNode) && oldNode == node)
                Nodes.Remove(old.mission);
            Missions[node] = pick;
            Nodes[pick.mission] = node;
        }
        public void Unpick(StrategicMapNode node)
        {
            Dictionary<StrategicMapNode, SPickedMission> missions = this.Missions;
            // A node without a pick returns before any undo record is pushed, so unpicking the
            // same node twice leaves a single entry on the stack.
            if (missions.TryGetValue(node, out var picked) == false)
                return;

            UndoStack?.Push(new SUndoPickedMission(this, node));

            missions.Remove(node);
            Nodes.Remove(picked.mission);
        }

        /// <summary>
        /// Returns false when the node already holds revertPicked, including when both are empty.
        /// Otherwise the current pick leaves both maps, and revertPicked is written back unless it
        /// is empty. Example: the record captured A, and the node now holds B; B is dropped and A
        /// is restored. No undo record is pushed here.
        /// </summary>
        public bool UndoPick(StrategicMapNode node, SPickedMission revertPicked)
        {
            var missions = Missions;
            var nodes = Nodes;

            bool hadPickedMission = missions.TryGetValue(node, out var picked);
            if (picked.Equals(revertPicked))
                return false;

            bool isUnpick = revertPicked.IsEmpty;

            if (hadPickedMission)
            {
                missions.Remove(node);
                nodes.Remove(picked.mission);
            }
            if (isUnpick)
                return true;
            
            missions[node] = revertPicked;
            nodes[revertPicked.mission] = node;

            return true;
        }

        internal void SetupNodes()
        {
            foreach (var (node, pick) in Missions)
            {
                node.SetPickedMission(pick);
            }
        }

        /// <summary>
        /// Hands out the live dictionary as a read-only view, so later picks and unpicks show
        /// through it.
        /// </summary>
        internal IReadOnlyCollection<KeyValuePair<StrategicMapNode, SPickedMission>> GetPickedMissions()
            => Missions;

        /// <summary>
        /// Rewrites every pick whose main or secondary reward equals rewardToOverride, looping over
        /// the pooled collection while writing into Missions. Both checks test the pick as it was
        /// before the loop. The second check reads mainReward back from Missions, so a pick with R
        /// in both slots ends with overrideValue in both. No undo record is pushed.
        /// </summary>
        public void OverrideReward(MissionReward rewardToOverride, MissionReward overrideValue)
        {
            using var _ = this.Missions.Pool(out var clone);
            
            foreach (var (node, mission) in clone)
            {
                if(mission.mainReward == rewardToOverride)
                {
                    this.Missions[node] = new SPickedMission
                    {
                        mission = mission.mission,
                        mainReward = overrideValue,
                        secondaryReward = mission.secondaryReward
                    };
                }

                if(mission.secondaryReward == rewardToOverride)
                {
                    this.Missions[node] = new SPickedMission
                    {
                        mission = mission.mission,
                        mainReward = this.Missions[node].mainReward,
                        secondaryReward = overrideValue
                    };
                }
            }
        }

        /// <summary>
        /// Only picks whose main and secondary rewards are both set and share the given type get
        /// the new secondary. Picks with differing types or a missing reward are left alone, and no
        /// undo record is pushed.
        /// </summary>
        public void SecondaryRewardFallback(MissionRewardType type, MissionReward secondary)
        {
            using var _ = this.Missions.Pool(out var clone);
            foreach (var pair in clone)
            {
                var mission = pair.Value;
                if(mission.mainReward.IsNotNull() && mission.mainReward.RewardType == type &&
                    mission.secondaryReward.IsNotNull() && mission.secondaryReward.RewardType == type)
                {
                    this.Missions[pair.Key] = new SPickedMission
                    {
                        mission = pair.Value.mission,
                        mainReward = pair.Value.mainReward,
                        secondaryReward = secondary
                    };
                }
            }
        }

        /// <summary>
        /// Holds the node and the pick it had when the record was made. TryGetPickedMission leaves
        /// revertPicked at its default when the node had no pick, so Undo then unpicks the node.
        /// </summary>
        private struct SUndoPickedMission : IUndoableAction
        {
            private PickedMissionsContext context;
            private StrategicMapNode node;
            private SPickedMission revertPicked;

            public SUndoPickedMission(PickedMissionsContext context, StrategicMapNode node)
            {
                this.context = context;
                this.node = node;

                context.TryGetPickedMission(node, out this.revertPicked);
            }

            public bool Undo() => context.UndoPick(node, revertPicked);
        }
    }
}
