/*
 * Drives a loaded CampaignScene through text inputs handed to Program.Play and checks the
 * transition views it runs: region selection, the focus zoom, opening and closing the mission
 * preview, the boss spawn and the staggered path and node animations. Each scene is loaded,
 * started with seed 7 and then fed inputs. Private fields of views are read and replaced by
 * reflection through CampaignScene.Get and Set. Time moves one frame per Time.AdvanceFrame, and
 * coroutines started through CoroutineHelper are polled through keepWaiting. StartFrames records
 * the frame on which each AnimationTransition first played, so tests can compare start offsets
 * between animations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rentetor.Helpers.Coroutines;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using Rentetor.Tools.GUI;
using Rentetor.Tools.ValueTarget;
using Rentetor.ValleLia.StrategicMap;
using StrategicMap.Example;
using UnityEngine;
using Values;
using Xunit;
using static StrategicMap.Example.CampaignScene;
using static Rentetor.ValleLia.StrategicMap.EStrategicNodeState;

namespace StrategicMap.Tests;

public class TransitionTests
{
    /// <summary>
    /// Casts whatever the reflective field lookup returns, so a field of another type fails with an
    /// InvalidCastException.
    /// </summary>
    private static T Get<T>(object target, string field) => (T)CampaignScene.Get(target, field);
    /// <summary>
    /// Find gives null for an unknown region name, and reading UI then throws.
    /// </summary>
    private static RegionUI UI(CampaignScene scene, string region) => scene.Regions().Find(r => r.name == region).UI;
    /// <summary>
    /// Sums the distances between the min corners and between the max corners, so two rects pass
    /// only if that sum is under 0.01; the message prints both rects.
    /// </summary>
    private static void Near(Rect a, Rect b) => Assert.True(Vector2.Distance(a.min, b.min) + Vector2.Distance(a.max, b.max) < 0.01f, $"{a} != {b}");
    /// <summary>
    /// Points are wrapped as zero-size rects, so the check becomes the distance between the two
    /// points, counted twice.
    /// </summary>
    private static void Near(Vector2 a, Vector2 b) => Near(new Rect(a, default), new Rect(b, default));
    /// <summary>
    /// The returned handle reports through keepWaiting whether the view's Run coroutine is still
    /// going.
    /// </summary>
    private static WaitForRentetorCoroutine Run(TransitionView view) => CoroutineHelper.StartCoroutine(view.Run());
    private static bool Zone(StrategicMapNode n) => n.HasState(ZoneNeighbour);
    private static List<StrategicMapNode> North(CampaignScene scene) => scene.Nodes().Where(n => n.UniqueId.StartsWith("North-")).ToList();

    private static void Play(CampaignScene scene, params string[] inputs)
    {
        // The inputs "region" and "node" consume the next input as their argument, with i advanced
        // in place: ("region", "North", "frames") makes two plays, region with North and then
        // frames with null.
        for (int i = 0; i < inputs.Length; i++) Program.Play(scene, inputs[i], inputs[i] is "region" or "node" ? inputs[++i] : null);
    }

    private static CampaignScene Started(params string[] inputs)
    {
        var scene = CampaignScene.Load();
        scene.Start(7);
        Play(scene, inputs);
        return scene;
    }

    // Back from the mission on North-Mill, node states set up.
    private static CampaignScene InMission()
    {
        // SetUpNodes runs after the inputs, so the node states are built for the return from
        // North-Mill.
        var scene = Started("region", "North", "frames", "node", "North-Mill", "frames", "play", "frames");
        scene.Missions.SetUpNodes();
        return scene;
    }

    // The open preview's rects (preview, mask), its group, the hidden map and the shown details.
    private static (RectTransform, RectTransform, CanvasGroup, CanvasGroup, CanvasGroup) Preview(TransitionView v) => (Get<RectTransformValueRef>(v, "_missionPreviewRect").Value,
        Get<RectTransformValueRef>(v, "_missionPreviewMaskRect").Value, Get<CanvasGroup>(v, "_preview"), Get<List<CanvasFade>>(v, "_toHide")[0].Group, Get<List<CanvasFade>>(v, "_toShow")[0].Group);

    /// <summary>
    /// The name is appended to "_missionPreview", so "Frame" reads the field "_missionPreviewFrame"
    /// and returns its world rect.
    /// </summary>
    private static Rect Frame(TransitionView view, string name) => Get<RectProviderReference>(view, "_missionPreview" + name).RectTransform.GetWorldRect();
    /// <summary>
    /// Gives null when the context holds no current node among the scene's nodes.
    /// </summary>
    private static StrategicMapNode Current(CampaignScene s) => s.Context.TryGetCurrentNode(s.Nodes(), out var node) ? node : null;

    // Starts, then steps frames while running: the frame each animation first played.
    private static Dictionary<string, int> StartFrames(CampaignScene scene, Func<Func<bool>> start)
    {
        // Passing true includes animations on inactive children.
        var anims = scene.Regions().SelectMany(r => r.UI.GetComponentsInChildren<AnimationTransition>(true)).ToList();
        // Resetting first makes Plays count only what the run below triggers.
        anims.ForEach(a => a.ResetTransition());
        var running = start();
        var starts = new Dictionary<string, int>();
        // Each frame is checked before time advances, so the frame on which start was called is
        // checked as well.
        for (int i = 0; ; i++, Time.AdvanceFrame())
        {
            foreach (var anim in anims.Where(a => a.Plays > 0))
                if (starts.TryAdd(anim.name, Time.frameCount)) Assert.Equal(1, anim.Plays);
            // Stops once the predicate turns false, or after 601 checked frames if it never does.
            if (!running() || i > 600) return starts;
        }
    }

    /// <summary>
    /// The pattern "is var r" always matches, so the predicate always polls the started run's
    /// keepWaiting.
    /// </summary>
    private static Dictionary<string, int> StartFrames(CampaignScene scene, TransitionView view) => StartFrames(scene, () => Run(view) is var r ? () => r.keepWaiting : null);

    [Fact]
    public void RegionClickSelectsOnceWhileSelectorIsActive()
    {
        // Picking North starts the selector's transition, and clicks on South during it and after
        // the frames leave North selected.
        using var scene = Started("region", "North");
        RegionUI north = UI(scene, "North"), south = UI(scene, "South");
        Assert.Same(north, RegionUI.Selected);
        Assert.True(scene.RegionSelector.IsTransitioning);
        Play(scene, "region", "South", "frames", "region", "South");
        Assert.Same(north, RegionUI.Selected);

        // Leaving missions and entering the selector again makes it accept clicks: clicking North
        // leaves it active, and clicking South then selects South and starts a transition.
        scene.Missions.Exit();
        scene.RegionSelector.Enter();
        Play(scene, "region", "North");
        Assert.True(scene.RegionSelector.IsActive);
        Play(scene, "region", "South");
        Assert.Same(south, RegionUI.Selected);
        Assert.True(scene.RegionSelector.IsTransitioning);
    }

    [Fact]
    public void FocusLerpsSwapsSkyboxesAndMovesRectsToZoomPivot()
    {
        using var scene = Started();
        var focus = scene.Transitions["focus"];
        SpriteTarget previous = Get<SpriteTarget>(focus, "_previousSkybox"), skybox = Get<SpriteTarget>(focus, "_skybox");
        var old = skybox.Value = new Sprite { name = "old" };
        var north = UI(scene, "North");
        var pivot = (RectTransform)north.Nodes.Last().transform;
        // Set comes from the static CampaignScene import; the last North node becomes the zoom
        // pivot.
        Set(north, "_zoomPivot", pivot);
        var rects = Get<List<RectTransform>>(focus, "_rects");
        // Each rect's offset from the pivot, taken before the zoom, must equal its
        // anchoredPosition afterwards.
        var offsets = rects.Select(r => (Vector2)(r.position - pivot.position)).ToList();
        var values = new List<float>();
        var lerp = Get<FloatTarget>(focus, "_lerp");
        // Every value written to the lerp target is recorded in order.
        lerp.Register(lerp, values.Add, true);

        // On the click the old sprite moves into the previous skybox, and once the frames have run
        // that slot is empty again.
        Play(scene, "region", "North");
        Assert.Same(old, previous.Value);
        Assert.Same(north.Skybox, skybox.Value);
        Play(scene, "frames");
        Assert.Null(previous.Value);
        Assert.Same(north.Skybox, skybox.Value);
        var curve = Get<CurveValueRef>(focus, "_curve").Value;
        float duration = Get<FloatValueRef>(focus, "_duration").Value;
        Assert.Equal((0f, 1f), (values[0], values[^1]));
        // Inner value i is sampled after i frames of 1/60 s, as a fraction of the duration: with a
        // duration of 0.5, i = 15 evaluates the curve at 0.5. Values must match to 3 decimal
        // places.
        for (int i = 1; i < values.Count - 1; i++) Assert.Equal(curve.Evaluate(i / 60f / duration), values[i], 3);
        for (int i = 0; i < rects.Count; i++)
        {
            Near(offsets[i], rects[i].anchoredPosition);
            Near(pivot.pivot, rects[i].pivot);
        }
    }

    [Fact]
    public void FocusFallsBackOnFirstRegionAndAutoSelectFindsCurrentNode()
    {
        using var scene = InMission();
        var skybox = Get<SpriteTarget>(scene.Transitions["focus"], "_skybox");
        // With South selected, "back" still selects North, the region holding the current node
        // North-Mill.
        RegionUI.Selected = UI(scene, "South");
        skybox.Value = null;
        Play(scene, "back", "frames");
        Assert.Same(UI(scene, "North"), RegionUI.Selected);
        Assert.Same(UI(scene, "North").Skybox, skybox.Value);

        // With no selection at all, running focus takes the skybox of the first region.
        RegionUI.Selected = null;
        skybox.Value = null;
        var run = Run(scene.Transitions["focus"]);
        while (run.keepWaiting) Time.AdvanceFrame();
        Assert.Same(scene.Regions()[0].UI.Skybox, skybox.Value);
    }

    [Fact]
    public void NodeClickGrowsPreviewFromNodeIntoItsFrame()
    {
        using var scene = Started("region", "North", "frames");
        var open = scene.Transitions["open-preview"];
        var (preview, mask, group, map, details) = Preview(open);
        // The details start hidden so the check can see that they only appear at the end.
        details.alpha = 0;
        // The preview grows out of a zero-size rect at the centre of the node.
        var centre = new Rect(scene.Node("North-Mill").Rect.GetWorldRect().center, Vector2.zero);
        Rect full = Frame(open, "FullScreen"), frame = Frame(open, "Frame"), maskFrame = Frame(open, "MaskFrame");

        Play(scene, "node", "North-Mill");
        Near(centre, preview.GetWorldRect());
        Near(full, mask.GetWorldRect());
        // After 15 frames both rects must sit halfway between their start and end rects.
        for (int i = 0; i < 15; i++) Time.AdvanceFrame();
        Near(centre.Lerp(frame, 0.5f), preview.GetWorldRect());
        Near(full.Lerp(maskFrame, 0.5f), mask.GetWorldRect());
        // While moving, the preview group ignores parent groups, the map is partly faded and the
        // details are still hidden.
        Assert.True(group.ignoreParentGroups && map.alpha < 1 && details.alpha == 0);
        Play(scene, "frames");
        Near(frame, preview.GetWorldRect());
        Near(maskFrame, mask.GetWorldRect());
        Assert.False(group.ignoreParentGroups);
        Assert.Equal((0f, 1f), (map.alpha, details.alpha));
        Assert.Same(scene.Preview, scene.ActiveState);
    }

    [Fact]
    public void PreviewWithoutNodeClosingAndPlaying()
    {
        using var scene = Started("region", "North", "frames");
        var open = scene.Transitions["open-preview"];
        var (preview, mask, group, map, details) = Preview(open);
        var full = Frame(open, "FullScreen");
        // Run with no node clicked puts both rects on their frames before a single frame has
        // advanced.
        Run(open);
        Near(Frame(open, "Frame"), preview.GetWorldRect());
        Near(Frame(open, "MaskFrame"), mask.GetWorldRect());

        var mill = scene.Node("North-Mill");
        Play(scene, "frames", "node", "North-Mill", "frames", "cancel");
        // One frame after cancel the closing animation still has the group ignoring parent groups.
        Time.AdvanceFrame();
        Assert.True(group.ignoreParentGroups);
        Play(scene, "frames");
        // Closing shrinks the preview back onto the centre of the clicked node and restores the
        // map.
        Near(new Rect(mill.Rect.GetWorldRect().center, Vector2.zero), preview.GetWorldRect());
        Near(full, mask.GetWorldRect());
        Assert.False(group.ignoreParentGroups);
        Assert.Equal((1f, 0f), (map.alpha, details.alpha));

        // Playing ends with the preview and the mask full screen, the mill current and the Mission
        // state active.
        Play(scene, "node", "North-Mill", "frames", "play", "frames");
        Near(full, preview.GetWorldRect());
        Near(full, mask.GetWorldRect());
        Assert.Same(mill, Current(scene));
        Assert.Same(scene.Mission, scene.ActiveState);
    }

    private static StrategicMapNode Draw(List<StrategicMapNode> candidates, int seed)
    {
        // Seeds the random for this scope and pops from a copy, so the expected boss comes out of
        // the same draw and candidates is left as it was.
        using var _ = new RandomScope(seed);
        candidates.ToList().TryRandomPop(out var node);
        return node;
    }

    [Fact]
    public void BossSpawnsOnSeededZoneNeighbour()
    {
        using var scene = InMission();
        var north = North(scene);
        // The expected boss is drawn from the North zone neighbours with the current node's seed.
        var boss = Draw(north.Where(Zone).ToList(), Current(scene).Seed);
        // South missions are taken beforehand to show the spawn leaves them unchanged.
        var south = scene.Nodes().Except(north).Select(n => n.GetMission(out _)).ToList();

        Play(scene, "boss", "frames");
        // Only the boss keeps ZoneNeighbour among the North nodes.
        Assert.Equal(new[] { boss }, north.Where(Zone));
        Assert.Equal(EStrategicNodeType.Boss, boss.Type);
        Assert.Same(scene.Sheets["boss-north"], boss.GetMission(out var pick));
        Assert.Same(scene.Rewards["relic"], pick.mainReward);
        Assert.Same(scene.Rewards["gold-hoard"], pick.secondaryReward);
        Assert.All(north.Where(n => n != boss), n => Assert.Null(n.GetMission(out _)));
        Assert.Equal(south, scene.Nodes().Except(north).Select(n => n.GetMission(out _)));
    }

    [Fact]
    public void BossDrawFollowsSeedAndNeedsAZoneNeighbour()
    {
        using var scene = InMission();
        var spawn = scene.Transitions["spawn-boss"];
        var north = North(scene);
        var candidates = north.Where(Zone).ToList();
        var current = Current(scene);
        var drawn = new HashSet<StrategicMapNode>();
        // For each of eight seeds the candidates regain ZoneNeighbour and the current node gets
        // that seed. The global random is set to a different state, so the result must follow the
        // node seed alone.
        for (int seed = 0; seed < 8; seed++)
        {
            candidates.ForEach(n => n.SetState(ZoneNeighbour, true));
            Set(current, "_seed", seed);
            UnityEngine.Random.InitState(seed * 31 + 5);
            Run(spawn);
            Assert.Equal(new[] { Draw(candidates, seed) }, north.Where(Zone));
            drawn.Add(north.Single(Zone));
        }
        // Across the eight seeds every candidate must have been drawn at least once.
        Assert.Equal(candidates.Count, drawn.Count);

        // With no zone neighbour the spawn finishes at once and changes no type, no mission and no
        // flag.
        north.ForEach(n => n.SetState(ZoneNeighbour, false));
        var before = north.Select(n => (n.Type, n.GetMission(out _))).ToList();
        Assert.False(Run(spawn).keepWaiting);
        Assert.Equal(before, north.Select(n => (n.Type, n.GetMission(out _))));
        Assert.DoesNotContain(north, Zone);
    }

    [Fact]
    public void BackPlaysNewPathsAndNodes()
    {
        using var scene = InMission();
        // Runs while the scene transitions after "back": Gate-Mill starts first, and Tower starts
        // 3 frames after Ford.
        var starts = StartFrames(scene, () => { Play(scene, "back"); return () => scene.IsTransitioning; });
        Assert.Equal(new[] { "Ford", "Gate-Mill", "Tower" }, starts.Keys.OrderBy(k => k));
        Assert.Equal(3, starts["Tower"] - starts["Ford"]);
        Assert.True(starts["Gate-Mill"] < starts["Ford"]);
    }

    [Fact]
    public void ItemAnimationsSpacedByDelayOrEndAtOnce()
    {
        using var scene = InMission();
        TransitionView paths = scene.Transitions["new-paths"], nodes = scene.Transitions["new-nodes"];
        // The rule makes paths between Visited and ZoneNeighbour nodes animate.
        Set(paths, "_rule", new SPathRule(Visited, ZoneNeighbour));
        object anim = CampaignScene.Get(paths, "_anim");
        Set(anim, "_delay", new FloatValueRef(0.09f));
        // 3-frame animations, 0.09 s delay (6 frames of 1/60 s): starts 6 frames apart together, 9 in sequence.
        foreach (var (sequential, spacing) in new[] { (false, 6), (true, 9) })
        {
            Set(anim, "_sequencial", new BoolValueRef(sequential));
            // Writes the changed object back into the view, which matters if the field holds a
            // value type, since Get then returned a boxed copy.
            Set(paths, "_anim", anim);
            var starts = StartFrames(scene, paths);
            Assert.Equal(new[] { "Gate-Ford", "Mill-Tower" }, starts.Keys.OrderBy(k => k));
            Assert.Equal(spacing, starts["Mill-Tower"] - starts["Gate-Ford"]);
        }

        // No node is Targetted, so the node view finishes at once and plays nothing.
        Set(nodes, "_rule", new SNodeRule(Targetted));
        Assert.False(Run(nodes).keepWaiting);
        Assert.Empty(StartFrames(scene, nodes));
    }
}
