/*
 * One-shot action: the first poll later than its timecode raises the handler once and then reports
 * completion.
 */
using System;

namespace Timed
{
    public class TimedOperation : IOperation
    {
        public uint timecode;
        public object[] param;

        public event EventHandler<TimedEventArgs> onFire;

        public TimedOperation(uint timecode, EventHandler<TimedEventArgs> onFire, params object[] param)
        {
            this.timecode = timecode;
            this.onFire = onFire;
            this.param = param;
        }

        public bool Check(uint currentTime)
        {
            // The comparison is strict, so a poll equal to timecode still waits. The args receive
            // currentTime, which may exceed timecode.
            if (currentTime > timecode) onFire(null, new TimedEventArgs(currentTime, param));
            else
                return false;

            return true;
        }
    }
}
