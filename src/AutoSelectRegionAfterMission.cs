/*
 * Walks the active region UIs in order. At the first node whose StrategicMapNode has the Current
 * state, it makes that region the selected one, runs the configured view transition and stops. If
 * no node is current, the selection is left as it was.
 */
using System.Collections;
using Rentetor.Tools;
using Rentetor.Tools.Extensions;
using Rentetor.Tools.FSM;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	internal class AutoSelectRegionAfterMission : TransitionView
	{
		#region Inspector

		[SerializeField] private SkipTime _skip = default;
		[SerializeField] private TransitionView _view = default;

		#endregion

		protected override IEnumerator GetRun()
		{
			foreach (var regionUI in RegionUI.Instances)
			{
				if (regionUI.SafeGetGameobjectActiveSelf())
				{
					foreach (var nodeUI in regionUI.Nodes)
					{
						StrategicMapNode node = nodeUI?.Node;
						if (!node.IsNull() && node.HasState(EStrategicNodeState.Current))
						{
							RegionUI.Selected = regionUI;
							if (_view.IsNotNull())
							{
								// A set _skip wraps the view run in its Skip. Otherwise, or if
								// Skip yields null, the run is stepped by frame duration.
								yield return _skip.Safe()?.Skip(_view.Run()) ?? _view.Run().ForeachTime(Tick.FrameDuration);
							}

							yield break;
						}
					}
				}
			}
		}
	}
}
