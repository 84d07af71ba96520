/*
 * Polled with the current time; returning true marks the operation as finished.
 */
namespace Timed
{
    public interface IOperation
    {
        bool Check(uint currentTime);
    }
}
