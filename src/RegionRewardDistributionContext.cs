/*
 * Draws, once per region, how many missions of each reward type the region gets as main reward and
 * as secondary reward. PickRegionRewardsDistributionComputer looks up the region's main and
 * secondary distributions, rolls a count per reward type into the region's
 * RegionRewardDistributionContext, and derives the secondary maximum. The context is registered as
 * an undo action, so undoing the region step empties both tallies.
 */
#nullable enable
using Rentetor.Extensions.StringExt;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap {
    /// <summary>
    /// Per-region result that later computers reach through GetOrCreateContext; both tallies are
    /// created on first access.
    /// </summary>
    internal class RegionRewardDistributionContext : IRegionMissionSpawnContext, IUndoableAction {
        private RewardDistributionContext? _main;
        private RewardDistributionContext? _secondary;

        internal RewardDistributionContext Main => _main ??= new RewardDistributionContext();
        internal RewardDistributionContext Secondary => _secondary ??= new RewardDistributionContext();

        /// <summary>
        /// Upper bound on secondary rewards for the region; it is 0 when the secondary distribution
        /// sets no total.
        /// </summary>
        internal int MaxSecondaryCount { get; set; }

        public void Reset() {
            Main.Clear();
            Secondary.Clear();
        }

        /// <summary>
        /// Always reports success; undoing clears both tallies through Reset.
        /// </summary>
        public bool Undo() {
            Reset();
            return true;
        }
    }

    [CreateAssetMenu(fileName = "PickRegionRewardsDistributionComputer.computer.asset", menuName = "ValleLia/StrategicMap/Computers/PickRegionRewardsDistributionComputer")]
    internal class PickRegionRewardsDistributionComputer : MissionSpawnRegionComputer {
        [SerializeField] private RewardDistributionTable _mainDistribution = null!;
        [SerializeField] private RewardDistributionTable _secondaryDistribution = null!;

        public override void Compute(RegionMissionSpawnContext regionContext) {
            MissionSpawnContext context = regionContext.Context;
            RegionRewardDistributionContext rewardContext = regionContext.GetOrCreateContext<RegionRewardDistributionContext>();
            // Pushed before computing, so an undo of this step discards the counts written below.
            regionContext.PushUndoAction(rewardContext);

            // Main counts are capped in total by the number of standard nodes still without a
            // mission; secondary counts get no cap.
            int nodeCount = GetNodeWithoutMissionCount(regionContext);
            ComputeDistribution(context, regionContext, rewardContext.Main, _mainDistribution, out RewardDistribution mainDistribution, nodeCount);
            ComputeDistribution(context, regionContext, rewardContext.Secondary, _secondaryDistribution, out RewardDistribution freeDistribution);

            // A total below zero, which is the default -1, sets the maximum to 0.
            if (freeDistribution.TryGetTotal(out int freeTotal)) {
                rewardContext.MaxSecondaryCount = freeTotal;
            }
            else {
                rewardContext.MaxSecondaryCount = 0;
            }

            using var _ = PoolableStringBuilder.Pool(out var builder);
            builder.AppendLine("Region Reward " + regionContext.Region.name);
            builder.AppendLine("Max Secondary " + rewardContext.MaxSecondaryCount);
            builder.AppendLine("[main/secondary] " + regionContext.Region.name);
            // Only types present in the secondary tally are logged, plus NONE when its count is
            // positive; a type found only in the main tally is not listed.
            foreach (MissionRewardType key in rewardContext.Secondary.Values) {
                string keyName = key.Safe()?.ToString() ?? "NONE";
                builder.Append('\t')
                .Append(keyName.Clamp(5)).Append('\t').Append('[');
                int main = rewardContext.Main[key];
                int free = rewardContext.Secondary[key];
                builder
                .Append(main).Append('|').Append(free)
                .Append(']')
                .AppendLine();
            }
            Debug.Log(builder, this);
        }

        private void ComputeDistribution(
            MissionSpawnContext context,
            RegionMissionSpawnContext regionContext,
            RewardDistributionContext mainContext,
            RewardDistributionTable table,
            out RewardDistribution distribution,
            int total = int.MaxValue) {
            // Without a distribution the tally is left untouched.
            if (!TryGetDistribution(regionContext, table, out distribution)) return;

            // Types are drawn in list order, each one bounded by what earlier draws left of the
            // total. E.g. a total of 5 and a first draw of 4 leave 1 for the next type, and once
            // nothing is left the remaining types are not written at all.
            int remaining = total;
            foreach (IPair<MissionRewardType, IntRange> rewardRange in distribution.GetRewardRanges()) {
                IntRange range = rewardRange.Value.Clamp(0, remaining);
                int count = context.Random.RandomRange(range);
                remaining -= count;
                mainContext[rewardRange.Key] = count;
                if (remaining <= 0) break;
            }
        }

        private bool TryGetDistribution(RegionMissionSpawnContext regionContext, RewardDistributionTable table, out RewardDistribution distribution) {
            MapRegion region = regionContext.Region;
            return table.TryGetValue(region.campaign, region.sheet, out distribution);
        }

        /// <summary>
        /// The total count of nodes that must be assigned to a mission
        /// </summary>
        private int GetNodeWithoutMissionCount(RegionMissionSpawnContext regionContext) {
            using var _ = PoolableList<StrategicMapNode>.Pool(out var nodesToPick);
            regionContext.FillNotPickedNodes(nodesToPick, EStrategicNodeType.Standard);
            return nodesToPick.Count;
        }
    }
}
