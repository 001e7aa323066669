/*
 * Declares a node setup step that receives a caller-chosen context object.
 */
namespace Rentetor.ValleLia.StrategicMap
{
    public interface ISpawnSetupNode<TContext>
    {
        void SetupNodes(TContext context);
    }
}
