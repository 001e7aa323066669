/*
 * Plays a named animation on every controller node that passes the serialized rule, while the base
 * class handles order and timing.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    internal class PlayNodeTransition : PlayStrategicMapItemTransition<StrategicMapNode>
    {
        [SerializeField]
        private SNodeRule _rule;

        protected override bool TryFillItems(StrategicMapContext context, MissionSelectionController controller, List<StrategicMapNode> nodes)
        {
            controller.FillNodes(nodes);
            // Walking backwards lets RemoveAt drop nodes without shifting the ones still to be
            // checked.
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                StrategicMapNode node = nodes[i];
                if (!_rule.Match(node)) nodes.RemoveAt(i);
            }
            return !nodes.IsNullOrEmpty();
        }

        protected override IEnumerator PlayAnim(StrategicMapNode item, SAnimConfig anim) => item.PlayAnimation(anim.AnimationId);
    }
}
