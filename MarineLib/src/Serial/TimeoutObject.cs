/*
 * Mutable flag a timer callback sets, marking a wait timed out.
 */
namespace MarineLib.Serial
{
    class TimeoutObject
    {
        public bool timeout;
    }
}
