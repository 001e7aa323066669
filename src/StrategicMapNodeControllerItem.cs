/*
 * Item for the node list controller. It binds StrategicMapNode to its reference, UI element and
 * selectable UI types.
 */
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/StrategicMap/StrategicMapNodeControllerItem")]
    public class StrategicMapNodeControllerItem : UIControllerItem<StrategicMapNode, StrategicMapNodeReference, 
        StrategicMapNodeUiElement, StrategicMapNodeUI>{}
}
