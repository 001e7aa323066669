/*
 * Abstract base for the selectable elements that StrategicMapNodeUI displays.
 */
using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/StrategicMap/StrategicMapNodeUiElement")]
    public abstract class StrategicMapNodeUiElement : SelectableUiElement<StrategicMapNode>
    {
        
    }
}
