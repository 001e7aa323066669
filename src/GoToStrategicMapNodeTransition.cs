/*
 * Sends the strategic map context to the selected node, or, with none selected, to the current
 * node found among the controller's nodes, together with that node's region index. It finishes in
 * a single step.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	internal class GoToStrategicMapNodeTransition : Rentetor.Tools.FSM.TransitionView
	{
		#region Inspector

		[SerializeField] private StrategicMapContext _context = default;
		[SerializeField] private MissionSelectionController _controller = default;

		#endregion

		protected override IEnumerator GetRun()
		{
			StrategicMapNode node = _controller.SelectedNode;
			if (node.IsNull())
			{
				using (PoolableList<StrategicMapNode>.Pool(out var nodes))
				{
					_controller.FillNodes(nodes, false);

					_context.TryGetCurrentNode(nodes, out node);
				}
			}

			int regionIndex = _controller.GetRegionIndex(node);

			_context.TryGoTo(node, regionIndex);
			yield break;
		}
	}

}
