/*
 * Asset that holds a StrategicMapNode, created from the asset menu. It serves as the reference
 * type for the node UI.
 */
using Rentetor.ValleLia.Missions;
using Rentetor.Tools.References;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    [CreateAssetMenu(fileName = "StrategicMapNode.reference.asset", menuName = "ValleLia/StrategicMap/StrategicMapNodeReference")]
    public class StrategicMapNodeReference : Reference<StrategicMapNode>
    {
        
    }
}
