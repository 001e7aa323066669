/*
 * Tracks one region's mission picking against quotas, comparing running counts with caps read from
 * the region's reward distribution context. It counts picked main reward types, secondary reward
 * types, first main objective types, specific missions, and picks with or without a secondary
 * reward. Reset(context, ...) binds a region and rolls how many specific missions are needed. It
 * then splits standard nodes into picked and still-to-pick, revalidates each existing pick's
 * rewards (re-picking or unpicking where needed) and counts the standard ones. PickMission and
 * Unpick keep the counts and node lists in step with the shared PickedMissionsContext, and a text
 * log collects lines alongside.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rentetor.Tools;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Missions;

namespace Rentetor.ValleLia.StrategicMap
{
    internal class RegionPickedMissionContext
    {
        private MissionVariantTagsTable _variantTable;
        private RegionMissionSpawnContext _regionSpawnContext;
        private RewardDistribution _distribution;

        /// <summary>
        /// Running totals moved by IncrementCount, up by one on each pick and down by one on each
        /// unpick.
        /// </summary>
        private int _allSecondaryCount;
        private int _noSecondaryCount;
        private int _specificCount;

        /// <summary>
        /// Created lazily; a key only appears once a type has been counted, so every reader treats
        /// a missing key as zero.
        /// </summary>
        private Dictionary<MissionRewardType, int> MainRewardCount => _mainRewardCount ??= new Dictionary<MissionRewardType, int>();
        private Dictionary<MissionObjectiveType, int> MainObjectiveCount => _mainObjectiveCount ??= new Dictionary<MissionObjectiveType, int>();
        private Dictionary<MissionRewardType, int> SecondaryRewardCount => _secondaryRewardCount ??= new Dictionary<MissionRewardType, int>();
        /// <summary>
        /// After Reset these hold only Standard nodes, and a node moves from one to the other on
        /// each pick or unpick.
        /// </summary>
        private List<StrategicMapNode> NodesToPick => _nodesToPick ??= new List<StrategicMapNode>();
        private HashSet<StrategicMapNode> PickedNodes => _pickedNodes ??= new HashSet<StrategicMapNode>();

        private Dictionary<MissionRewardType, int> _mainRewardCount;
        private Dictionary<MissionObjectiveType, int> _mainObjectiveCount;
        private Dictionary<MissionRewardType, int> _secondaryRewardCount;

        private List<StrategicMapNode> _nodesToPick;
        private HashSet<StrategicMapNode> _pickedNodes;

        private StringBuilder Log => _log ??= new StringBuilder();
        private StringBuilder _log;

        /// <summary>
        /// Resolved anew on each access from the bound region context, so all three yield null
        /// while no region is bound.
        /// </summary>
        private RegionRewardDistributionContext RewardDistribution => _regionSpawnContext?.GetOrCreateContext<RegionRewardDistributionContext>();
        private MissionSpawnContext SpawnContext => _regionSpawnContext?.Context;
        private PickedMissionsContext PickedMissions => SpawnContext?.PickedMissions;
        private UndoableStack _undoStack;
        /// <summary>
        /// The setter forwards the stack to the spawn context only while a region is bound.
        /// Reset(context, ...) also hands the stored stack to the region context it binds, so a
        /// stack set before binding still reaches it.
        /// </summary>
        internal UndoableStack UndoStack
        {
            get => _undoStack;
            set
            {
                _undoStack = value;
                if (SpawnContext == null) return;
                SpawnContext.UndoStack = value;
            }
        }

        public RegionSheet Sheet => _regionSpawnContext.Region.sheet;

        public RandomContext Random => SpawnContext.Random;

        public IEnumerable<IPair<MissionRewardType, IntRange>> RewardRanges => _distribution.GetRewardRanges();

        public int GetSpecificCount() => _specificCount;

        public bool IsSpecificMission(MissionSheet mission)
            => TryGetSpecificPool(out int _, out var pool) && pool.Contains(mission);

        public bool TryGetMissionPool(StrategicMapNode node, MissionRewardType mainReward, out MissionPool pool)
            => _regionSpawnContext.GetNodeConfig(node).TryGetMissionPool(mainReward, out pool);

        /// <summary>
        /// The method returns false with a zero count when the region has no sheet or no specific
        /// pool, and in that case it also zeroes _specificNeededCount. The range read from the
        /// sheet is not used; the count comes from the roll made in Reset. True is returned only
        /// when that count is above zero, so with nothing needed IsSpecificMission is false for
        /// every sheet.
        /// </summary>
        public bool TryGetSpecificPool(out int missionsCount, out MissionPool pool)
        {
            var region = this.Sheet;
            if (region.IsNull())
            {
                missionsCount = _specificNeededCount = 0;
                pool = null;
                return false;
            }

            IntRange range = default;
            pool = null;
            
            if (region.TryGetSpecificMissionsPool(ref range, ref pool) == false)
            {
                missionsCount = _specificNeededCount = 0;
                return false;
            }

            missionsCount = _specificNeededCount;
            return missionsCount > 0;
        }

        /// <summary>
        /// A missing counter entry yields zero through TryGetValue; the needed total is read from
        /// the distribution's main table.
        /// </summary>
        public int GetPickedMainRewardCount(MissionRewardType reward, out int totalNeeded)
        {
            totalNeeded = RewardDistribution.Main[reward];
            MainRewardCount.TryGetValue(reward, out int picked);
            return picked;
        }

        public int GetPickedSecondaryRewardCount(MissionRewardType reward, out int max)
        {
            max = RewardDistribution.Secondary[reward];
            SecondaryRewardCount.TryGetValue(reward, out int picked);
            return picked;
        }

        public bool TryGetObjectiveTypeCount(MissionObjectiveType objectiveType, out int count)
        {
            if (MainObjectiveCount.TryGetValue(objectiveType, out count))
            {
                return true;
            }

            count = 0;
            return false;
        }

        public int GetPickedSpecificCount(out int totalNeeded)
        {
            totalNeeded = _specificNeededCount;
            return _specificCount;
        }

        /// <summary>
        /// The three caps stay -1 until Reset(context, ...) fills them. With a -1 cap,
        /// IsExcludeBySecondaryRewardsRules excludes every mission: 0 &gt;= -1 holds for the
        /// no-secondary check, and 0 + 1 &gt; -1 holds for the all-secondary check.
        /// </summary>
        private int _allSecondaryMax = -1;
        public int GetPickedNoSecondaryCount(out int max)
        {
            max = _noSecondaryMax;
            return _noSecondaryCount;
        }

        public int GetPickedAllSecondaryCount(out int max)
        {
            max = _allSecondaryMax;
            return _allSecondaryCount;
        }

        private int _noSecondaryMax = -1;
        private int _specificNeededCount = -1;

        public bool StillNotPickedNode() => NodesToPick.IsNullOrEmpty() == false;

        public bool IsExclude(MissionSheet mission) => PickedMissions.IsExclude(mission);

        /// <summary>
        /// A mission without secondary rewards is excluded once the no-secondary quota is full.
        /// Otherwise taking it would raise the all-secondary count by one. Example: with a cap of 3
        /// and 3 already picked, 3 + 1 &gt; 3 excludes it; with 2 picked, 2 + 1 &gt; 3 fails and
        /// the per-type cap decides.
        /// </summary>
        public bool IsExcludeBySecondaryRewardsRules(MissionSheet mission, MissionRewardType rewardType = null)
        {
            int rewardCount = mission.GetRewardCount(EMissionRewardCategory.Secondary);
            bool missionHaveNoSecondaries = rewardCount <= 0;
            if (missionHaveNoSecondaries)
            {
                return GetPickedNoSecondaryCount(out int max) >= max;
            }

            // Here rewardCount is above zero, because the zero case returned earlier, so this is
            // always 1.
            int additionalCount = rewardCount > 0 ? 1 : 0;
            bool hasTooManySecondaries = GetPickedAllSecondaryCount(out int maxAll) + additionalCount > maxAll;
            if (hasTooManySecondaries)
                return true;

            // Without a reward type only the total cap applies.
            bool hasReachRewardLimit = rewardType.IsNotNull() && GetPickedSecondaryRewardCount(rewardType, out int maxRewardCount) >= maxRewardCount;
            if (hasReachRewardLimit)
                return true;

            return false;
        }

        public bool IsMissionAlreadyPicked(MissionSheet mission, out StrategicMapNode node)
            => PickedMissions.IsAlreadyPicked(mission, out node);

        public bool TryGetPickedMission(StrategicMapNode node, out SPickedMission mission)
            => PickedMissions.TryGetPickedMission(node, out mission);

        public bool TryGetRandomNode(Func<StrategicMapNode,int> getWeight, out StrategicMapNode node)
            => TryGetRandomNode(NodesToPick, getWeight, out node);

        public bool TryGetRandomNode(List<StrategicMapNode> nodes, Func<StrategicMapNode,int> getWeight, out StrategicMapNode node)
            => Random.TryRandom(nodes, getWeight, out node, out _);

        /// <summary>
        /// Clears the counters and node lists, unbinds the region and distribution and returns the
        /// caps to -1. It keeps the variant table, undo stack and log.
        /// </summary>
        public void Reset()
        {
            MainRewardCount.Clear();
            SecondaryRewardCount.Clear();
            MainObjectiveCount.Clear();
            NodesToPick.Clear();
            PickedNodes.Clear();
            _regionSpawnContext = null;
            _distribution = null;
            _allSecondaryCount = 0;
            _specificCount = 0;
            _noSecondaryCount = 0;
            _allSecondaryMax = -1;
            _specificNeededCount = -1;
            _noSecondaryMax = -1;
        }

        /// <summary>
        /// The steps run in a set order. The plain Reset runs first so nothing from the previous
        /// region survives. Sheet and Random need the new region bound. The node lists must be
        /// filled before picks are revalidated, so that an unpicked node can go back into
        /// NodesToPick. The specific count is rolled once here from the sheet's range and reused by
        /// TryGetSpecificPool.
        /// </summary>
        public void Reset(RegionMissionSpawnContext context, MissionVariantTagsTable variantTable, RewardDistribution distribution)
        {
            Reset();

            _regionSpawnContext = context;
            _regionSpawnContext.UndoStack = _undoStack;
            _variantTable = variantTable;
            _distribution = distribution;
            RegionSheet sheet = Sheet;
            IntRange specificCountRange = default;
            MissionPool pool = default;
            if (sheet.TryGetSpecificMissionsPool(ref specificCountRange, ref pool))
                _specificNeededCount = Random.RandomRange(specificCountRange);
            else
                _specificNeededCount = 0;

            var rewardDistributionContext = context.GetOrCreateContext<RegionRewardDistributionContext>();

            _allSecondaryCount = 0;
            _allSecondaryMax = rewardDistributionContext.MaxSecondaryCount;
            // The no-secondary cap is the distribution's secondary entry stored under a null
            // reward type.
            _noSecondaryMax = rewardDistributionContext.Secondary[null];

            context.FillPickedNodes(PickedNodes, EStrategicNodeType.Standard);
            context.FillNotPickedNodes(NodesToPick, EStrategicNodeType.Standard);

            // This loop walks picked nodes of every type, while PickedNodes was filled with
            // Standard nodes only.
            using (PoolableList<StrategicMapNode>.Pool(out var pickedNodes))
            {
                context.FillPickedNodes(pickedNodes);

                foreach (var node in pickedNodes)
                {
                    if (TryGetPickedMission(node, out var mission))
                    {
                        // When the stored rewards no longer fit the sheet, the pick is rewritten,
                        // without adding exclusions. A pick left with no mission is unpicked
                        // instead, and its node goes back to NodesToPick only if it was a Standard
                        // node in PickedNodes. Either change pushes an undo record.
                        if(CheckPickedRewards(mission, out var newMission))
                        {
                            if(newMission.mission.IsNull())
                            {
                                PickedMissions.Unpick(node);
                                if (PickedNodes.Remove(node)) NodesToPick.Add(node);
                                continue;
                            }
                            
                            PickedMissions.PickMissionWithoutExcluding(node, newMission);
                            mission = newMission;
                        }

                        // Non-Standard nodes are still revalidated above, but they count toward no
                        // quota.
                        if (context.GetNodeType(node) != EStrategicNodeType.Standard)
                        {
                            UnityEngine.Debug.Log("TRIGGERED NON STANDARD NODE");
                            continue;
                        }

                        IncrementCount(mission);
                    }
                }
            }
        }

        public void FillNodesToPick(List<StrategicMapNode> nodes) => nodes.AddRange(NodesToPick);
        public void FillPickedNodes(List<StrategicMapNode> nodes) => nodes.AddRange(PickedNodes);

        /// <summary>
        /// Counts and node lists are updated first, and then the pick is handed, with the variant
        /// table, to the region spawn context.
        /// </summary>
        public void PickMission(StrategicMapNode node, SPickedMission pick)
        {
            IncrementCount(pick);
            PickedNodes.Add(node);
            NodesToPick.Remove(node);

            _regionSpawnContext.PickMission(_variantTable, node, pick);
        }

        /// <summary>
        /// The mission is read before unpicking because IncrementCount needs it afterwards to take
        /// the counts back down.
        /// </summary>
        public void Unpick(PickedMissionsContext pickedMissions, StrategicMapNode node)
        {
            if (pickedMissions.TryGetPickedMission(node, out var mission) == false)
                return;

            pickedMissions.Unpick(node);
            // Only nodes counted by PickMission or Reset are in PickedNodes.
            if (PickedNodes.Remove(node) == false) return;

            IncrementCount(mission, -1);
            NodesToPick.Add(node);
        }

        /// <summary>
        /// Inserting the newline first and the text at index 0 after it puts the text ahead of its
        /// newline; the reverse order would leave the newline in front.
        /// </summary>
        public void LogPrependLine(string log)
        {
            Log.Insert(0, '\n');
            Log.Insert(0, log);
        }

        public void LogAppendLine(string log)
        {
            Log.AppendLine(log);
        }

        public string GetLog() => Log.ToString();
        public void ClearLog() => Log.Clear();

        /// <summary>
        /// A pick with no mission becomes the empty pick and is reported as changed. Otherwise the
        /// main and secondary rewards are checked separately and written into newPick's own fields,
        /// and a change in either reports the whole pick as changed.
        /// </summary>
        private bool CheckPickedRewards(SPickedMission pick, out SPickedMission newPick)
        {
            newPick = pick;

            var sheet = pick.mission;
            if (sheet.IsNull())
            {
                newPick = new SPickedMission();
                return true;
            }

            bool hasMainRewardChanged = CheckPickedReward(sheet, pick.mainReward, EMissionRewardCategory.Main, out newPick.mainReward);
            bool hasSecondaryRewardChanged = CheckPickedReward(sheet, pick.secondaryReward, EMissionRewardCategory.Secondary, out newPick.secondaryReward);

            return hasMainRewardChanged || hasSecondaryRewardChanged;
        }

        private int GetObjectiveCount(MissionSheet sheet, EMissionRewardCategory category)
        {
            switch (category)
            {
                case EMissionRewardCategory.Main:
                    return sheet.Objectives.Count;
                
                case EMissionRewardCategory.Secondary:
                    return sheet.SecondaryObjectives.Count;
                
                default:
                    return 0;
            }
        }

        /// <summary>
        /// A category without objectives must carry no reward, and this counts as a change only if
        /// one was set. A reward already present is kept as it is. When none is set, fewer than two
        /// rewards takes the sheet's default, a change only if that is non-null. Two or more draws
        /// one at random and returns TryRandom's result.
        /// </summary>
        private bool CheckPickedReward(MissionSheet sheet, MissionReward reward, EMissionRewardCategory category, out MissionReward newPick)
        {
            bool hasObjective = GetObjectiveCount(sheet, category) > 0;
            
            newPick = reward;
            if (hasObjective == false)
            {
                newPick = null;
                return reward.IsNotNull();
            }

            if (newPick.IsNotNull()) return false;

            if (sheet.GetRewardCount(category) < 2)
            {
                newPick = sheet.GetDefaultReward(category);
                return newPick.IsNotNull();
            }

            using (sheet.GetRewards(category).Pool(out var rewards))
            {
                return Random.TryRandom(rewards, out newPick, out _);
            }
        }

        /// <summary>
        /// Pass amount -1 to reverse a pick. A pick with a secondary reward counts toward that
        /// reward's type and toward the all-secondary total; a pick without one counts toward the
        /// no-secondary total instead.
        /// </summary>
        private void IncrementCount(SPickedMission pick, int amount = 1)
        {
            var main = pick.mainReward.Safe();
            var secondary = pick.secondaryReward.Safe();
            // Only the first main objective counts toward the objective quotas, and a mission
            // without main objectives counts toward none.
            var objective = pick.mission.Objectives.SafeGet(0).Safe();

            if (main.IsNotNull())
                MainRewardCount.AddInt(main.RewardType, amount);

            if (secondary.IsNotNull())
            {
                SecondaryRewardCount.AddInt(secondary.RewardType, amount);
                _allSecondaryCount += amount;
            }
            else _noSecondaryCount += amount;

            // This goes through TryGetSpecificPool, so specific missions are only counted while
            // the rolled needed count is above zero.
            if(IsSpecificMission(pick.mission))
                _specificCount += amount;

            if (objective.IsNotNull())
                MainObjectiveCount.AddInt(objective.ObjectiveType, amount);
        }
    }
}
