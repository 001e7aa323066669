/*
 * Plays a named transition on every path, across all regions, that passes the serialized rule,
 * while the base class handles order and timing.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.Helpers.Coroutines;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    internal class PlayPathTransition : PlayStrategicMapItemTransition<PathUI>
    {
        [SerializeField]
        private SPathRule _rule;

        protected override bool TryFillItems(StrategicMapContext context, MissionSelectionController controller, List<PathUI> items)
        {
            using (_ = PoolableList<MapRegion>.Pool(out var regions))
            {
                controller.FillRegions(regions);
                foreach (MapRegion region in regions)
                {
                    // Regions without a UI or without paths are skipped.
                    List<PathUI> paths = region.UI.Safe()?.Paths;
                    if (paths.IsNullOrEmpty()) continue;
                    foreach (PathUI path in paths)
                    {
                        if (_rule.Match(path)) items.Add(path);
                    }
                }
            }
            return !items.IsNullOrEmpty();
        }

        protected override IEnumerator PlayAnim(PathUI item, SAnimConfig anim)
        {
            // A path that has no transition with this id gets CoroutineHelper.Null instead of a
            // run, so the other paths still play.
            if (!item.TryGetTransition(anim.AnimationId, out TransitionView transitionView)) return CoroutineHelper.Null;
            return transitionView.Run();
        }
    }
}
