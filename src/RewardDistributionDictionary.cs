/*
 * Maps regions and campaigns to reward distributions, where each distribution is a list of reward
 * types with an integer range each plus an optional total. Lookups try a region override, then a
 * campaign override, then a fallback that prefers the difficulty table's distribution over the
 * serialized default. RewardDistribution keeps its per-type ranges in list order and can be copied
 * from a template.
 */
using System.Collections.Generic;
using System.Linq;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Difficulty;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using Rentetor.Tools.Extensions;
using UnityEngine;
using Values;

namespace Rentetor.ValleLia.StrategicMap {
    [CreateAssetMenu(fileName = "RewardDistributionTable.table.asset", menuName = "ValleLia/StrategicMap/RewardDistributionTable")]
    public class RewardDistributionTable : RentetorScriptableObject {
        [System.Serializable]
        private class RewardDistributionRegionPair : Pair<RegionSheet, RewardDistribution> { }
        [System.Serializable]
        private class RewardDistributionRegionDictionary : SerializedDictionary<RegionSheet, RewardDistribution, RewardDistributionRegionPair> { }
        [System.Serializable]
        private class RewardDistributionCampaignPair : Pair<CampaignSheet, RewardDistribution> { }
        [System.Serializable]
        private class RewardDistributionCampaignDictionary : SerializedDictionary<CampaignSheet, RewardDistribution, RewardDistributionCampaignPair> { }
        [SerializeField] private RewardDistributionRegionDictionary _regions = new();
        [SerializeField] private RewardDistributionCampaignDictionary _campaigns = new();
        [SerializeField] private RewardDistribution _default = null!;

        [Header("Difficulty")]
        [SerializeField] private RewardDifficultyTable _difficultyTable = null!;

        /// <summary>
        /// Returns true for either override. Otherwise the campaign lookup has already written the
        /// fallback into distribution, and the result is true only when that fallback is not null.
        /// </summary>
        public bool TryGetValue(CampaignSheet? sheet, RegionSheet region, out RewardDistribution distribution) {
            if (TryGetOverride(region, out distribution)) return true;
            if (TryGetOverride(sheet, out distribution)) return true;
            return distribution is not null;
        }

        /// <summary>
        /// Reports true only for a region override. A campaign override is still written to
        /// distribution but returns false, and when neither exists the fallback is written.
        /// </summary>
        public bool TryGetOverride(CampaignSheet? campaign, RegionSheet? sheet, out RewardDistribution distribution) {
            if (TryGetOverride(sheet, out distribution)) return true;
            TryGetOverride(campaign, out distribution);
            return false;
        }

        /// <summary>
        /// A null sheet or a missing entry writes the fallback and returns false, so distribution
        /// is set on every path.
        /// </summary>
        public bool TryGetOverride(RegionSheet? sheet, out RewardDistribution distribution) {
            if (!sheet.IsNull() && _regions.TryGetValue(sheet, out distribution)) return true;
            distribution = GetDefault();
            return false;
        }
        public bool TryGetOverride(CampaignSheet? sheet, out RewardDistribution distribution) {
            if (!sheet.IsNull() && _campaigns.TryGetValue(sheet, out distribution)) return true;
            distribution = GetDefault();
            return false;
        }

        /// <summary>
        /// Passing null removes the override instead of storing null.
        /// </summary>
        public void SetOverride(CampaignSheet sheet, RewardDistribution? distribution) {
            if (distribution is null) {
                _campaigns.Remove(sheet);
                return;
            }
            _campaigns[sheet] = distribution;
        }

        public void SetOverride(RegionSheet sheet, RewardDistribution? distribution) {
            if (distribution is null) {
                _regions.Remove(sheet);
                return;
            }
            _regions[sheet] = distribution;
        }

        /// <summary>
        /// The difficulty table wins whenever it is assigned and yields a distribution.
        /// </summary>
        private RewardDistribution GetDefault() {
            if (!_difficultyTable.IsNull() && _difficultyTable.TryGetDistribution(out RewardDistribution distribution))
                return distribution;

            return _default;
        }
    }

    [System.Serializable]
    public class RewardDistribution {
        [System.Serializable]
        private class RewardTypeDistributionPair : Pair<MissionRewardType, IntRange> { }
        /// <summary>
        /// A value below zero, which is the default -1, means the distribution has no total.
        /// </summary>
        [SerializeField] private IntValueRef _max = new IntValueRef(-1);
        [SerializeField] private List<RewardTypeDistributionPair> _distribution = new List<RewardTypeDistributionPair>();

        public RewardDistribution(RewardDistribution template) {
            _max = new IntValueRef(template._max);
            // When the template's max refers to a shared value, the copy is linked to that same
            // shared value.
            if (template._max.TryGetSharedValue(out IntValue max))
                _max.SetShared(max);
            // The list and its pairs are new objects, so editing the copy's list leaves the
            // template's list unchanged.
            _distribution = new List<RewardTypeDistributionPair>(template._distribution.Select(pair => new RewardTypeDistributionPair {
                Key = pair.Key,
                Value = pair.Value
            }));
        }

        public bool TryGetTotal(out int max) {
            max = _max.SafeGetOrDefault(-1);
            return max >= 0;
        }

        /// <summary>
        /// A missing type gives a default range and false.
        /// </summary>
        public bool TryGetRange(MissionRewardType type, out IntRange range) {
            if (_distribution.TryGetValue(type, out range)) return true;
            range = default;
            return false;
        }

        /// <summary>
        /// Exposes the serialized list in its stored order, and ComputeDistribution draws types in
        /// that order.
        /// </summary>
        public IEnumerable<IPair<MissionRewardType, IntRange>> GetRewardRanges() => _distribution;
    }
}
