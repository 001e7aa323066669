/*
 * Tests the strategic map generation against the example campaign scene. Each test loads a fresh
 * CampaignScene; most start it with a seed and then check the nodes, picked missions and rewards
 * it produced, or drive a pick context by hand. Private fields of the scene's objects are read and
 * replaced through CampaignScene.Get and Set to force failures, quotas and lookup overrides. Logs
 * captures the messages of one log type through Application.logMessageReceived, which is how
 * generation results and fallback errors are checked. Scenes are disposed with using at the end of
 * each use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rentetor.Tools;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Difficulty;
using Rentetor.ValleLia.Missions;
using Rentetor.ValleLia.StrategicMap;
using StrategicMap.Example;
using UnityEngine;
using Xunit;

public class GenerationTests
{
    /// <summary>
    /// Collects a region's nodes into a new list through FillNodes, which fills a list given by the
    /// caller.
    /// </summary>
    static List<StrategicMapNode> NodesOf(MapRegion region)
    {
        var nodes = new List<StrategicMapNode>();
        region.FillNodes(nodes, false);
        return nodes;
    }

    /// <summary>
    /// Gathers the messages of one log type sent while action runs; other types are dropped. The
    /// handler is removed in finally, so a throwing action does not leave it on the static event
    /// for later tests. Debug only reaches the event while unityLogger.logEnabled is true.
    /// </summary>
    static List<string> Logs(LogType type, Action action)
    {
        var logs = new List<string>();
        Application.LogCallback callback = (message, _, t) => { if (t == type) logs.Add(message); };
        Application.logMessageReceived += callback;
        try { action(); } finally { Application.logMessageReceived -= callback; }
        return logs;
    }

    /// <summary>
    /// Starts a fresh scene with seed and turns the result into one text line per node (id, type,
    /// mission, main and secondary reward, seed), so two runs compare as strings. On the way it
    /// checks that the active regions are North then South, that each has exactly one entry point
    /// whose id is one of its sheet's layout entries and which has no mission, and that every other
    /// node has a mission and a non-zero seed.
    /// </summary>
    static string Map(int seed, HashSet<string> entries)
    {
        using var scene = CampaignScene.Load();
        scene.Start(seed);
        var regions = scene.Regions().Where(r => r.gameObject.activeSelf).ToList();
        Assert.Equal(new[] { "North", "South" }, regions.Select(r => r.name));
        foreach (var region in regions)
        {
            var nodes = NodesOf(region);
            var entry = Assert.Single(nodes, n => n.Type == EStrategicNodeType.EntryPoint);
            Assert.Contains(entry.UniqueId, region.sheet.Layouts.Select(l => l.EntryId));
            Assert.Null(entry.GetMission());
            entries.Add(entry.UniqueId);
            Assert.All(nodes.Where(n => n != entry), n => { Assert.NotNull(n.GetMission()); Assert.NotEqual(0, n.Seed); });
            // Current is expected on the first active region's entry only.
            Assert.Equal(region == regions[0], entry.HasState(EStrategicNodeState.Current));
        }
        // The null-conditional names let a node without a pick, such as an entry, print blanks
        // instead of throwing.
        return string.Join("\n", scene.Nodes().Select(n => { n.GetMission(out var p); return $"{n.UniqueId} {n.Type} {p.mission?.name} {p.mainReward?.name} {p.secondaryReward?.name} {n.Seed}"; }));
    }

    [Fact]
    public void StartGeneratesEachRegionFromADrawnLayoutAndTheSeed()
    {
        var entries = new HashSet<string>();
        string map = Map(7, entries);
        // The same seed must give the same text and another seed a different one.
        Assert.Equal(map, Map(7, entries));
        Assert.NotEqual(map, Map(8, entries));
        // entries gathers across all calls, so the layout check covers seeds 1 to 5, 7 and 8.
        for (int seed = 1; seed < 6; seed++) Map(seed, entries);
        // North has two layouts: both entries get drawn.
        Assert.Contains("North-Gate", entries);
        Assert.Contains("North-Camp", entries);
    }

    [Fact]
    public void AFailingRegionIsRetriedWithItsPicksUndoneThenTheFallbackFillsIt()
    {
        using (var scene = CampaignScene.Load())
        {
            // With the desert pool's missions emptied, South is expected to fail every attempt.
            CampaignScene.Set(scene.Pools["desert"], "_missions", new List<MissionSheet>());
            var errors = Logs(LogType.Error, () => scene.Start(7));
            // The regex wants a positive count without a leading zero, reported against 100 x 4
            // retries, on the only Generation error.
            Assert.Matches(@"Generation South .*FAIL.* after [1-9]\d* / 100 x 4 retries", Assert.Single(errors, e => e.Contains("Generation")));
            // The override picks (Shrine, Ruins) are undone with the rest: the fallback fills every node.
            var south = NodesOf(scene.Regions()[1]).Where(n => n.Type == EStrategicNodeType.Standard).ToList();
            // All five standard South nodes hold the fallback mission, and each logged its own
            // fallback error naming South.
            Assert.Equal(5, south.Count);
            Assert.All(south, n => Assert.Equal("patrol", n.GetMission().UniqueId));
            Assert.Equal(5, errors.Count(e => e.Contains("fallback system picked") && e.Contains("region South")));
            // North must not hold the fallback mission, so the fallback only touched the failed
            // region.
            Assert.DoesNotContain(NodesOf(scene.Regions()[0]), n => n.GetMission()?.UniqueId == "patrol");
        }
        using (var scene = CampaignScene.Load())
        {
            // A step after the picker fails twice: each retry undoes the picks and picks anew.
            var probe = ScriptableObject.CreateInstance<FailTwice>();
            // The probe is appended to the first chain's region steps, so it runs after the steps
            // already there.
            var chain = ((MissionSpawnComputer[])CampaignScene.Get(scene.Factory, "_computers"))[0];
            ((List<MissionSpawnRegionComputer>)CampaignScene.Get(chain, "_computers")).Add(probe);
            var logs = Logs(LogType.Log, () => scene.Start(7));
            // Three passes on North: two failed ones, then the kept one; each saw six picked
            // nodes.
            Assert.Equal(3, probe.Seen.Count);
            Assert.All(probe.Seen, seen => Assert.Equal(6, seen.Split(',').Length));
            // At least two different pick sets show that a retry picks anew instead of reusing the
            // undone picks.
            Assert.True(probe.Seen.Distinct().Count() > 1);
            // The third set is what North's nodes hold in the end, in node order, with the entry's
            // null mission dropped.
            Assert.Equal(probe.Seen[2], string.Join(",", NodesOf(scene.Regions()[0]).Select(n => n.GetMission()?.UniqueId).Where(m => m != null)));
            string success = Assert.Single(logs, l => l.Contains("Generation North") && l.Contains("SUCCESS"));
            // The last word of the SUCCESS line must be a number; with two failed passes it is at
            // least 2.
            Assert.True(int.Parse(success.Split(' ').Last()) >= 2);
        }
    }

    /// <summary>
    /// A region step that acts on North only: it records the mission ids of the picked nodes in the
    /// order FillPickedNodes gives, then fails the pass.
    /// </summary>
    class FailTwice : MissionSpawnRegionComputer
    {
        public readonly List<string> Seen = new();

        public override void Compute(RegionMissionSpawnContext context)
        {
            if (context.Region.name != "North") return;
            var nodes = new List<StrategicMapNode>();
            context.FillPickedNodes(nodes);
            Seen.Add(string.Join(",", nodes.Select(n => { context.Context.PickedMissions.TryGetPickedMission(n, out var p); return p.mission.UniqueId; })));
            // The count is taken after adding: the 1st and 2nd calls fail, the 3rd passes.
            if (Seen.Count < 3) context.Fail("probe", this);
        }
    }

    [Fact]
    public void SecondaryRewardRulesKeepTheNoSecondaryQuotaTheTotalMaxAndThePerTypeCap()
    {
        using var scene = CampaignScene.Load();
        scene.Start(7);
        var north = scene.Regions()[0];
        var context = new MissionSpawnContext();
        context.Reset(new List<MapRegion> { north });
        var region = context.GetRegionContext(north);
        var rolled = region.GetOrCreateContext<RegionRewardDistributionContext>();
        MissionRewardType gold = scene.RewardTypes["Gold"], recruit = scene.RewardTypes["Recruit"];
        rolled.MaxSecondaryCount = 2;
        rolled.Secondary[gold] = 1;
        rolled.Secondary[recruit] = 2;
        // The null key stands for picks with no secondary reward: at most one such pick.
        rolled.Secondary[null] = 1;
        var picks = region.PickedMissionContext;
        scene.MainDistribution.TryGetValue(scene.Campaign, north.sheet, out var distribution);
        // Reset uses North's main distribution, as found for the campaign, so the picks start from
        // an empty state for this region.
        picks.Reset(region, scene.Variants, distribution);
        var nodes = NodesOf(north).Where(n => n.Type == EStrategicNodeType.Standard).ToList();
        MissionSheet M(string id) => scene.Sheets[id];
        void Pick(int i, string mission, string main, string secondary) => picks.PickMission(nodes[i],
            new SPickedMission { mission = M(mission), mainReward = scene.Rewards[main], secondaryReward = secondary == null ? null : scene.Rewards[secondary] });

        Assert.False(picks.IsExcludeBySecondaryRewardsRules(M("scout")));
        Pick(0, "hold", "gold", null);
        Assert.True(picks.IsExcludeBySecondaryRewardsRules(M("scout")));       // no-secondary quota 1 reached
        // After pick 0 the no-secondary quota is full, while Gold counts 0 of 1 and the total 0 of
        // 2.
        Assert.False(picks.IsExcludeBySecondaryRewardsRules(M("siege"), gold));
        Pick(1, "convoy", "supplies", "gold");
        Assert.True(picks.IsExcludeBySecondaryRewardsRules(M("siege"), gold));  // Gold cap 1 reached
        Assert.False(picks.IsExcludeBySecondaryRewardsRules(M("siege")));       // no type: total 1 < 2
        Assert.False(picks.IsExcludeBySecondaryRewardsRules(M("raid"), recruit));
        Pick(2, "raid", "gold", "recruit");
        Assert.True(picks.IsExcludeBySecondaryRewardsRules(M("siege"), recruit)); // total 2 reached, Recruit 1 < 2

        // An unpick gives back its counts and its node.
        picks.Unpick(context.PickedMissions, nodes[2]);
        Assert.False(picks.IsExcludeBySecondaryRewardsRules(M("siege"), recruit));
        Assert.Equal(1, picks.GetPickedMainRewardCount(gold, out _));
        var open = new List<StrategicMapNode>();
        // FillNodesToPick lists the nodes without a pick, so the unpicked node is open again.
        picks.FillNodesToPick(open);
        Assert.Contains(nodes[2], open);

        // A sheet without main objectives loses its pick's main reward, and counts no objective.
        var defend = M("hold").Objectives[0].ObjectiveType;
        M("hold").Objectives.Clear();
        // Reset again re-reads the picks already made, now against the emptied objectives.
        picks.Reset(region, scene.Variants, distribution);
        Assert.True(picks.TryGetPickedMission(nodes[0], out var hold) && hold.mainReward == null);
        Assert.False(picks.TryGetObjectiveTypeCount(defend, out _));
    }

    [Fact]
    public void APickAndItsVariantExcludesAreUndoneTogether()
    {
        using var scene = CampaignScene.Load();
        scene.Start(7);
        StrategicMapNode node = scene.Nodes()[1], other = scene.Nodes()[2];
        MissionSheet raid = scene.Sheets["raid"], convoy = scene.Sheets["convoy"], night = scene.Sheets["convoy-night"];
        // The first pick runs on its own stack, so the undo below cannot reach it.
        var picks = new PickedMissionsContext { UndoStack = UndoableStack.Get() };
        picks.PickMission(scene.Variants, node, new SPickedMission(raid));

        // A new stack per pick makes Undo roll back that pick alone.
        var undo = picks.UndoStack = UndoableStack.Get();
        picks.PickMission(scene.Variants, node, new SPickedMission(convoy));
        // Picking convoy must exclude its night variant and replace raid on the same node.
        Assert.True(picks.IsExclude(night));
        Assert.True(picks.IsAlreadyPicked(convoy, out _));
        Assert.False(picks.IsAlreadyPicked(raid, out _));
        // Undo brings back raid on the node and lifts both the variant exclude and convoy's own
        // exclude.
        undo.Undo();
        Assert.False(picks.IsExclude(night));
        Assert.False(picks.IsExclude(convoy));
        Assert.False(picks.IsAlreadyPicked(convoy, out _));
        Assert.True(picks.TryGetPickedMission(node, out var back) && back.mission == raid);

        // Excludes added by an earlier pick stay when a later pick is undone.
        picks.UndoStack = UndoableStack.Get();
        // Picking night on another node excludes convoy, under a stack that is never undone.
        picks.PickMission(scene.Variants, other, new SPickedMission(night));
        undo = picks.UndoStack = UndoableStack.Get();
        picks.PickMission(scene.Variants, node, new SPickedMission(convoy));
        undo.Undo();
        // Convoy stays excluded after the undo, because night's earlier pick added that exclude,
        // and night stays on its node.
        Assert.True(picks.IsExclude(convoy));
        Assert.True(picks.IsAlreadyPicked(night, out var on) && on == other);
    }

    [Fact]
    public void OverrideRewardReplacesTheRewardWhereverAPickHoldsIt()
    {
        using var scene = CampaignScene.Load();
        scene.Start(7);
        var nodes = scene.Nodes();
        var r = scene.Rewards;
        var picks = new PickedMissionsContext { UndoStack = UndoableStack.Get() };
        picks.PickMission(scene.Variants, nodes[1], new SPickedMission { mission = scene.Sheets["raid"], mainReward = r["gold"], secondaryReward = r["gold"] });
        picks.PickMission(scene.Variants, nodes[2], new SPickedMission { mission = scene.Sheets["hold"], mainReward = r["gold"], secondaryReward = r["relic"] });
        picks.PickMission(scene.Variants, nodes[3], new SPickedMission { mission = scene.Sheets["scout"], mainReward = r["supplies"], secondaryReward = r["gold"] });
        // Trace: gold/gold becomes gold-hoard/gold-hoard, gold/relic becomes gold-hoard/relic,
        // supplies/gold becomes supplies/gold-hoard; other rewards are left alone.
        picks.OverrideReward(r["gold"], r["gold-hoard"]);
        string Rewards(StrategicMapNode node) => picks.TryGetPickedMission(node, out var p) ? $"{p.mainReward.name}/{p.secondaryReward.name}" : null;
        Assert.Equal(new[] { "gold-hoard/gold-hoard", "gold-hoard/relic", "supplies/gold-hoard" }, nodes.Skip(1).Take(3).Select(Rewards));
    }

    [Fact]
    public void MainCountsAreClampedToTheOpenNodesAndEachIsPickedExactly()
    {
        foreach (int seed in new[] { 3, 7, 11 })
        {
            using var scene = CampaignScene.Load();
            scene.MainDistribution.TryGetOverride(scene.RegionSheets["South"], out var distribution);
            // Each reward type in South's override is fixed to exactly 2, so Gold 2 and Supplies 2
            // together ask for more than the 3 open nodes.
            foreach (Pair<MissionRewardType, IntRange> range in (IList)CampaignScene.Get(distribution, "_distribution")) range.Value = new IntRange(2, 2);
            scene.Start(seed);
            var south = scene.Regions()[1];
            // The rolled counts live in the factory's private spawn context, so it is read through
            // Get.
            var rolled = ((MissionSpawnContext)CampaignScene.Get(scene.Factory, "_context")).GetRegionContext(south).GetOrCreateContext<RegionRewardDistributionContext>();
            // Shrine and Ruins take their override missions first: 3 nodes stay open, so Gold 2 leaves Supplies 1.
            Assert.Equal(2, rolled.Main[scene.RewardTypes["Gold"]]);
            Assert.Equal(1, rolled.Main[scene.RewardTypes["Supplies"]]);
            // The override nodes are left out and the types sorted, so the mains are compared as a
            // multiset against the rolled counts.
            var mains = NodesOf(south).Where(n => n.Type == EStrategicNodeType.Standard && n.UniqueId is not ("South-Shrine" or "South-Ruins"))
                .Select(n => { n.GetMission(out var p); return p.mainReward.RewardType.name; }).OrderBy(t => t);
            Assert.Equal(new[] { "Gold", "Gold", "Supplies" }, mains);
        }
    }

    [Fact]
    public void NoPickPairsAMainTypeWithAForbiddenSecondaryType()
    {
        var relicSecondaries = new List<string>();
        for (int seed = 1; seed <= 12; seed++)
        {
            using var scene = CampaignScene.Load();
            scene.Start(seed);
            foreach (var node in scene.Nodes())
            {
                node.GetMission(out var p);
                // Only picks with a Relic main and some secondary reward are recorded, by the
                // secondary's type name.
                if (p.mainReward?.RewardType.name == "Relic" && p.secondaryReward != null) relicSecondaries.Add(p.secondaryReward.RewardType.name);
            }
        }
        // At least one such pick over the 12 seeds, so the Gold check below cannot pass on an
        // empty list.
        Assert.NotEmpty(relicSecondaries);
        Assert.DoesNotContain("Gold", relicSecondaries);
    }

    [Fact]
    public void DistributionLookupGoesRegionThenCampaignThenDifficultyThenDefault()
    {
        using var scene = CampaignScene.Load();
        var table = scene.MainDistribution;
        RegionSheet north = scene.RegionSheets["North"], south = scene.RegionSheets["South"];
        var byDefault = (RewardDistribution)CampaignScene.Get(table, "_default");
        Assert.True(table.TryGetOverride(south, out var bySouth));
        RewardDistribution Lookup(RegionSheet region) { Assert.True(table.TryGetValue(scene.Campaign, region, out var d)); return d; }
        // North has no override, so it falls to the default; South has its own, which is a
        // different object.
        Assert.Same(byDefault, Lookup(north));
        Assert.Same(bySouth, Lookup(south));
        Assert.NotSame(byDefault, bySouth);

        // A copy, so Same tells the campaign entry apart from the default.
        var byCampaign = new RewardDistribution(byDefault);
        table.SetOverride(scene.Campaign, byCampaign);
        // The campaign entry now wins for North, but South's region override still comes first.
        Assert.Same(byCampaign, Lookup(north));
        Assert.Same(bySouth, Lookup(south));

        var difficulty = ScriptableObject.CreateInstance<RewardDifficultyTable>();
        var byDifficulty = new RewardDistribution(byDefault);
        // One difficulty level, index 0, holds byDifficulty.
        CampaignScene.Set(difficulty, "_levels", new List<RewardDifficultyTable.Settings> { new() { distribution = byDifficulty } });
        CampaignScene.Set(table, "_difficultyTable", difficulty);
        // The campaign entry still comes before the difficulty table.
        Assert.Same(byCampaign, Lookup(north));
        table.SetOverride(scene.Campaign, null);
        Assert.Same(byDifficulty, Lookup(north));
        // With South's override cleared, South falls through to the difficulty table as well.
        table.SetOverride(south, null);
        Assert.Same(byDifficulty, Lookup(south));
        CampaignScene.Set(difficulty, "_currentLevel", 1); // no settings at that level: the default
        Assert.Same(byDefault, Lookup(south));
    }
}
