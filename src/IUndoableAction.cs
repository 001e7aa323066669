/*
 * Declares an undoable action whose Undo reports success as a bool.
 */
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    public interface IUndoableAction
    {
        bool Undo();
    }
}
