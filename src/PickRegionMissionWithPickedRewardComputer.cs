/*
 * Fills every still-unpicked node of a region with a mission so that each reward type reaches the
 * main-reward count the region's distribution asks for. Compute resets the shared
 * RegionPickedMissionContext with the region's distribution. TryCompute then repeatedly asks
 * TryPickByMainReward for one node and one mission and records that pick in the context, which
 * every later step reads to see what is already taken. For each node, TryPickOneMission gathers
 * candidate missions, FillAllValidMissions turns them into mission and secondary-reward entries
 * that pass the region's rules, and GetMissionWeight weights the random draw. The log helpers
 * build a text summary only while Unity logging is enabled.
 */
#nullable enable
using System.Collections.Generic;
using Rentetor.Extensions.StringExt;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Difficulty;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap {
    [CreateAssetMenu(fileName = "PickRegionMissionWithPickedRewardComputer.computer.asset", menuName = "ValleLia/StrategicMap/Computers/PickRegionMissionWithPickedRewardComputer")]
    internal class PickRegionMissionWithPickedRewardComputer : MissionSpawnRegionComputer {
        /// <summary>
        /// Scale applied to both configured weights so that GetMissionWeight can divide by a
        /// mission's free reward count in integers; 60 divides evenly by 2, 3, 4, 5 and 6.
        /// </summary>
        private const int WEIGHT_FACTOR = 60;
        [SerializeField] private int _missionWeight = 1;
        /// <summary>
        /// Weight of each entry of a mission the context reports as specific; it is multiplied by
        /// WEIGHT_FACTOR but never divided by the reward count.
        /// </summary>
        [SerializeField] private int _specificMissionWeight = 10;
        [SerializeField] private MissionVariantTagsTable _variants = null!;
        [SerializeField] private RewardDistributionTable _distribution = null!;
        /// <summary>
        /// Pairs of main and secondary reward types that may not be combined on one picked mission.
        /// </summary>
        [SerializeField] private ForbiddenRewardCombinaisonsTable _forbiddenRewardCombinaisonsTable = null!;

        public override void Compute(RegionMissionSpawnContext regionSpawnContext) {
            MapRegion region = regionSpawnContext.Region;
            RegionPickedMissionContext pickedContext = regionSpawnContext.PickedMissionContext;

            // Regions for which the table yields no distribution are skipped without picking,
            // logging or failing; the table falls back to its default, so this happens only when
            // that fallback is also null.
            if (!_distribution.TryGetValue(region.campaign, region.sheet, out RewardDistribution regionDistribution)) return;
            // Reset must run before TryCompute, which reads the reward ranges and the picked state
            // from this context.
            pickedContext.Reset(regionSpawnContext, _variants, regionDistribution);
            bool success = TryCompute(regionSpawnContext);

            // Built after TryCompute so it reports the final picked and unpicked nodes; it is
            // empty when logging is disabled.
            string pickLog = GetPickLog(pickedContext);
            if (success) {
                Log(pickedContext, "Generation " + region.name + " <color=green>Success</color>");
                Log(pickedContext, pickLog);
                Debug.Log(PopLog(pickedContext), this);
            } else {
                Log(pickedContext, "Generation " + region.name + " <color=red>Failed</color>");
                Log(pickedContext, pickLog);
                // On failure the region context receives the accumulated log as the failure
                // message; PopLog also clears the log, so the next region starts with an empty
                // one.
                regionSpawnContext.Fail(PopLog(pickedContext), this);
            }
        }

        private bool TryCompute(RegionMissionSpawnContext regionSpawnContext) {
            RegionPickedMissionContext pickedContext = regionSpawnContext.PickedMissionContext;
            // A region whose nodes are all picked already counts as a success.
            if (!pickedContext.StillNotPickedNode()) return true;

            // Each pass picks one node; the loop stops at the first failed pick and leaves the
            // remaining nodes unpicked, and GetPickLog then lists those nodes as failed.
            do {
                if (!TryPickByMainReward(regionSpawnContext, out StrategicMapNode node, out SPickedMission data)) return false;
                pickedContext.PickMission(node, data);
            } while (pickedContext.StillNotPickedNode());

            return true;
        }

        /// <summary>
        /// Try to pick the mission based on the regional rewards distribution.
        /// </summary>
        private bool TryPickByMainReward(RegionMissionSpawnContext regionSpawnContext, out StrategicMapNode node, out SPickedMission data) {
            // Only the first reward type in RewardRanges whose picked main count is below its
            // needed count is worked on; if none of its nodes accepts a mission, later types are
            // not tried. When every type already has its needed count, the loop runs out and the
            // method returns false, so any nodes still left at that point make TryCompute fail.
            RegionPickedMissionContext pickedContext = regionSpawnContext.PickedMissionContext;
            data = default;
            node = null!;
            
            foreach (IPair<MissionRewardType, IntRange> rewardRange in pickedContext.RewardRanges) {
                MissionRewardType rewardType = rewardRange.Key;
                // The picked count is compared with the needed count returned through the out
                // parameter; e.g. need 2 with 2 picked moves on to the next type.
                if (pickedContext.GetPickedMainRewardCount(rewardType, out int needMainRewardCount) >= needMainRewardCount) continue;

                // The pooled list is returned when the scope is disposed, on every return path
                // below.
                using var nodesScope = PoolableList<StrategicMapNode>.Pool(out var nodes);
                regionSpawnContext.PickedMissionContext.FillNodesToPick(nodes);

                while (!nodes.IsNullOrEmpty()) {
                    // Nodes are drawn at random, weighted by each node config's main-reward weight
                    // for this reward type.
                    if (!pickedContext.TryGetRandomNode(
                            nodes,
                            n => regionSpawnContext.GetNodeConfig(n).GetMainRewardWeight(rewardType),
                            out node)) {
                        // A failed draw ends the whole attempt, not just this node.
                        return false;
                    }

                    if (TryPickOneMission(pickedContext, node, rewardType, out data)) {
                        return true;
                    }

                    // Removing a node that offered no valid mission makes the loop end, and the
                    // next draw comes from the remaining nodes.
                    nodes.Remove(node);
                }
                
                return false;
            }

            return false;
        }

        private bool TryPickOneMission(RegionPickedMissionContext pickedContext, StrategicMapNode node, MissionRewardType mainRewardType, out SPickedMission pickedMission) {
            pickedMission = default;
            // Candidates come from the node's pool for this main reward. While the specific count
            // the pool asks for is above the context's specific count, missions from the specific
            // pool are added too.
            using var missionsScope = PoolableList<MissionSheet>.Pool(out var missions);
            using var _ = PoolableList<SPickedMission>.Pool(out var validMissions);
            if (pickedContext.TryGetMissionPool(node, mainRewardType, out MissionPool rewardPool))
                rewardPool.FillMissions(missions);

            if (pickedContext.TryGetSpecificPool(out int specificCount, out MissionPool specificPool)
                && specificCount > pickedContext.GetSpecificCount()) {
                specificPool.FillMissions(missions);
            }

            FillAllValidMissions(pickedContext, mainRewardType, missions, validMissions);

            // If the weighted draw yields nothing, TryPickByMainReward drops this node and draws
            // another.
            return pickedContext.Random.TryRandom(validMissions, m => GetMissionWeight(pickedContext, mainRewardType, node, m), out pickedMission, out int _);
        }

        private void FillAllValidMissions(RegionPickedMissionContext context, MissionRewardType mainRewardType, List<MissionSheet> missions, List<SPickedMission> validMissions) {
            // Each mission yields zero, one or several entries: one per free reward that can serve
            // as its secondary reward, or a single entry without a secondary reward when it has no
            // free rewards.
            foreach (MissionSheet mission in missions) {
                if (context.IsExclude(mission)) continue;
                if (context.IsMissionAlreadyPicked(mission, out _)) continue;
                if (!mission.TryGetRewardOfType(mainRewardType, out MissionReward mainReward)) continue;
                // With ForbidSameRewards, a main reward type already picked as a secondary reward
                // rules out every candidate in this call.
                if (context.Sheet.ForbidSameRewards && context.GetPickedSecondaryRewardCount(mainRewardType, out _) > 0) continue;

                // Restricted objectives cap how many picked missions may share a group of
                // objective types, and the counts of all listed types are summed; e.g. counts 1
                // and 2 against a limit of 3 reject the mission.
                if (context.Sheet.TryGetRestrictedObjectives(mission, out var restrictedObjectives)) {
                    int restrictedObjectivesCount = 0;
                    foreach (MissionObjectiveType objectiveType in restrictedObjectives.objectiveTypes.GetValue) {
                        if (context.TryGetObjectiveTypeCount(objectiveType, out int count)) {
                            restrictedObjectivesCount += count;
                        }
                    }

                    if (restrictedObjectivesCount >= restrictedObjectives.limit) continue;
                }

                SPickedMission pickedMission = new SPickedMission {
                    mission = mission
                };
                // Stores the main reward on the entry; the check above guarantees it is found.
                mission.TryGetRewardOfType(mainRewardType, out pickedMission.mainReward);
                
                //Secondary Rewards
                IReadOnlyList<MissionReward> freeRewards = mission.GetRewards(EMissionRewardCategory.Free);
                // With no free rewards the entry has no secondary reward, and only the untyped
                // secondary-reward rule can reject it.
                if (freeRewards.IsNullOrEmpty()) {
                    if (context.IsExcludeBySecondaryRewardsRules(mission)) continue;
                    validMissions.Add(pickedMission);
                    continue;
                }

                // A mission whose free rewards are all rejected here adds no entry at all, even
                // though it carries the main reward.
                foreach (MissionReward freeReward in freeRewards) {
                    if (freeReward.RewardType == mainRewardType) continue;
                    if (_forbiddenRewardCombinaisonsTable.Invalid(mainRewardType, freeReward.RewardType)) continue;
                    // This is the reverse of the earlier check: with ForbidSameRewards, a
                    // secondary type already picked as a main reward is refused.
                    if (context.Sheet.ForbidSameRewards && context.GetPickedMainRewardCount(freeReward.RewardType, out _) > 0) continue;
                    if (context.IsExcludeBySecondaryRewardsRules(mission, freeReward.RewardType)) continue;
                    pickedMission.secondaryReward = freeReward;
                    validMissions.Add(pickedMission);
                }
            }
        }

        private int GetMissionWeight(RegionPickedMissionContext context, MissionRewardType mainReward, StrategicMapNode node, SPickedMission mission) {
            MissionSheet missionSheet = mission.mission;
            
            if (context.IsSpecificMission(missionSheet)) {
                return _specificMissionWeight * WEIGHT_FACTOR;
            }

            int rewardCount = mission.mission.GetRewardCount(EMissionRewardCategory.Free);
            // Splitting the base weight by the free reward count keeps the entries of one mission
            // together at or below the base weight. E.g. with weight 1, zero or one free reward
            // gives 60, while three free rewards give 20 per entry. Specific missions keep their
            // full weight on every entry.
            return rewardCount < 2 ? _missionWeight * WEIGHT_FACTOR : _missionWeight * WEIGHT_FACTOR / rewardCount;
        }

#region Log
        /// <summary>
        /// Every log helper checks this first, so no log text is built or stored while Unity
        /// logging is off.
        /// </summary>
        private bool IsLogEnabled => Debug.unityLogger.logEnabled;

        private void LogPrepend(RegionPickedMissionContext context, string log) {
            if (!IsLogEnabled) return;
            context.LogPrependLine(log);
        }

        private void Log(RegionPickedMissionContext context, string log) {
            if (!IsLogEnabled) return;
            context.LogAppendLine(log);
        }

        private string GetPickLog(RegionPickedMissionContext context) {
            if (!IsLogEnabled) return string.Empty;
            using var _ = PoolableList<StrategicMapNode>.Pool(out var pickedNodes);
            using var __ = PoolableList<StrategicMapNode>.Pool(out var failedNodes);
            using var ___ = PoolableStringBuilder.Pool(out var builder);

            //Requirement
            int pickedSpecificCount = context.GetPickedSpecificCount(out int requiredCount);
            int pickedAllFreeCount = context.GetPickedAllSecondaryCount(out int maxPickedSecondary);
            int pickedNoFreeCount = context.GetPickedNoSecondaryCount(out int maxPickedNoSecondary);
            builder
            .AppendLine($"<color=cyan>Specific</color> <= needed :\t{pickedSpecificCount}<={requiredCount}")
            .AppendLine($"All Secondary <= max :\t{pickedAllFreeCount}<={maxPickedSecondary}")
            .AppendLine($"No Secondary <= max :\t{pickedNoFreeCount}<={maxPickedNoSecondary}");

            //Succeeded Node
            context.FillPickedNodes(pickedNodes);
            // Picked nodes are listed with main reward, secondary reward (NONE when absent), node
            // name and mission, and specific missions are tinted cyan.
            if (!pickedNodes.IsNullOrEmpty()) {
                builder.AppendLine($"<color=green>Succeded</color> Nodes[<color=green>{pickedNodes.Count}</color>]");
                foreach (StrategicMapNode pickedNode in pickedNodes) {
                    context.TryGetPickedMission(pickedNode, out SPickedMission pickedMission);
                    MissionSheet mission = pickedMission.mission;
                    
                    string mainReward = pickedMission.mainReward?.RewardType.ToString() ?? "NONE";
                    string freeReward = pickedMission.secondaryReward?.RewardType.ToString() ?? "NONE";
                    string missionName = mission.ToString();
                    if (context.IsSpecificMission(mission)) {
                        missionName = $"<color=cyan>{missionName}</color>";
                    }
                    
                    builder
                    .Append('\t')
                    .Append('[')
                    .Append(mainReward.Clamp(10))
                    .Append('\t')
                    .Append('|')
                    .Append(freeReward.Clamp(10))
                    .Append('\t')
                    .Append(']')
                    .Append('\t')
                    .Append(pickedNode.name.Clamp(16))
                    .Append('\t')
                    .Append(missionName)
                    .AppendLine();
                }
            }

            //Failed Node
            context.FillNodesToPick(failedNodes);
            // Nodes still waiting for a mission after the run are reported as failed.
            if (!failedNodes.IsNullOrEmpty()) {
                builder.AppendLine($"<color=red>Failed</color> Nodes[<color=red>{failedNodes.Count}</color>]");
                foreach (StrategicMapNode failedNode in failedNodes) {
                    builder.Append('\t')
                    .AppendLine(failedNode.name);
                }
            }

            // For each reward type, the main count is shown in green only when it equals the need
            // exactly, followed by the secondary count against its maximum.
            builder.AppendLine("Rewards [main==needed\t|secondary<=max]");
            foreach (IPair<MissionRewardType, IntRange> distributionRange in context.RewardRanges) {
                MissionRewardType distributionReward = distributionRange.Key;
                int pickedMain = context.GetPickedMainRewardCount(distributionReward, out int mainNeed);
                int pickedFree = context.GetPickedSecondaryRewardCount(distributionReward, out int maxFree);
                string rewardName = distributionReward.ToString().Clamp(16);
                builder.Append('\t')
                .Append(rewardName)
                .Append('\t')
                .Append('[');
                if (pickedMain == mainNeed) {
                    builder.Append($"<color=green>{pickedMain}=={mainNeed}</color>");
                }
                else {
                    builder.Append($"<color=red>{pickedMain}=={mainNeed}</color>");
                }
                builder.Append('\t').Append('|');
                builder.Append($"{pickedFree}<={maxFree}]");
                builder.AppendLine();
            }

            return builder.ToString();
        }

        /// <summary>
        /// Hands the accumulated log to the caller and clears it; returns null when logging is
        /// disabled.
        /// </summary>
        private string? PopLog(RegionPickedMissionContext context) {
            if (!IsLogEnabled) return null;
            string log = context.GetLog();
            context.ClearLog();
            return log;
        }

#endregion Log
    }
}
