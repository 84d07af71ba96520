/*
 * Delivers the poll time at which a one-shot operation fired, plus extra caller-supplied values.
 */
using System;

namespace Timed
{
    public class TimedEventArgs : EventArgs
    {
        /// <summary>
        /// Set from the poll time, not from the scheduled timecode.
        /// </summary>
        public uint timecode;
        public object[] param;

        public TimedEventArgs(uint timecode, params object[] param)
        {
            this.timecode = timecode;
            this.param = param;
        }
    }
}
