/*
 * Lists the nodes stored in a StrategicMapNodeList asset. Items come from a serialized pooler, and
 * separators come from a transform pooler. The base ListUIController reads all three through the
 * overrides.
 */
using System;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using Rentetor.Tools.GUI;
using UnityEngine;
using Values;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/StrategicMap/StrategicMapNodeListController")]
    public class StrategicMapNodeListController : ListUIController<StrategicMapNode, StrategicMapNodeControllerItem>
    {
        [Serializable]
        private class ControllerItemPooler : BehaviourPooler<StrategicMapNodeControllerItem>
        {
            /// <summary>
            /// Private, because Unity's serializer creates the instance and nothing here calls it.
            /// </summary>
            private ControllerItemPooler(int count) : base(count)
            {}
        }

        [SerializeField] private StrategicMapNodeList _entries;
        protected override ListValue<StrategicMapNode> DataSource => _entries;
        
        [SerializeField] private ControllerItemPooler _pooler;
        protected override Pooler<StrategicMapNodeControllerItem> Pooler => _pooler;

        [SerializeField] private TransformPooler _separatorPooler;
        protected override Pooler<PoolableTransform> PoolerSeparator => _separatorPooler;

        /// <summary>
        /// An unassigned separator pooler or prefab turns separators off.
        /// </summary>
        protected override bool UseSeparator => _separatorPooler?.Prefab != null;
    }
}
