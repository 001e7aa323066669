/*
 * Zooms the map onto the selected region, or onto the first region the RegionSelectorController
 * fills if none is selected. It keeps the old skybox in _previousSkybox while setting the region's
 * one and lerps _lerp from 0 to 1. It also moves each rect's anchored position and pivot toward
 * the region's zoom pivot. All of these run as parallel coroutines awaited together, and the
 * previous skybox is cleared once they finish.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.Helpers.Coroutines;
using Rentetor.Tools;
using Rentetor.Tools.ValueTarget;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	internal class FocusOnRegionTransition : Rentetor.Tools.FSM.TransitionView
	{
		#region Inspector

		[SerializeField] private RegionSelectorController _regions = default;
		[SerializeField] private SpriteTarget _previousSkybox = default;
		[SerializeField] private SpriteTarget _skybox = default;
		[SerializeField] private Values.FloatValueRef _duration = new(1.0f);
		[SerializeField] private Values.CurveValueRef _curve = new(AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f));
		[SerializeField] private FloatTarget _lerp = default;
		[SerializeField] private List<RectTransform> _rects = default;

		#endregion

		protected override IEnumerator GetRun()
		{
			if (!TryGetSelectedRegion(out var selectedRegion))
			{
				yield break;
			}

			var regionPivot = selectedRegion.ZoomPivot;
			Vector3 regionPosition = regionPivot.position;

			using (PoolableList<WaitForRentetorCoroutine>.Pool(out var coroutines))
			{
				var duration = _duration.SafeGetOrDefault();
				var curve = _curve.SafeGetOrDefault();

				// Reset to 0 so the lerp always starts from zero, even if an earlier run left it
				// at 1.
				_lerp.SafeSetValue(0.0f);
				var lerpCoroutine = _lerp.Lerp(duration, 1.0f, curve).StartCoroutine();
				coroutines.Add(lerpCoroutine);

				// The current skybox must be copied before it is overwritten on the next line.
				_previousSkybox.SafeSetValue(_skybox.SafeGetValue());
				_skybox.SafeSetValue(selectedRegion.Skybox);

				foreach (var rect in _rects)
				{
					// Offset from the region pivot to the rect, used as the target anchored
					// position: a rect at (100,0) with the pivot at (40,0) gives (60,0).
					var toPivot = rect.position - regionPosition;
					var position = rect.LerpAnchoredPosition(duration, toPivot, curve).StartCoroutine();
					var pivot = rect.LerpPivot(duration, regionPivot.pivot, curve).StartCoroutine();
					coroutines.Add(position);
					coroutines.Add(pivot);
				}

				yield return CoroutineHelper.WaitForRoutines(coroutines);
				_previousSkybox.SafeSetValue(null);
			}
		}

		/// <summary>
		/// Prefers RegionUI.Selected. Otherwise it takes the UI of the first filled region without
		/// setting it as selected, and returns false when neither exists.
		/// </summary>
		private bool TryGetSelectedRegion(out RegionUI selectedUI)
		{
			selectedUI = RegionUI.Selected;
			if (selectedUI.IsNotNull())
			{
				return true;
			}

			using (PoolableList<MapRegion>.Pool(out var regions))
			{
				_regions.FillRegions(regions);
				selectedUI = regions.SafeGet(0)?.UI;
			}

			return selectedUI.IsNotNull();
		}
	}
}
