/*
 * An empty MonoBehaviour with no fields or methods of its own.
 */
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    public class StrategicMapElement : MonoBehaviour
    {
    }
}
