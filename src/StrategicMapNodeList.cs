/*
 * List asset of map nodes, created from the asset menu, which StrategicMapNodeListController uses
 * as its data source.
 */
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using Rentetor.Tools.GUI;
using UnityEngine;
using Values;

namespace Rentetor.ValleLia.StrategicMap
{
    [CreateAssetMenu(fileName = "StrategicMapNode.list.asset", menuName = "ValleLia/StrategicMap/StrategicMapNodeList")]
    public class StrategicMapNodeList : ListValue<StrategicMapNode>
    {
        
    }
}
