/*
 * Turns a parsed campaign file into the ScriptableObject assets and Unity scene objects that a
 * strategic map run needs, then exposes them so the flow can be driven from outside. Load parses
 * the JSON and calls Build, which creates the assets first (rewards, missions, pools, tables,
 * region sheets, the spawn factory and context) because the scene step reads Campaign, Factory and
 * Context from them. Every serialized field is written through the reflective Set, Get and NewList
 * helpers, which find fields by name anywhere up the type hierarchy. Ids in the file are resolved
 * through string-keyed dictionaries, so an unknown id throws KeyNotFoundException. After Start,
 * callers trigger state changes and call RunFrames to let the transitions finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using Rentetor.Tools.GUI;
using Rentetor.Tools.ValueTarget;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Characters;
using Rentetor.ValleLia.Missions;
using Rentetor.ValleLia.Missions.UI;
using Rentetor.ValleLia.StrategicMap;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Values;
using Object = UnityEngine.Object;

namespace StrategicMap.Example
{
    /// <summary>
    /// Does the engine's part: loads a campaign file into the assets and scene objects the engine
    /// would load (sheets, tables, computers, the map view prefab in the Addressables catalogue, the
    /// builder, the states and their transition views), with their serialized fields set.
    /// </summary>
    public sealed class CampaignScene : IDisposable
    {
        /// <summary>
        /// Key under which BuildScene registers the map view prefab in the Addressables catalogue,
        /// and which the view table's reference for this campaign points to.
        /// </summary>
        public const string MapViewKey = "campaign-map-view";

        public CampaignSheet Campaign;
        public StrategicMapContext Context;
        public MissionSpawnFactory Factory;
        public StrategicMapBuilder Builder;
        internal RegionSelectorController RegionSelector;
        public MissionSelectionController Missions;
        /// <summary>
        /// Two host states whose exits are set by AddChoice in BuildTransitions rather than by
        /// Join.
        /// </summary>
        internal HostState Preview, Mission;
        /// <summary>
        /// These reference assets are the same instances handed to the mission selection
        /// controller, so callers can read or set the selection through them.
        /// </summary>
        public MissionSheetReference SelectedMission;
        public MissionRewardReference SelectedMainReward, SelectedSecondaryReward;
        public CharacterReference SelectedCharacter;
        public RectTransform PlayerSign;
        public RewardDistributionTable MainDistribution;
        public MissionVariantTagsTable Variants;
        /// <summary>
        /// Keyed by the ids used in the file. RegionSheets is keyed by region name instead, and
        /// Transitions by transition id.
        /// </summary>
        public readonly Dictionary<string, MissionSheet> Sheets = new();
        public readonly Dictionary<string, MissionReward> Rewards = new();
        public readonly Dictionary<string, MissionRewardType> RewardTypes = new();
        public readonly Dictionary<string, MissionPool> Pools = new();
        public readonly Dictionary<string, RegionSheet> RegionSheets = new();
        internal readonly Dictionary<string, TransitionView> Transitions = new();

        /// <summary>
        /// Caches one type asset per objective type name, so all objectives of the same type share
        /// it.
        /// </summary>
        private readonly Dictionary<string, MissionObjectiveType> _objectiveTypes = new();
        /// <summary>
        /// The two roots that Dispose destroys. Destroying a root also removes everything parented
        /// under it.
        /// </summary>
        private GameObject _prefabs, _canvas;

        public static CampaignScene Load(string path = null)
        {
            path ??= Path.Combine(AppContext.BaseDirectory, "campaign.json");
            var scene = new CampaignScene();
            // A missing file or bad JSON throws here, and no scene is returned.
            scene.Build(CampaignFile.Parse(File.ReadAllText(path)));
            return scene;
        }

        /// <summary>
        /// Unloads the scene, as the engine does when another scene replaces it.
        /// </summary>
        public void Dispose()
        {
            Object.Destroy(_canvas);
            Object.Destroy(_prefabs);
        }

        /// <summary>
        /// The active nodes of the map, in region order.
        /// </summary>
        public List<StrategicMapNode> Nodes()
        {
            var nodes = new List<StrategicMapNode>();
            // A new list is filled on every call, so it is a snapshot taken at the time of the
            // call.
            Missions.FillNodes(nodes);
            return nodes;
        }

        /// <summary>
        /// Rebuilds the node list on every call and returns null when no node has that id.
        /// </summary>
        public StrategicMapNode Node(string uniqueId) => Nodes().Find(n => n.UniqueId == uniqueId);

        public List<MapRegion> Regions()
        {
            var regions = new List<MapRegion>();
            Builder.FillRegions(regions);
            return regions;
        }

        /// <summary>
        /// Checks the four states in this fixed order and returns the first active one, or null
        /// when none is active.
        /// </summary>
        public StateController ActiveState => new StateController[] { RegionSelector, Missions, Preview, Mission }.FirstOrDefault(s => s.IsActive);

        public bool IsTransitioning => new StateController[] { RegionSelector, Missions, Preview, Mission }.Any(s => s.IsTransitioning);

        /// <summary>
        /// Advances frames until no transition runs (at most limit frames); returns the count.
        /// </summary>
        public int RunFrames(int limit = 600)
        {
            int frames = 0;
            // The do-while always advances at least one frame, even when nothing is transitioning.
            // If a transition never ends and the limit is 600, the loop stops after 600 frames and
            // returns 600, so a result equal to limit can mean a transition is still running.
            do
            {
                Time.AdvanceFrame();
                frames++;
            } while (IsTransitioning && frames < limit);
            return frames;
        }

        /// <summary>
        /// Starts a campaign as the flow does: the seed when one is given, then the map, then the
        /// region selection state.
        /// </summary>
        public void Start(int? seed = null)
        {
            if (seed.HasValue) Context.OverrideRandomSeed(seed.Value);
            Missions.SetUpCampaign(Campaign);
            RegionSelector.Enter();
        }

        private void Build(CampaignFile file)
        {
            // Inactive root for the templates (map view, node, secondary icon). It must exist
            // before BuildScene, which parents the templates under it.
            _prefabs = new GameObject("Prefabs");
            _prefabs.SetActive(false);
            // Assets come first because BuildScene reads Campaign, Factory and Context.
            BuildAssets(file);
            BuildScene(file);
        }

        private static T Asset<T>(string name) where T : ScriptableObject
        {
            // CreateInstance constructs the object, so the field initializers run and the lists or
            // dictionaries that later code appends to through Get already exist.
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        private void BuildAssets(CampaignFile file)
        {
            // Rewards are built before missions because the mission sheets look them up by id.
            foreach (var reward in file.Rewards)
            {
                var asset = Asset<MissionReward>(reward.Id);
                Set(asset, "_rewardType", RewardType(reward.Type));
                Set(asset, "_iconRef", new AssetReference(reward.Icon));
                // Puts a sprite in the catalogue under the icon key that the reward's reference
                // uses. Rewards sharing an icon key end up with the last sprite registered.
                Addressables.Catalog[reward.Icon] = new Sprite { name = reward.Icon };
                Rewards[reward.Id] = asset;
            }
            var missionsTable = Asset<MissionsTable>("Missions");
            foreach (var mission in file.Missions)
            {
                var sheet = Asset<MissionSheet>(mission.Id);
                Set(sheet, "_uniqueId", mission.Id);
                Set(sheet, "_isMiniBossMission", mission.MiniBoss);
                // Each objective entry is a type name. A new objective asset is made for each
                // entry, but entries with the same name share one type asset.
                Set(sheet, "_objectives", mission.Objectives.Select(Objective).ToList());
                Set(sheet, "_secondaryObjectives", mission.SecondaryObjectives.Select(Objective).ToList());
                // Free rewards become the sheet's secondary rewards. An unknown reward id throws
                // KeyNotFoundException.
                Set(sheet, "_mainRewards", mission.Main.Select(id => Rewards[id]).ToList());
                Set(sheet, "_secondaryRewards", mission.Free.Select(id => Rewards[id]).ToList());
                Set(sheet, "_backupRewards", mission.Backup.Select(id => Rewards[id]).ToList());
                Sheets[mission.Id] = sheet;
            }
            Set(missionsTable, "_missions", Sheets.Values.ToList());
            foreach (var (name, ids) in file.Pools)
            {
                Pools[name] = Asset<MissionPool>(name);
                // A pool lists mission sheets by id, so every pool id must name a mission from the
                // file.
                Set(Pools[name], "_missions", ids.Select(id => Sheets[id]).ToList());
            }

            Variants = Asset<MissionVariantTagsTable>("Variants");
            var tags = new List<MissionVariantTag>();
            foreach (var variant in file.Variants)
            {
                // The tag is named after its joined mission ids; for example, ["m1", "m2"] gives
                // "m1|m2".
                var tag = Asset<MissionVariantTag>(string.Join("|", variant));
                Set(tag, "_missions", variant.Select(id => Sheets[id]).ToList());
                tags.Add(tag);
            }
            Set(Variants, "_tags", tags);

            var forbiddenTable = Asset<ForbiddenRewardCombinaisonsTable>("Forbidden");
            // NewList replaces the field with a fresh, empty list of its declared type and returns
            // that list for filling.
            var entries = NewList(forbiddenTable, "_entries");
            foreach (var forbidden in file.Forbidden)
            {
                object entry = NewElement(entries);
                // Forbidden pairs name reward types, not reward ids, so RewardType creates any
                // type not yet seen.
                Set(entry, "mainRewards", forbidden.Main.Select(RewardType).ToList());
                Set(entry, "excludedSecondaryRewards", forbidden.Secondary.Select(RewardType).ToList());
                entries.Add(entry);
            }

            MainDistribution = Asset<RewardDistributionTable>("MainDistribution");
            // Both default distributions must be present in the file, since Distribution reads
            // data.Max without a null check.
            Set(MainDistribution, "_default", Distribution(file.MainDistribution));
            var secondaryDistribution = Asset<RewardDistributionTable>("SecondaryDistribution");
            Set(secondaryDistribution, "_default", Distribution(file.SecondaryDistribution));

            Campaign = Asset<CampaignSheet>(file.Name);
            var regionSheets = new List<RegionSheet>();
            // Regions without a sheet get no region sheet, but BuildScene still gives them a view
            // and a MapRegion.
            foreach (var region in file.Regions.Where(r => r.Sheet != null))
                regionSheets.Add(RegionSheet(region));
            Set(Campaign, "_regions", regionSheets);

            Factory = Asset<MissionSpawnFactory>("Factory");
            var layout = Asset<PickRegionLayoutComputer>("Layout");
            var seeds = Asset<MissionNodeSeedComputer>("Seeds");
            var overrides = Asset<SpawnOverrideComputer>("Overrides");
            var distribution = Asset<PickRegionRewardsDistributionComputer>("Distribution");
            Set(distribution, "_mainDistribution", MainDistribution);
            Set(distribution, "_secondaryDistribution", secondaryDistribution);
            var pick = Asset<PickRegionMissionWithPickedRewardComputer>("Pick");
            Set(pick, "_variants", Variants);
            // The pick computer and the distribution computer read the same MainDistribution table
            // that RegionSheet later adds per-sheet overrides to.
            Set(pick, "_distribution", MainDistribution);
            Set(pick, "_forbiddenRewardCombinaisonsTable", forbiddenTable);
            var chain = Asset<MissionSpawnRegionPerRegionComputers>("Regions");
            Set(chain, "_computers", new List<MissionSpawnRegionComputer> { layout, seeds, overrides, distribution, pick });
            var fallback = Asset<SpawnMissionFallbackComputer>("Fallback");
            // FallbackPool must name a key of Pools, or the lookup throws.
            Set(fallback, "_fallbackPool", Pools[file.FallbackPool]);
            Set(Factory, "_computers", new MissionSpawnComputer[] { chain, fallback });

            Context = Asset<StrategicMapContext>("Context");
            Set(Context, "_missionsTable", missionsTable);
        }

        private MissionRewardType RewardType(string name)
        {
            // Returns one shared type asset per name and creates it with its unique id on first
            // use. A null name, such as a range without a type, yields null instead of an asset.
            // NodeConfig gives every node a main reward entry for each type created here.
            if (name == null) return null;
            if (!RewardTypes.TryGetValue(name, out var type))
            {
                RewardTypes[name] = type = Asset<MissionRewardType>(name);
                Set(type, "_uniqueId", name);
            }
            return type;
        }

        private MissionObjectiveType ObjectiveType(string name)
        {
            // Unlike RewardType there is no null check, so a null name makes the dictionary throw
            // ArgumentNullException.
            if (!_objectiveTypes.TryGetValue(name, out var type)) _objectiveTypes[name] = type = Asset<MissionObjectiveType>(name);
            return type;
        }

        private MissionObjective Objective(string type)
        {
            var objective = Asset<MissionObjective>(type);
            Set(objective, "_objectiveType", ObjectiveType(type));
            return objective;
        }

        private RewardDistribution Distribution(CampaignFile.Distribution data)
        {
            // CreateSerializable runs a parameterless constructor when the type has one, so
            // RewardDistribution's own initializers apply before its fields are set.
            var distribution = (RewardDistribution)CreateSerializable(typeof(RewardDistribution));
            Set(distribution, "_max", new IntValueRef(data.Max));
            var ranges = NewList(distribution, "_distribution");
            foreach (var range in data.Ranges)
            {
                object pair = NewElement(ranges);
                // Key and Value are properties rather than fields, hence SetProperty. A range
                // {Type "gold", Min 1, Max 3} becomes Key = the "gold" type asset and Value =
                // IntRange(1, 3).
                SetProperty(pair, "Key", RewardType(range.Type));
                SetProperty(pair, "Value", new IntRange(range.Min, range.Max));
                ranges.Add(pair);
            }
            return distribution;
        }

        private RegionSheet RegionSheet(CampaignFile.Region region)
        {
            var data = region.Sheet;
            var sheet = Asset<RegionSheet>(data.Id);
            // Registered under the region name, not the sheet id, so callers look sheets up by
            // region.
            RegionSheets[region.Name] = sheet;
            Set(sheet, "_uniqueId", data.Id);
            // Each region gets its own biome asset, even when two regions name the same biome.
            Set(sheet, "_biome", Asset<BiomeSheet>(data.Biome));
            sheet.completedIcon = new Sprite { name = data.Id + "-completed" };
            Set(sheet, "_bossMission", data.Boss == null ? null : Sheets[data.Boss]);
            Set(sheet, "_forbidSameRewards", data.ForbidSameRewards);
            // Without a specific entry, these two fields keep the values the sheet was created
            // with.
            if (data.Specific != null)
            {
                Set(sheet, "_specificMissionsPool", Pools[data.Specific.Pool]);
                Set(sheet, "_specificMissionsCount", new IntRange(data.Specific.Min, data.Specific.Max));
            }
            foreach (var restricted in data.Restricted)
            {
                // The list asset is named after the joined type names, for example "fight|escort".
                var types = Asset<MissionObjectiveTypeListValue>(string.Join("|", restricted.Types));
                foreach (var type in restricted.Types) types.GetValue.Add(ObjectiveType(type));
                // Appends to the list the sheet already holds, which relies on that field being
                // initialized when the sheet is created.
                var list = (IList)Get(sheet, "_restrictedObjectives");
                list.Add(new RegionSheet.RestrictedObjectives { objectiveTypes = types, limit = restricted.Limit });
            }
            foreach (int count in data.Completions)
            {
                var pool = new RegionSheet.SCompletionPool { pool = Pools.Values.First(), count = count };
                sheet.EditorCompletion.CompletionPools.Add(pool);
            }
            var layouts = (IList)Get(sheet, "_layouts");
            foreach (var layout in data.Layouts)
            {
                object entry = new RegionSheet.SLayout();
                // Ids are prefixed with the region name: region "North" with entry "gate" gives
                // "North-gate".
                Set(entry, "_entryId", $"{region.Name}-{layout.Entry}");
                var configs = new List<RegionSheet.SNodeConfig>();
                foreach (var node in layout.Nodes)
                {
                    object config = new RegionSheet.SNodeConfig();
                    Set(config, "_nodeId", $"{region.Name}-{node}");
                    // The entry node gets a default config. The other nodes pass their bare name,
                    // which is matched against the sheet's Overrides keys.
                    Set(config, "_config", node == layout.Entry ? default : NodeConfig(data, node));
                    configs.Add((RegionSheet.SNodeConfig)config);
                }
                Set(entry, "_nodes", configs);
                layouts.Add(entry);
            }
            // The override is attached to the shared main table after the layouts, so its reward
            // types are not yet in RewardTypes when this region's node configs are built.
            if (data.MainDistribution != null) MainDistribution.SetOverride(sheet, Distribution(data.MainDistribution));
            return sheet;
        }

        /// <summary>
        /// A node may hold each main reward type with weight 1 from the region's pool, unless the
        /// sheet overrides its mission or pool.
        /// </summary>
        private SRegionNodeConfig NodeConfig(CampaignFile.Sheet data, string node)
        {
            object config = new SRegionNodeConfig();
            var mainRewards = new List<SRegionNodeConfig.SMainReward>();
            // At this point RewardTypes holds every type named by rewards, forbidden pairs, both
            // default distributions and earlier regions' overrides.
            foreach (var type in RewardTypes.Values)
            {
                object reward = new SRegionNodeConfig.SMainReward();
                Set(reward, "_rewardType", type);
                Set(reward, "_weight", 1);
                // The sheet's Pool must be a key of Pools, or the lookup throws.
                Set(reward, "_missionPool", Pools[data.Pool]);
                mainRewards.Add((SRegionNodeConfig.SMainReward)reward);
            }
            Set(config, "_mainRewards", mainRewards);
            Set(config, "_defaultMissionPool", Pools[data.Pool]);
            var result = (SRegionNodeConfig)config;
            // Only nodes listed in Overrides are changed. A listed override whose Mission or Pool
            // is null sets that override to null.
            if (data.Overrides.TryGetValue(node, out var over))
            {
                result.OverrideMission = over.Mission == null ? null : Sheets[over.Mission];
                result.OverrideMissionPool = over.Pool == null ? null : Pools[over.Pool];
            }
            return result;
        }

        private void BuildScene(CampaignFile file)
        {
            // The canvas stays inactive while everything under it is created and wired, and is
            // activated only at the end of BuildScene.
            _canvas = new GameObject("Canvas", typeof(RectTransform));
            _canvas.SetActive(false);
            var canvas = (RectTransform)_canvas.transform;
            canvas.pivot = Vector2.zero;
            // With a zero pivot and a 1920 by 1080 size, the child positions set later are
            // measured from the bottom-left corner of this area.
            canvas.sizeDelta = new Vector2(1920, 1080);
            var mapRoot = Rect("MapRoot", canvas, true);
            var regionRoot = Rect("Regions", canvas, true);
            PlayerSign = Rect("PlayerSign", canvas, false);

            // The map view prefab, loaded through the Addressables catalogue.
            var mapView = Rect("MapView", _prefabs.transform, true).gameObject;
            var view = mapView.AddComponent<StrategicMapView>();
            var regionUis = new List<RegionUI>();
            // A RegionUI is built for every file region, whether or not it has a sheet.
            foreach (var region in file.Regions) regionUis.Add(RegionView(region, mapView.transform));
            Set(view, "_regions", regionUis);
            Addressables.Catalog[MapViewKey] = mapView;
            var viewTable = Asset<CampaignMapViewTable>("Views");
            // Writes into the dictionary the view table already holds, mapping this campaign to a
            // reference by MapViewKey.
            var views = (IDictionary<CampaignSheet, AssetReferenceGameObject>)Get(viewTable, "_entries");
            views[Campaign] = new AssetReferenceGameObject(MapViewKey);

            var nodePrefab = NodePrefab();
            var builder = new GameObject("Builder");
            builder.transform.SetParent(canvas);
            Builder = builder.AddComponent<StrategicMapBuilder>();
            Set(Builder, "_spawnFactory", Factory);
            Set(Builder, "_viewTable", viewTable);
            Set(Builder, "_campaignSheet", Campaign);
            Set(Builder, "_mapViewRoot", new RectTransformValueRef(mapRoot));
            Set(Builder, "_regionRoot", regionRoot);
            var regions = new List<MapRegion>();
            // One MapRegion per file region, in file order, each named after its region under the
            // region root.
            foreach (var region in file.Regions)
            {
                var mapRegion = Rect(region.Name, regionRoot, true).gameObject.AddComponent<MapRegion>();
                // The pooler is an object already held by the MapRegion. It is pointed at the node
                // template and at the region's own transform.
                var pooler = Get(mapRegion, "_pooler");
                Set(pooler, "_prefab", nodePrefab);
                Set(pooler, "_root", mapRegion.transform);
                regions.Add(mapRegion);
            }
            Set(Builder, "_regions", regions);

            SelectedMission = Asset<MissionSheetReference>("SelectedMission");
            SelectedMainReward = Asset<MissionRewardReference>("SelectedMainReward");
            SelectedSecondaryReward = Asset<MissionRewardReference>("SelectedSecondaryReward");
            SelectedCharacter = Asset<CharacterReference>("SelectedCharacter");

            var flow = new GameObject("Flow");
            flow.transform.SetParent(canvas);
            // All four states and every transition are components on this one Flow object.
            RegionSelector = flow.AddComponent<RegionSelectorController>();
            Set(RegionSelector, "_builder", Builder);
            Missions = flow.AddComponent<MissionSelectionController>();
            Set(Missions, "_spawnMissionFactory", Factory);
            Set(Missions, "_selectedMission", SelectedMission);
            Set(Missions, "_selectedMissionMainReward", SelectedMainReward);
            Set(Missions, "_selectedMissionSecondaryReward", SelectedSecondaryReward);
            Set(Missions, "_regionSelector", RegionSelector);
            Set(Missions, "_context", Context);
            Set(Missions, "_playerSign", PlayerSign);
            Set(Missions, "_selectedCharacter", SelectedCharacter);
            Preview = flow.AddComponent<HostState>();
            // Two components of the same type, told apart only by the fields that hold them.
            Mission = flow.AddComponent<HostState>();
            BuildTransitions(flow, canvas, mapRoot, regionRoot);
            _canvas.SetActive(true);
        }

        /// <summary>
        /// The flow: region selection, focus, mission selection, preview, then the mission (played
        /// outside the module) or back to the selection, and the return to the map after it, where
        /// a mission that triggered the boss spawns it.
        /// </summary>
        private void BuildTransitions(GameObject flow, RectTransform canvas, RectTransform mapRoot, RectTransform regionRoot)
        {
            var preview = Rect("Preview", canvas, false);
            var previewGroup = preview.gameObject.AddComponent<CanvasGroup>();
            var mask = Rect("PreviewMask", canvas, false);
            var frame = Rect("PreviewFrame", canvas, false);
            // With a centered pivot, the frame spans x 900 to 1500 and y 50 to 550. The mask frame
            // below spans x 800 to 1500 and y -50 to 550, so it shares the frame's right and top
            // edges and reaches 100 px further left and down.
            frame.anchoredPosition = new Vector2(1200, 300);
            frame.sizeDelta = new Vector2(600, 500);
            var maskFrame = Rect("PreviewMaskFrame", canvas, false);
            maskFrame.anchoredPosition = new Vector2(1150, 250);
            maskFrame.sizeDelta = new Vector2(700, 600);
            var fullScreen = Rect("FullScreen", canvas, true);
            // A full-screen fade over the map that the preview transitions hide or show.
            var map = Rect("MapFade", canvas, true).gameObject.AddComponent<CanvasFade>();
            map.Group = map.gameObject.AddComponent<CanvasGroup>();
            var details = Rect("PreviewDetails", preview, true).gameObject.AddComponent<CanvasFade>();
            details.Group = details.gameObject.AddComponent<CanvasGroup>();
            var previewRef = new RectTransformValueRef(preview);
            var maskRef = new RectTransformValueRef(mask);

            var focus = Transition<FocusOnRegionTransition>(flow, "focus");
            Set(focus, "_regions", RegionSelector);
            Set(focus, "_previousSkybox", flow.AddComponent<SpriteTarget>());
            Set(focus, "_skybox", flow.AddComponent<SpriteTarget>());
            Set(focus, "_lerp", flow.AddComponent<FloatTarget>());
            Set(focus, "_rects", new List<RectTransform> { mapRoot, regionRoot });

            // Settings shared by the open, close and play transitions. Only the fades to hide and
            // to show differ between them.
            void PreviewRects(TransitionView view, CanvasFade hide, CanvasFade show)
            {
                Set(view, "_controller", Missions);
                Set(view, "_missionPreviewRect", previewRef);
                Set(view, "_missionPreviewMaskRect", maskRef);
                Set(view, "_missionPreviewFullScreen", new RectProviderReference { RectTransform = fullScreen });
                Set(view, "_preview", previewGroup);
                Set(view, "_toHide", new List<CanvasFade> { hide });
                Set(view, "_toShow", show == null ? new List<CanvasFade>() : new List<CanvasFade> { show });
            }

            var open = Transition<OpenMissionPreviewTransition>(flow, "open-preview");
            // Opening hides the map and shows the details, closing does the reverse, and playing
            // hides the details and shows nothing, using an empty list rather than null.
            PreviewRects(open, map, details);
            Set(open, "_missionPreviewFrame", new RectProviderReference { RectTransform = frame });
            Set(open, "_missionPreviewMaskFrame", new RectProviderReference { RectTransform = maskFrame });
            var close = Transition<CloseMissionPreviewTransition>(flow, "close-preview");
            PreviewRects(close, details, map);
            var play = Transition<PlayMissionTransition>(flow, "play");
            PreviewRects(play, details, null);
            Set(play, "_context", Context);

            var goTo = Transition<GoToStrategicMapNodeTransition>(flow, "go-to");
            Set(goTo, "_context", Context);
            Set(goTo, "_controller", Missions);

            var autoSelect = Transition<AutoSelectRegionAfterMission>(flow, "auto-select");
            var autoFocus = Transition<FocusOnRegionTransition>(flow, "auto-focus");
            // Copies these fields by reference, so the auto-focus transition shares the same
            // region selector, targets and rect list as the focus transition.
            foreach (var field in new[] { "_regions", "_previousSkybox", "_skybox", "_lerp", "_rects" }) Set(autoFocus, field, Get(focus, field));
            Set(autoSelect, "_view", autoFocus);

            var paths = Transition<PlayPathTransition>(flow, "new-paths");
            Set(paths, "_context", Context);
            Set(paths, "_controller", Missions);
            // The "appear" id matches the AnimationTransition that RegionView puts on every PathUI
            // and NodeUI. Paths use a 0.1 delay and are not sequential; nodes are sequential with
            // no delay.
            Set(paths, "_anim", Anim<PathUI>("appear", false, 0.1f));
            Set(paths, "_rule", new SPathRule(EStrategicNodeState.Current, EStrategicNodeState.Visited));
            var nodes = Transition<PlayNodeTransition>(flow, "new-nodes");
            Set(nodes, "_context", Context);
            Set(nodes, "_controller", Missions);
            Set(nodes, "_anim", Anim<StrategicMapNode>("appear", true, 0));
            Set(nodes, "_rule", new SNodeRule(EStrategicNodeState.ZoneNeighbour));

            var boss = Transition<SpawnBossMission>(flow, "spawn-boss");
            Set(boss, "_context", Context);
            Set(boss, "_missions", Missions);

            // Join links the linear steps. Preview and Mission have several exits, so they use
            // named choices instead.
            Join(RegionSelector, Missions, focus);
            Join(Missions, Preview, open);
            Preview.AddChoice("play", Mission, play);
            Preview.AddChoice("go", Mission, goTo);
            Preview.AddChoice("cancel", Missions, close);
            Mission.AddChoice("back", Missions, autoSelect, paths, nodes);
            // The "boss" exit runs the same transitions as "back", with the boss spawn placed
            // between the auto-select and the path and node reveals.
            Mission.AddChoice("boss", Missions, autoSelect, boss, paths, nodes);
        }

        private static void Join(StateController from, StateController to, params TransitionView[] transitions)
        {
            Set(from, "_nextState", to);
            // The transitions are copied into a new list, in the order given.
            Set(from, "_transitions", transitions.ToList());
        }

        private T Transition<T>(GameObject flow, string id) where T : TransitionView
        {
            var transition = flow.AddComponent<T>();
            transition.Id = id;
            // A second transition with the same id replaces the first in the dictionary, but the
            // earlier component stays on the flow object.
            Transitions[id] = transition;
            return transition;
        }

        private static object Anim<T>(string id, bool sequential, float delay)
        {
            // Held as object so the reflective writes land in this one instance, which would also
            // be a single boxed copy if the type were a struct.
            object anim = new PlayStrategicMapItemTransition<T>.SAnimConfig();
            Set(anim, "_animationId", new StringValueRef(id));
            // "_sequencial" is the field's name as declared.
            Set(anim, "_sequencial", new BoolValueRef(sequential));
            Set(anim, "_delay", new FloatValueRef(delay));
            return anim;
        }

        private RegionUI RegionView(CampaignFile.Region region, Transform parent)
        {
            var root = Rect(region.Name, parent, true);
            var ui = root.gameObject.AddComponent<RegionUI>();
            Set(ui, "_button", root.gameObject.AddComponent<LButton>());
            Set(ui, "_skybox", new Sprite { name = region.Name + "-skybox" });
            Set(ui, "_background", root.gameObject.AddComponent<SpriteTarget>());
            var nodesRoot = Rect("Nodes", root, true);
            var pathsRoot = Rect("Paths", root, true);
            Set(ui, "_nodesRoot", nodesRoot);
            Set(ui, "_pathsRoot", pathsRoot);
            var nodes = new Dictionary<string, NodeUI>();
            foreach (var node in region.Nodes)
            {
                var rect = Rect(node.Name, nodesRoot, false);
                // The position is the node's center, measured from the bottom-left of the nodes
                // root. A node at X 300 and Y 200 with size 40 covers x 280 to 320 and y 180 to
                // 220.
                rect.anchoredPosition = new Vector2(node.X, node.Y);
                rect.sizeDelta = new Vector2(40, 40);
                var nodeUi = rect.gameObject.AddComponent<NodeUI>();
                // An absent type means Standard. Enum.Parse is case-sensitive and throws
                // ArgumentException for an unknown name.
                Set(nodeUi, "_type", node.Type == null ? EStrategicNodeType.Standard : Enum.Parse<EStrategicNodeType>(node.Type));
                Targets(nodeUi);
                Set(nodeUi, "_transitions", new List<TransitionView> { Animation(rect.gameObject, "appear") });
                // A repeated node name replaces the earlier entry, so the earlier NodeUI stays in
                // the hierarchy but not in _nodes.
                nodes[node.Name] = nodeUi;
            }
            var paths = new List<PathUI>();
            foreach (var ends in region.Paths)
            {
                // Each path needs at least two entries that name nodes of this same region; any
                // further entries are ignored. It is named after its ends, for example "a-b".
                var path = Rect($"{ends[0]}-{ends[1]}", pathsRoot, false).gameObject.AddComponent<PathUI>();
                path.Node1 = nodes[ends[0]];
                path.Node2 = nodes[ends[1]];
                Targets(path);
                Set(path, "_transitions", new List<TransitionView> { Animation(path.gameObject, "appear") });
                paths.Add(path);
            }
            // Nodes are listed in dictionary enumeration order.
            Set(ui, "_nodes", nodes.Values.ToList());
            Set(ui, "_paths", paths);
            return ui;
        }

        private static AnimationTransition Animation(GameObject owner, string id)
        {
            var animation = owner.AddComponent<AnimationTransition>();
            animation.Id = id;
            return animation;
        }

        /// <summary>
        /// A node of a region's pool: its button, hover target, value targets, mission view and
        /// secondary reward icon pool.
        /// </summary>
        private StrategicMapNode NodePrefab()
        {
            // The template lives under the inactive prefab root. The secondary icon template below
            // is its sibling there, not its child.
            var prefab = Rect("Node", _prefabs.transform, false).gameObject;
            var node = prefab.AddComponent<StrategicMapNode>();
            Targets(node);
            Set(node, "_button", prefab.AddComponent<LButton>());
            Set(node, "_missionUi", prefab.AddComponent<MissionSheetUi>());
            var icon = Rect("SecondaryIcon", _prefabs.transform, false).gameObject.AddComponent<SpriteTarget>();
            var icons = Get(node, "_secondaryRewardIcons");
            Set(icons, "_prefab", icon);
            Set(icons, "_root", prefab.transform);
            return node;
        }

        /// <summary>
        /// Gives every null value target field of a view its own target component.
        /// </summary>
        private static void Targets(MonoBehaviour view)
        {
            // Walks from the runtime type up to, but not including, MonoBehaviour, with
            // DeclaredOnly at each level so that private fields of base classes are also reached.
            // The cast to Object is null when the field is null, holds a destroyed object, or
            // holds something that is not a UnityEngine.Object; in each of these cases a new
            // component of the field's type is added.
            for (var type = view.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (var field in type.GetFields(Flags | BindingFlags.DeclaredOnly))
                    if (field.FieldType.Name.EndsWith("Target") || field.FieldType == typeof(BoolTargetGetter))
                        if (field.GetValue(view) as Object == null) field.SetValue(view, view.gameObject.AddComponent(field.FieldType));
        }

        private static RectTransform Rect(string name, Transform parent, bool stretch)
        {
            // With stretch the rect fills its parent, with a zero pivot and no size change.
            // Otherwise it is a 100 by 100 box with a centered pivot, anchored at the parent's
            // bottom-left corner.
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.pivot = stretch ? Vector2.zero : new Vector2(0.5f, 0.5f);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = stretch ? Vector2.one : Vector2.zero;
            rect.sizeDelta = stretch ? Vector2.zero : new Vector2(100, 100);
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static FieldInfo Field(Type type, string name)
        {
            // Searches each level with DeclaredOnly because GetField does not return private
            // fields declared on a base class. If no level has the field, it throws
            // MissingFieldException naming the type and the field.
            for (var t = type; t != null; t = t.BaseType)
                if (t.GetField(name, Flags | BindingFlags.DeclaredOnly) is FieldInfo field) return field;
            throw new MissingFieldException(type.Name, name);
        }

        /// <summary>
        /// Sets a serialized field as the engine does when it loads an asset or a scene.
        /// </summary>
        internal static void Set(object target, string name, object value) => Field(target.GetType(), name).SetValue(target, value);

        /// <summary>
        /// A Type target reads a static field of that type, and any other target reads an instance
        /// field.
        /// </summary>
        internal static object Get(object target, string name) => target is Type type ? Field(type, name).GetValue(null) : Field(target.GetType(), name).GetValue(target);

        /// <summary>
        /// Unlike Field, this does not walk base types level by level, so a private property
        /// declared on a base class is not found and SetValue is then called on null.
        /// </summary>
        private static void SetProperty(object target, string name, object value) => target.GetType().GetProperty(name, Flags).SetValue(target, value);

        private static IList NewList(object target, string name)
        {
            // The field's declared type must be a concrete list type with a parameterless
            // constructor.
            var list = (IList)Activator.CreateInstance(Field(target.GetType(), name).FieldType);
            Set(target, name, list);
            return list;
        }

        /// <summary>
        /// The list must be generic, since its element type is taken from its first generic
        /// argument.
        /// </summary>
        private static object NewElement(IList list) => CreateSerializable(list.GetType().GetGenericArguments()[0]);

        /// <summary>
        /// Only instance constructors qualify, because Static is masked out. Without a
        /// parameterless one, the object is created uninitialized, with no constructor or field
        /// initializer run, so every field starts at zero or null.
        /// </summary>
        private static object CreateSerializable(Type type) => type.GetConstructor(Flags & ~BindingFlags.Static, null, Type.EmptyTypes, null) is ConstructorInfo ctor
            ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
    }
}
