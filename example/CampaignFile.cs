/*
 * Holds the plain data that a campaign JSON document deserializes into: rewards, missions, named
 * pools, variant groups, forbidden reward-type pairs, default distributions and a fallback pool
 * name, plus regions that each carry positioned nodes, paths between nodes and an optional sheet.
 * Parse is the only method. CampaignScene reads these fields to create the matching assets and
 * scene objects, resolving the string ids across the tables.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace StrategicMap.Example
{
    /// <summary>
    /// The campaign file: the assets (rewards, missions, pools, rules) and the map's regions with
    /// their nodes, paths and sheets.
    /// </summary>
    public sealed class CampaignFile
    {
        public sealed class Reward { public string Id, Type, Icon; }

        public sealed class Mission
        {
            public string Id;
            /// <summary>
            /// Main, Free and Backup hold reward ids that CampaignScene turns into the sheet's
            /// main, secondary and backup rewards. Objectives hold objective type names.
            /// </summary>
            public List<string> Objectives = new(), SecondaryObjectives = new(), Main = new(), Free = new(), Backup = new();
            public bool MiniBoss;
        }

        public sealed class ForbiddenPair { public List<string> Main = new(), Secondary = new(); }

        public sealed class Range { public string Type; public int Min, Max; }

        /// <summary>
        /// Max stays -1 when the JSON omits it and is passed through unchanged.
        /// </summary>
        public sealed class Distribution { public int Max = -1; public List<Range> Ranges = new(); }

        public sealed class Node { public string Name, Type; public float X, Y; }

        public sealed class Specific { public string Pool; public int Min, Max; }

        public sealed class Restricted { public List<string> Types = new(); public int Limit; }

        public sealed class Layout { public string Entry; public List<string> Nodes = new(); }

        public sealed class Override { public string Mission, Pool; }

        public sealed class Sheet
        {
            public string Id, Biome, Boss, Pool;
            public bool ForbidSameRewards;
            public Specific Specific;
            public List<Restricted> Restricted = new();
            public List<int> Completions = new();
            public Dictionary<string, Override> Overrides = new();
            public Distribution MainDistribution;
            public List<Layout> Layouts = new();
        }

        public sealed class Region
        {
            public string Name;
            public List<Node> Nodes = new();
            /// <summary>
            /// Each inner list names the two end nodes of a path by node name in its first two
            /// entries.
            /// </summary>
            public List<List<string>> Paths = new();
            public Sheet Sheet;
        }

        public string Name;
        public List<Reward> Rewards = new();
        public List<Mission> Missions = new();
        /// <summary>
        /// Maps a pool name to the ids of its missions.
        /// </summary>
        public Dictionary<string, List<string>> Pools = new();
        public List<List<string>> Variants = new();
        public List<ForbiddenPair> Forbidden = new();
        public Distribution MainDistribution, SecondaryDistribution;
        public string FallbackPool;
        public List<Region> Regions = new();

        /// <summary>
        /// Properties absent from the JSON keep the field initializers, so omitted lists come back
        /// empty instead of null.
        /// </summary>
        public static CampaignFile Parse(string json) => JsonConvert.DeserializeObject<CampaignFile>(json);
    }
}
