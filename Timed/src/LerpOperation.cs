/*
 * Raises its handler on each poll that falls strictly inside the interval between begin and end,
 * and reports completion once the time passes end.
 */
using System;

namespace Timed
{
    public class LerpOperation : IOperation
    {
        public uint begin;
        public uint end;
        public object[] param;

        public event EventHandler<LerpEventArgs> onFire;

        public LerpOperation(uint begin, uint end, EventHandler<LerpEventArgs> onFire, params object[] param)
        {
            this.begin = begin;
            this.end = end;
            this.onFire = onFire;
            this.param = param;
        }

        public bool Check(uint currentTime)
        {
            // Both bounds are exclusive, so polls at exactly begin or end raise nothing. With
            // begin 10 and end 20, time 15 fires, 20 returns false and 21 returns true.
            if (currentTime > begin && currentTime < end)
            {
                // The sender is always null; the args carry the poll time.
                onFire(null, new LerpEventArgs(begin, end, currentTime, param));
                return false;
            }

            if (currentTime < begin) return false;

            if (currentTime > end) return true;
            
            return false;
        }
    }
}
