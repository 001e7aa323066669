/*
 * Counts per mission reward type, with a null type kept in a separate NoneCount; the dictionary is
 * created only when a typed count is first written, and reading an unset type gives 0.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools.Extensions;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap {
    internal class RewardDistributionContext {
        private Dictionary<MissionRewardType, int>? _entries;

        private Dictionary<MissionRewardType, int> Entries => _entries ??= new Dictionary<MissionRewardType, int>();

        public int NoneCount { get; private set; }

        public int this[MissionRewardType type] {
            get {
                if (type.IsNull()) return NoneCount;
                return _entries?.TryGetValue(type, out int count) is true ? count : 0;
            }
            set {
                if (type.IsNull()) {
                    NoneCount = value;
                    return;
                }

                Entries[type] = value;
            }
        }

        /// <summary>
        /// Typed keys come first, then a single null entry when NoneCount is positive, so callers
        /// must handle a null key.
        /// </summary>
        public IEnumerable<MissionRewardType> Values {
            get {
                foreach (KeyValuePair<MissionRewardType, int> keyValuePair in Entries) {
                    yield return keyValuePair.Key;
                }

                if (NoneCount > 0) yield return null!;
            }
        }

        /// <summary>
        /// Only the typed entries are emptied; NoneCount keeps its value.
        /// </summary>
        public void Clear() {
            _entries?.Clear();
        }

        public string Log() {
            if (_entries is null) return "There is no entries";
            return Entries.Select(e => $"{e.Key}:{e.Value}").Join("\n");
        }
    }
}
