/*
 * Carries an interval's begin and end, the poll time at which it fired, and extra caller-supplied
 * values to interpolation handlers.
 */
using System;

namespace Timed
{
    public class LerpEventArgs : EventArgs
    {
        public uint begin;
        public uint end;
        /// <summary>
        /// When raised by LerpOperation, this lies strictly between begin and end.
        /// </summary>
        public uint current;
        public object[] param;

        public LerpEventArgs(uint begin, uint end, uint current, params object[] param)
        {
            this.begin = begin;
            this.end = end;
            this.current = current;
            this.param = param;
        }
    }
}
