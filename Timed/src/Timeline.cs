/*
 * Holds pending operations, polls each in list order and drops those that report completion.
 */
using System.Collections.Generic;

namespace Timed
{
    public class Timeline
    {
        public List<IOperation> operations;

        public Timeline()
        {
            operations = new List<IOperation>();
        }

        public void Check(uint currentTime)
        {
            for(int i = 0; i < operations.Count; i++)
            {
                // Decrementing i after a removal keeps the next element, which shifts into slot i,
                // from being skipped.
                if (operations[i].Check(currentTime)) operations.RemoveAt(i--);
            }
        }
    }
}
