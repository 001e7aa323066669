/*
 * Closes the mission preview by starting the _toHide fades first, so they overlap the scale
 * animation. Over _scaleAnimDuration it grows the preview mask to the full-screen rect and
 * collapses the preview onto the selected node. It then starts the _toShow fades and waits for
 * every fade gathered in the pooled coroutine list.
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
	internal class CloseMissionPreviewTransition : TransitionView
	{
		#region Inspector

		[SerializeField] private MissionSelectionController _controller = default;
		[SerializeField] private Values.RectTransformValueRef _missionPreviewRect = default;
		[SerializeField] private Values.RectTransformValueRef _missionPreviewMaskRect = default;
		[SerializeField] private RectProviderReference _missionPreviewFullScreen = default;
		[SerializeField] private CanvasGroup _preview = default;
		[SerializeField] private List<CanvasFade> _toShow = default;
		[SerializeField] private List<CanvasFade> _toHide = default;
		[SerializeField] private float _scaleAnimDuration = 0.5f;

		#endregion

		protected override IEnumerator GetRun()
		{
			using (PoolableList<WaitForRentetorCoroutine>.Pool(out var coroutines))
			{
				// While set, the preview ignores parent CanvasGroup settings, so the hide fades
				// don't fade it out mid-animation; it is reset once all fades end.
				_preview.ignoreParentGroups = true;
				foreach (var canvasFade in _toHide)
				{
					coroutines.Add(canvasFade.FadeRoutine(false).StartCoroutine());
				}

				RectTransform preview = _missionPreviewRect.SafeGetOrDefault();
				RectTransform previewMask = _missionPreviewMaskRect.SafeGetOrDefault();
				_missionPreviewFullScreen.TryGetWorldRect(out var fullScreenRect);
				Rect previewCurrentRect = preview.GetWorldRect();
				Rect previewMaskCurrentRect = previewMask.GetWorldRect();
				// The target has zero size, so the preview shrinks to a point. With no selected
				// node it uses the preview's own rect and collapses in place.
				Rect previewTargetRect = (_controller.SelectedNode?.Rect.GetWorldRect() ?? previewCurrentRect).SetSize(Vector2.zero, new Vector2(0.5f, 0.5f));

				foreach (var time in _scaleAnimDuration.LerpDuration(false))
				{
					previewMask.ApplyWorldRect(previewMaskCurrentRect.Lerp(fullScreenRect, time));
					preview.ApplyWorldRect(previewCurrentRect.Lerp(previewTargetRect, time));
					yield return null;
				}

				// The end rects are applied again after the loop, so the final layout is exact
				// whatever last time value LerpDuration produced.
				previewMask.ApplyWorldRect(fullScreenRect);
				preview.ApplyWorldRect(previewTargetRect);

				foreach (var canvasFade in _toShow)
				{
					coroutines.Add(canvasFade.FadeRoutine(true).StartCoroutine());
				}

				yield return CoroutineHelper.WaitForRoutines(coroutines);

				_preview.ignoreParentGroups = false;
			}
		}
	}
}
