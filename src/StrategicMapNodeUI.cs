/*
 * Selectable UI for a StrategicMapNode. It fixes the generic reference and element types and adds
 * nothing else.
 */
using Rentetor.ValleLia.Missions;
using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/StrategicMap/StrategicMapNodeUI")]
    public class StrategicMapNodeUI 
        : SelectableUI<StrategicMapNode, StrategicMapNodeReference, StrategicMapNodeUiElement>
    {
        
    }
}
