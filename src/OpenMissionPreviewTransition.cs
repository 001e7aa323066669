/*
 * Plays the opening of the mission preview: the preview grows out of the selected map node while
 * its mask shrinks from full screen to its frame. Some canvases fade out before the animation and
 * others fade in after it. All fades run as parallel routines collected in one pooled list, and
 * the transition ends only when every one of them has finished.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.Helpers.Coroutines;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{ 
    internal class OpenMissionPreviewTransition : TransitionView
    {
        [SerializeField] private float                   _scaleAnimDuration = 0.5f;

        [SerializeField] private MissionSelectionController _controller;
        
        [SerializeField] private Values.RectTransformValueRef _missionPreviewRect;
        [SerializeField] private RectProviderReference     _missionPreviewFrame;
        [SerializeField] private Values.RectTransformValueRef _missionPreviewMaskRect;
        [SerializeField] private RectProviderReference     _missionPreviewMaskFrame;
        [SerializeField] private RectProviderReference     _missionPreviewFullScreen;

        [SerializeField] private CanvasGroup               _preview;

        [SerializeField] private List<CanvasFade>          _toShow;
        [SerializeField] private List<CanvasFade>          _toHide;
        
        protected override IEnumerator GetRun()
        {
            using (PoolableList<WaitForRentetorCoroutine>.Pool(out List<WaitForRentetorCoroutine> routines))
            {
                RectTransform preview = _missionPreviewRect.SafeGetOrDefault();
                RectTransform maskPreview = _missionPreviewMaskRect.SafeGetOrDefault();
                foreach (CanvasFade canvasFade in _toHide)
                {
                    CoroutineHelper.StartAndAddRoutine(canvasFade.FadeRoutine(false), routines);
                }
            
                // The preview's CanvasGroup ignores the parent groups that are fading out, so it
                // stays visible during the animation; this is turned back off at the end.
                _preview.ignoreParentGroups = true;
            

                // Target rects are read once at the start; the success results are not checked.
                _missionPreviewFrame.TryGetWorldRect(out Rect previewRect);
                _missionPreviewMaskFrame.TryGetWorldRect(out Rect previewMaskRect);
                _missionPreviewFullScreen.TryGetWorldRect(out Rect mainRect);

                StrategicMapNode node = _controller.SelectedNode;
                if (node.IsNotNull())
                {
                    // The start rect is the node's world rect reduced to zero size around its
                    // centre, so the preview seems to grow out of the node.
                    Rect initialNodeRect = node.Rect.GetWorldRect().SetSize(Vector2.zero, new(0.5f, 0.5f));
                    
                    // One lerp step per frame over _scaleAnimDuration seconds; this is skipped
                    // when no node is selected.
                    foreach (float time in _scaleAnimDuration.LerpDuration())
                    {
                        maskPreview.ApplyWorldRect(mainRect.Lerp(previewMaskRect, time));
                        preview.ApplyWorldRect(initialNodeRect.Lerp(previewRect, time));
                        yield return null;
                    }
                }
            
                // Snapping to the final rects gives the exact end layout even when the loop never
                // ran.
                maskPreview.ApplyWorldRect(previewMaskRect);
                preview.ApplyWorldRect(previewRect);
                
                foreach (CanvasFade canvasFade in _toShow)
                {
                    CoroutineHelper.StartAndAddRoutine(canvasFade.FadeRoutine(true), routines);
                }
                // Waits for the fade-ins and also for the fade-outs started at the top.
                yield return CoroutineHelper.WaitForRoutines(routines);
            
                _preview.ignoreParentGroups = false;
            }
        }
    }
}
