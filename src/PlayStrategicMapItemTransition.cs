/*
 * Base for transitions that animate a set of strategic map items. A subclass fills the item list
 * and supplies one coroutine per item. GetRun stops at once when nothing was found; otherwise it
 * plays the items with the configured order and delay and waits for all of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rentetor.Attributes.Drawers;
using Rentetor.Helpers.Coroutines;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using UnityEngine;
using Values;

namespace Rentetor.ValleLia.StrategicMap
{
    internal abstract class PlayStrategicMapItemTransition<T> : TransitionView
    {
        [DrawChildProperty(nameof(_animationId))]
        [Serializable]
        internal struct SAnimConfig
        {
            [SerializeField]
            private StringValueRef _animationId;
            [SerializeField]
            private BoolValueRef _sequencial;
            [SerializeField]
            private FloatValueRef _delay;

            public string AnimationId => _animationId.SafeGetOrDefault();
            public bool Sequential => _sequencial.SafeGetOrDefault();
            public float Delay => _delay.SafeGetOrDefault();
        }

        [SerializeField]
        private StrategicMapContext _context = null;

        [SerializeField]
        private MissionSelectionController _controller = null;

        [SerializeField]
        private SAnimConfig _anim = default;

        protected abstract bool TryFillItems(StrategicMapContext context, MissionSelectionController controller, List<T> items);
        protected abstract IEnumerator PlayAnim(T item, SAnimConfig anim);

        protected override IEnumerator GetRun()
        {
            using (_ = PoolableList<T>.Pool(out var items))
            {
                if (!TryFillItems(_context, _controller, items)) yield break;
                yield return this.PlayAnim(items, _anim);
            }
        }

        /// <summary>
        /// In sequential mode each item's coroutine is yielded, so it finishes before the next one
        /// starts; otherwise each is started and collected. The delay follows every item, the last
        /// one included: three parallel items with a 0.2 delay start at 0, 0.2 and 0.4, and the
        /// final wait begins at 0.6.
        /// </summary>
        protected IEnumerator PlayAnim(List<T> items, SAnimConfig anim)
        {
            using (_ = PoolableList<WaitForRentetorCoroutine>.Pool(out List<WaitForRentetorCoroutine> routines))
            {
                bool sequential = anim.Sequential;
                float delay = anim.Delay;

                foreach (T item in items)
                {
                    IEnumerator instruction = PlayAnim(item, anim);
                    if (sequential) yield return instruction;
                    else CoroutineHelper.StartAndAddRoutine(instruction, routines);
                    if (delay > 0) yield return new RentetorWaitForSeconds(delay);
                }
                // In sequential mode nothing was collected, so this wait has nothing left to wait
                // on.
                yield return CoroutineHelper.WaitForRoutines(routines);
            }
        }
    }
}
