/*
 * Declares a reset step that receives a caller-chosen context object.
 */
namespace Rentetor.ValleLia.StrategicMap
{
    public interface ISpawnReset<TContext>
    {
        void Reset( TContext context );
    }
}
