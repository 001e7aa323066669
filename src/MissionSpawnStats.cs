/*
 * Records, per campaign, the mission that each simulated spawn run picked for each node, keyed by
 * the run's random seed, and answers how often a given mission was picked under a given simulation
 * context. Populate turns a MissionSpawnContext into a SpawnEntry and hands it to that campaign's
 * CampaignStats. CampaignStats files the entry in a campaign-wide seed map and in a per-context
 * SimulationContextEntry. From these serialized maps it keeps an unserialized index from mission
 * id to context to CampaignMissionStats, which each push extends and Compute rebuilds whole when
 * it is missing. FillContexts lists the contexts that a campaign's regions can produce, which
 * callers can then pass to TryGetStats one by one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.Serialization;

namespace Rentetor.ValleLia.StrategicMap
{
    [CreateAssetMenu(menuName = "ValleLia/StrategicMap/MissionSpawnStats.stats")]
    public class MissionSpawnStats : RentetorScriptableObject
    {
        #region Members

        /// <summary>
        /// Result of a lookup: the seeds within one simulation context where one mission was
        /// picked. Seeds are keyed by seed, so a mission placed on several nodes in the same run
        /// counts once, and the MissionEntry of the last such node is the one kept.
        /// </summary>
        public class CampaignMissionStats
        {
            #region Members

            /// <summary>
            /// This counter is shared by every CampaignMissionStats of the same context in the same
            /// CampaignStats. It is kept equal to that context's number of recorded seeds, so all
            /// their drop rates change together when a seed is added.
            /// </summary>
            private PoolableWrapper<int> _count;
            private MissionSheet _mission;
            public MissionSheet Mission
            {
                get => _mission;
                internal set => _mission = value;
            }
            
            private Dictionary<int, MissionEntry> _seeds = new Dictionary<int, MissionEntry>();
            public IReadOnlyDictionary<int, MissionEntry> Seeds => _seeds;

            /// <summary>
            /// Fraction of the context's recorded seeds that picked this mission. For example, 30
            /// matching seeds out of 120 recorded gives 30 / 120 = 0.25. ComputeAdd sets the count
            /// from a non-empty context before it creates any stats object, so the divisor is at
            /// least one here.
            /// </summary>
            public float DropRate => (float)_seeds.Count / _count.value;

            #endregion

            public CampaignMissionStats(MissionSheet mission, PoolableWrapper<int> count)
            {
                _mission = mission;
                _count = count;
            }

            /// <summary>
            /// Writing by seed overwrites rather than adds, so pushing the same seed again leaves
            /// Seeds.Count unchanged.
            /// </summary>
            internal void Push(SpawnEntry entry, MissionEntry mission)
            {
                _seeds[entry.Key] = mission;
            }
        }

        /// <summary>
        /// Holds all simulation results for one campaign. Its Key and Value let it serve as its own
        /// pair inside CampaignStatsDictionary.
        /// </summary>
        [Serializable]
        internal class CampaignStats : IPair<CampaignSheet, CampaignStats>
        {

            #region Members

            [SerializeField] private CampaignSheet _campaign = default;
            /// <summary>
            /// Holds every pushed SpawnEntry by seed across all contexts. A seed pushed under two
            /// contexts is held once here, with the later entry winning, and this map is what
            /// GetSimulationCount counts.
            /// </summary>
            [SerializeField] private SpawnStatsDictionary _spawns;
            /// <summary>
            /// Holds the same entries split by simulation context. It is the source from which
            /// Compute rebuilds the mission index.
            /// </summary>
            [SerializeField] private SimulationContextStatsDictionary _simulStats = default;

            /// <summary>
            /// Maps a mission's unique id, then a context, to its accumulated stats. It has no
            /// SerializeField, so it holds derived data only.
            /// </summary>
            private Dictionary<string, Dictionary<SSimulationSpawnContext, CampaignMissionStats>> _missionStat;
            /// <summary>
            /// Holds one pooled counter per context, handed to every CampaignMissionStats made for
            /// that context. The CountRefs property creates this map on first use.
            /// </summary>
            private Dictionary<SSimulationSpawnContext, PoolableWrapper<int>> _countRef;
            private Dictionary<SSimulationSpawnContext, PoolableWrapper<int>> CountRefs => _countRef ?? (_countRef = new Dictionary<SSimulationSpawnContext, PoolableWrapper<int>>(8));

            public IReadOnlyDictionary<int, SpawnEntry> SpawnStats => _spawns;

            #endregion

            public CampaignStats(CampaignSheet sheet, int capacity)
            {
                _campaign = sheet;
                _spawns = new SpawnStatsDictionary(capacity);
                _simulStats = new SimulationContextStatsDictionary(8);
                _missionStat = new Dictionary<string, Dictionary<SSimulationSpawnContext, CampaignMissionStats>>(64);

                CountRefs.FreeValuesAndClear();
            }

            /// <summary>
            /// The entry goes into both serialized maps before indexing, so the context count that
            /// ComputeAdd reads already includes it. For example, the first seed of a new context
            /// gives a count of 1.
            /// </summary>
            public void Push(SSimulationSpawnContext context, SpawnEntry entry)
            {
                _spawns[entry.Key] = entry;
                // A context seen for the first time gets its own entry map, sized for 1024 seeds.
                if(!_simulStats.TryGetValue(context, out SimulationContextEntry simulContextEntry))
                    _simulStats[context] = simulContextEntry = new SimulationContextEntry(context, 1024);
                
                simulContextEntry.Push(entry);
                // Incremental update. Nothing is removed from the index, so a re-pushed seed keeps
                // stale mission stats for missions it no longer places until Compute runs. After
                // deserialization the index is null and is rebuilt whole, this entry included.
                if (_missionStat == null)
                    Compute();
                else
                    ComputeAdd(context, entry);
            }

            /// <summary>
            /// Builds the index first if it is missing. Returns false with stats null when the
            /// mission was never indexed under that context.
            /// </summary>
            public bool TryGet(MissionSheet mission, SSimulationSpawnContext simulContext, out CampaignMissionStats stats)
            {
                if (_missionStat == null)
                    Compute();
                
                stats = null;
                return _missionStat.TryGetValue(mission.UniqueId, out var entry) && entry.TryGetValue(simulContext, out stats);
            }

            /// <summary>
            /// Rebuilds the whole mission index from _simulStats. It clears the index and the
            /// counters, then replays every stored entry of every context through ComputeAdd.
            /// Entries are read per context, so a seed stored under two contexts is counted in each
            /// of them.
            /// </summary>
            public void Compute()
            {
                ComputeClear();
                foreach (var simulationSpawn in _simulStats)
                {
                    var simulContext = simulationSpawn.Key;
                    foreach (var spawn in simulationSpawn.Value.Stats.Values)
                        ComputeAdd(simulContext, spawn);
                }
            }

            /// <summary>
            /// Adds one entry to the index under simulContext. It fetches or creates the context's
            /// counter and resets it to the context's current seed count, which also updates the
            /// drop rates of missions already indexed under that context.
            /// </summary>
            public void ComputeAdd(SSimulationSpawnContext simulContext, SpawnEntry entry)
            {
                if(!CountRefs.TryGetValue(simulContext, out var count))
                    CountRefs[simulContext] = count = PoolableWrapper<int>.Pool();
                // The count is only refreshed when the context has stored entries, and Push and
                // Compute always call this for a stored context.
                if (_simulStats.TryGetValue(simulContext, out var simulSpawnContext))
                    count.value = simulSpawnContext.Stats.Count;

                foreach (var mission in entry.Missions.Values)
                {
                    // MissionKey comes from a null-safe read and is null for an entry without a
                    // mission sheet, which no mission can be looked up by, so it is not indexed.
                    if (mission.MissionKey == null)
                        continue;
                    if(!_missionStat.TryGetValue(mission.MissionKey, out var byMissions))
                        _missionStat[mission.MissionKey] = byMissions = new Dictionary<SSimulationSpawnContext, CampaignMissionStats>(capacity: 8);
                    // Each CampaignMissionStats takes its mission sheet from the first entry that
                    // creates it and shares the context's counter.
                    if(!byMissions.TryGetValue(simulContext, out var value))
                        byMissions[simulContext] = value = new CampaignMissionStats(mission.Mission, count);
                    value.Push(entry, mission);
                }
            }

            /// <summary>
            /// Creates the index on the first call and empties it on later calls. The context
            /// counters are dropped along with it, so a rebuild takes fresh counters from the pool.
            /// </summary>
            public void ComputeClear()
            {
                if (_missionStat == null)
                    _missionStat = new Dictionary<string, Dictionary<SSimulationSpawnContext, CampaignMissionStats>>(64);
                else
                    _missionStat.Clear();
                    
                CountRefs.FreeValuesAndClear();
            }

            public CampaignSheet Key => _campaign;
            /// <summary>
            /// Returning itself as Value is what lets the serialized dictionary store this object
            /// as a key and value pair.
            /// </summary>
            public CampaignStats Value => this;
        }

        /// <summary>
        /// Serialized map from a campaign sheet to its stats. Every constructor only forwards to
        /// the base dictionary, as in the other dictionary classes below.
        /// </summary>
        [Serializable]
        internal class CampaignStatsDictionary : SerializedDictionary<CampaignSheet, CampaignStats>
        {
            #region Constructors

            public CampaignStatsDictionary() { }
            public CampaignStatsDictionary(IDictionary<CampaignSheet, CampaignStats> dictionary) : base(dictionary) { }
            public CampaignStatsDictionary(IEqualityComparer<CampaignSheet> comparer) : base(comparer) { }
            public CampaignStatsDictionary(int capacity) : base(capacity) { }
            public CampaignStatsDictionary(IEnumerable<(CampaignSheet, CampaignStats)> enumerable) : base(enumerable) { }
            public CampaignStatsDictionary(IDictionary<CampaignSheet, CampaignStats> dictionary, IEqualityComparer<CampaignSheet> comparer) : base(dictionary, comparer) { }
            public CampaignStatsDictionary(int capacity, IEqualityComparer<CampaignSheet> comparer) : base(capacity, comparer) { }
            public CampaignStatsDictionary(IEnumerable<(CampaignSheet, CampaignStats)> enumerable, IEqualityComparer<CampaignSheet> comparer) : base(enumerable, comparer) { }

            #endregion
        }
        
        /// <summary>
        /// Holds the seeds recorded under one simulation context, keyed by seed. A seed pushed
        /// again replaces its earlier entry.
        /// </summary>
        [Serializable]
        internal class SimulationContextEntry : IPair<SSimulationSpawnContext, SimulationContextEntry>
        {
            #region Members
            
            [SerializeField] private SSimulationSpawnContext _context;
            [SerializeField] private SpawnStatsDictionary _stats;
            
            #endregion

            public SimulationContextEntry(SSimulationSpawnContext context, int capacity)
            {
                _context = context;
                _stats = new SpawnStatsDictionary(capacity);
            }

            public void Push(SpawnEntry entry)
            {
                _stats[entry.Key] = entry;
            }

            public SSimulationSpawnContext Key => _context;
            public SimulationContextEntry Value => this;
            public IReadOnlyDictionary<int, SpawnEntry> Stats => _stats;
        }

        [Serializable]
        internal class SimulationContextStatsDictionary : SerializedDictionary<SSimulationSpawnContext, SimulationContextEntry>
        {
            public SimulationContextStatsDictionary() { }
            public SimulationContextStatsDictionary(IDictionary<SSimulationSpawnContext, SimulationContextEntry> dictionary) : base(dictionary) { }
            public SimulationContextStatsDictionary(IEqualityComparer<SSimulationSpawnContext> comparer) : base(comparer) { }
            public SimulationContextStatsDictionary(int capacity) : base(capacity) { }
            public SimulationContextStatsDictionary(IEnumerable<(SSimulationSpawnContext, SimulationContextEntry)> enumerable) : base(enumerable) { }
            public SimulationContextStatsDictionary(IDictionary<SSimulationSpawnContext, SimulationContextEntry> dictionary, IEqualityComparer<SSimulationSpawnContext> comparer) : base(dictionary, comparer) { }
            public SimulationContextStatsDictionary(int capacity, IEqualityComparer<SSimulationSpawnContext> comparer) : base(capacity, comparer) { }
            public SimulationContextStatsDictionary(IEnumerable<(SSimulationSpawnContext, SimulationContextEntry)> enumerable, IEqualityComparer<SSimulationSpawnContext> comparer) : base(enumerable, comparer) { }
        }
        
        /// <summary>
        /// Holds the result of one simulation run: its seed, used as Key, and the mission picked
        /// for each node, keyed by the node's id.
        /// </summary>
        [Serializable]
        internal class SpawnEntry : IPair<int, SpawnEntry>
        {
            #region Members

            [SerializeField] private RandomScope _seed = default;
            [SerializeField] private MissionsStatsDictionary _missions = default;

            #endregion

            public SpawnEntry(RandomScope seed, int capacity)
            {
                _seed = seed;
                _missions = new MissionsStatsDictionary(capacity);
            }

            /// <summary>
            /// Uses Add rather than the indexer, so each node key is expected only once per run.
            /// </summary>
            public void Push(MissionEntry stat)
            {
                _missions.Add(stat.NodeKey, stat);
            }

            /// <summary>
            /// The seed doubles as the key in every seed map, so two runs with the same seed
            /// overwrite each other.
            /// </summary>
            public int Key => _seed.Seed;
            public SpawnEntry Value => this;
            public IReadOnlyDictionary<string, MissionEntry> Missions => _missions;
        }


        [Serializable]
        internal class SpawnStatsDictionary : SerializedDictionary<int, SpawnEntry>
        {
            #region Constructors

            public SpawnStatsDictionary() { }
            public SpawnStatsDictionary(IDictionary<int, SpawnEntry> dictionary) : base(dictionary) { }
            public SpawnStatsDictionary(IEqualityComparer<int> comparer) : base(comparer) { }
            public SpawnStatsDictionary(int capacity) : base(capacity) { }
            public SpawnStatsDictionary(IEnumerable<(int, SpawnEntry)> enumerable) : base(enumerable) { }
            public SpawnStatsDictionary(IDictionary<int, SpawnEntry> dictionary, IEqualityComparer<int> comparer) : base(dictionary, comparer) { }
            public SpawnStatsDictionary(int capacity, IEqualityComparer<int> comparer) : base(capacity, comparer) { }
            public SpawnStatsDictionary(IEnumerable<(int, SpawnEntry)> enumerable, IEqualityComparer<int> comparer) : base(enumerable, comparer) { }

            #endregion
        }

        /// <summary>
        /// Holds one node's pick. Besides the picked data, it stores the mission id and the reward
        /// names as strings, each read through Safe() so that a missing sheet or reward yields
        /// null.
        /// </summary>
        [Serializable]
        public struct MissionEntry : IPair<string, MissionEntry>
        {
            #region Members

            [SerializeField, HideInInspector] private string _nodeKey;
            [SerializeField] private SPickedMission _picked;
            [SerializeField] private string _missionKey;
            [SerializeField] private string _mainReward;
            [SerializeField] private string _secondaryReward;

            #endregion

            public MissionEntry(string nodeKey, SPickedMission mission)
            {
                _nodeKey = nodeKey;
                _picked = mission;
                _missionKey = mission.mission.Safe()?.UniqueId;
                _mainReward = mission.mainReward.Safe()?.name;
                _secondaryReward = mission.secondaryReward.Safe()?.name;
            }

            public SPickedMission Picked => _picked;
            /// <summary>
            /// Mission is read from the picked data, while MissionKey is the id captured at
            /// construction. ComputeAdd indexes by the key.
            /// </summary>
            public MissionSheet Mission => _picked.mission;
            public string MissionKey => _missionKey;
            public string NodeKey => _nodeKey;
            public string MainRewardKey => _mainReward;
            public string SecondaryRewardKey => _secondaryReward;
            
            public string Key => NodeKey;
            public MissionEntry Value => this;
        }

        [Serializable]
        internal class MissionsStatsDictionary : SerializedDictionary<string, MissionEntry>
        {
            #region Constructors

            public MissionsStatsDictionary() { }
            public MissionsStatsDictionary(IDictionary<string, MissionEntry> dictionary) : base(dictionary) { }
            public MissionsStatsDictionary(IEqualityComparer<string> comparer) : base(comparer) { }
            public MissionsStatsDictionary(int capacity) : base(capacity) { }
            public MissionsStatsDictionary(IEnumerable<(string, MissionEntry)> enumerable) : base(enumerable) { }
            public MissionsStatsDictionary(IDictionary<string, MissionEntry> dictionary, IEqualityComparer<string> comparer) : base(dictionary, comparer) { }
            public MissionsStatsDictionary(int capacity, IEqualityComparer<string> comparer) : base(capacity, comparer) { }
            public MissionsStatsDictionary(IEnumerable<(string, MissionEntry)> enumerable, IEqualityComparer<string> comparer) : base(enumerable, comparer) { }

            #endregion
        }
        #endregion
        
        /// <summary>
        /// Used only as the initial capacity of a new campaign's seed map, and this class never
        /// writes it.
        /// </summary>
        [SerializeField] private int _simulationCount = 0;
        public int SimulationCount => _simulationCount;
        
        [SerializeField] private CampaignStatsDictionary _stats = new CampaignStatsDictionary(8);

        /// <summary>
        /// Returns the number of distinct seeds recorded for the campaign, or 0 for a campaign with
        /// no results.
        /// </summary>
        public int GetSimulationCount(CampaignSheet campaign) => _stats.TryGetValue(campaign, out var entry) ? entry.SpawnStats.Count : 0;
        
        public void Clear()
        {
            _stats.Clear();
        }
        
        /// <summary>
        /// Drops one campaign's results, so the next Populate for that campaign starts a new
        /// CampaignStats.
        /// </summary>
        public void Clear(CampaignSheet sheet)
        {
            _stats.Remove(sheet);
        }

        /// <summary>
        /// Creates the campaign's stats on first use, then converts the spawn into a SpawnEntry and
        /// pushes it under the spawn's simulation context, which also updates the mission index.
        /// </summary>
        public void Populate(CampaignSheet sheet, MissionSpawnContext spawn)
        {
            if(!_stats.TryGetValue(sheet, out var campaignStats))
                _stats[sheet] = campaignStats = new CampaignStats(sheet, _simulationCount);
            
            campaignStats.Push(spawn.SimulationSpawnContext.Value, GetSpawnStats(spawn));
        }

        /// <summary>
        /// Fails with stats null when the campaign has no results or when TryGet finds nothing.
        /// </summary>
        public bool TryGetStats(CampaignSheet sheet, MissionSheet mission, SSimulationSpawnContext simulContext, out CampaignMissionStats stats)
        {
            stats = null;
            return _stats.TryGetValue(sheet, out var campaignStats) && campaignStats.TryGet(mission, simulContext, out stats);
        }

        /// <summary>
        /// Takes a list from the pool and fills it. The returned handle owns the list, so callers
        /// dispose it once they are done with contexts, in the same way FillContexts disposes the
        /// PoolRegions handle.
        /// </summary>
        public PoolableList<SSimulationSpawnContext> PoolContexts(CampaignSheet campaignSheet, out List<SSimulationSpawnContext> contexts)
        {
            var pool = PoolableList<SSimulationSpawnContext>.Pool(out contexts);
            FillContexts(campaignSheet, contexts);
            return pool;
        }

        /// <summary>
        /// Appends the contexts of each of the campaign's regions to contexts without clearing the
        /// list first.
        /// </summary>
        public void FillContexts(CampaignSheet campaignSheet, List<SSimulationSpawnContext> contexts)
        {
            using (campaignSheet.PoolRegions(out var regions))
            {
                foreach (var region in regions)
                    FillContexts(campaignSheet, region, contexts);
            }
        }

        /// <summary>
        /// Builds the SpawnEntry for one simulation run, keyed by the run's random seed, with one
        /// MissionEntry per picked node stored under the node's unique id.
        /// </summary>
        private SpawnEntry GetSpawnStats(MissionSpawnContext context)
        {
            var pickedMissions = context.PickedMissions.GetPickedMissions();
            var stats = new SpawnEntry(context.Random.Seed, pickedMissions.Count);
            foreach (var node in pickedMissions)
            {
                var nodeKey = node.Key.UniqueId;
                stats.Push(new MissionEntry(nodeKey, node.Value));
            }

            return stats;
        }

        /// <summary>
        /// A context name is the region asset name up to its first dot; for example, a region named
        /// North.Region gives North. Without completion pools the region yields one context named
        /// North with CompletionCount 0, while pools with counts 0 and 3 yield North?0 and North?3.
        /// </summary>
        void FillContexts(CampaignSheet campaignSheet, RegionSheet regionSheet, List<SSimulationSpawnContext> contexts)
        {
            var pools = regionSheet.EditorCompletion.CompletionPools;
            var name = regionSheet.name.Split('.', System.StringSplitOptions.None).SafeGet(0);
            if (pools.IsNullOrEmpty())
            {
                // A context equal to one already in the list is not added again, so regions that
                // share a name prefix can map to the same context.
                contexts.AddNotNullNoDuplicate(new SSimulationSpawnContext{ Name = name, CompletionCount = 0 });
                return;
            }
            foreach (var pool in regionSheet.EditorCompletion.CompletionPools)
            {
                var context = new SSimulationSpawnContext { Name = $"{name}?{pool.count}", CompletionCount = pool.count };
                contexts.AddNotNullNoDuplicate(context);
            }
        }
    }
}
