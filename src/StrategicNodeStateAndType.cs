/*
 * Defines bit flags for a map node's state and an enum of node kinds.
 */
using System;

namespace Rentetor.ValleLia.StrategicMap
{
    [Flags]
    public enum EStrategicNodeState
    {
        None = 0,
        Current = 1 << 1,
        Visited = 1 << 2,
        CurrentNeighbour = 1 << 3,
        ZoneNeighbour = 1 << 4,
        /// <summary>
        /// CanGo and Selectable share ZoneNeighbour's bit, so testing either of them tests that
        /// same bit.
        /// </summary>
        CanGo = ZoneNeighbour,
        Selectable = ZoneNeighbour,
        Targetted = 1 << 5,
    }
    
    public enum EStrategicNodeType
    {
        Standard,
        EntryPoint,
        Boss,
        MiniBoss
    }
}
