/*
 * Declares a try-style lookup of per-node data of type T.
 */
namespace Rentetor.ValleLia.StrategicMap
{
    public interface INodeDataProvider<T>
    {
        bool TryGetData(StrategicMapNode node, out T data);
    }
}
