/*
 * Moves the map to the chosen mission node and animates the mission preview to full screen. The
 * node comes from the controller's selection, or else from the context's current node among all
 * the controller's nodes, and the context then goes to it with its region index. The listed canvas
 * fades run in parallel while the preview and its mask grow from their current world rects to the
 * full-screen rect. The routine ends once every fade has finished.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.Helpers.Coroutines;
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using Rentetor.Tools.Extensions;
using Rentetor.Tools.FSM;
using Rentetor.Tools.GUI;
using UnityEngine;
using Values;

namespace Rentetor.ValleLia.StrategicMap
{
    internal class PlayMissionTransition : TransitionView
    {
        [SerializeField]
        private StrategicMapContext _context = null;

        [SerializeField]
        private MissionSelectionController _controller = null;

        [SerializeField]
        private RectTransformValueRef _missionPreviewRect = null;
        [SerializeField]
        private RectTransformValueRef _missionPreviewMaskRect = null;
        [SerializeField]
        private RectProviderReference _missionPreviewFullScreen = null;

        [SerializeField]
        private float _scaleAnimDuration = 0.5f;
        [SerializeField]
        private CanvasGroup _preview = null;

        [SerializeField]
        private List<CanvasFade> _toShow = null;
        [SerializeField]
        private List<CanvasFade> _toHide = null;

        protected override IEnumerator GetRun()
        {
            StrategicMapNode selectedNode = _controller.SelectedNode;
            if (selectedNode.IsNull())
            {
                using (_ = PoolableList<StrategicMapNode>.Pool(out var nodes))
                {
                    _controller.FillNodes(nodes);
                    _context.TryGetCurrentNode(nodes, out selectedNode);
                }
            }
            int index = _controller.GetRegionIndex(selectedNode);
            _context.TryGoTo(selectedNode, index);

            // Fade previews
            _preview.ignoreParentGroups = true;
            // The preview was set to ignore parent canvas groups so that fading its parents leaves
            // it visible. The fades are started here rather than awaited, and their handles are
            // collected for the wait at the end.
            using (_ = PoolableList<WaitForRentetorCoroutine>.Pool(out var routines))
            {
                foreach (CanvasFade fade in _toHide) routines.Add(CoroutineHelper.StartCoroutine(fade.FadeRoutine(false)));
                foreach (CanvasFade fade in _toShow) routines.Add(CoroutineHelper.StartCoroutine(fade.FadeRoutine(true)));

                // Run a scale anim from main map to preview map

                RectTransform missionPreviewRect = _missionPreviewRect.SafeGetOrDefault();
                RectTransform missionPreviewMaskRect = _missionPreviewMaskRect.SafeGetOrDefault();

                // Both preview rects animate toward this same full-screen target, each from its
                // own starting rect.
                _missionPreviewFullScreen.TryGetWorldRect(out Rect missionPreviewTarget);

                Rect missionPreviewSource = missionPreviewRect.GetWorldRect();
                Rect maskPreviewSource = missionPreviewMaskRect.GetWorldRect();

                // Each step applies the interpolated rect for the current time and then yields one
                // frame.
                foreach (float time in _scaleAnimDuration.LerpDuration(false))
                {
                    missionPreviewMaskRect.ApplyWorldRect(maskPreviewSource.Lerp(missionPreviewTarget, time));
                    missionPreviewRect.ApplyWorldRect(missionPreviewSource.Lerp(missionPreviewTarget, time));
                    yield return null;
                }
                // Snapping to the target after the loop makes both rects end exactly on it,
                // whatever the last interpolated time was.
                missionPreviewMaskRect.ApplyWorldRect(missionPreviewTarget);
                missionPreviewRect.ApplyWorldRect(missionPreviewTarget);

                // The scale animation overlaps the fades, so this waits for any fade still
                // running.
                yield return CoroutineHelper.WaitForRoutines(routines);
            }
        }
    }
}
