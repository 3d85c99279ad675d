/*
 * Hands out 16-bit message ids by rotating a concurrent queue holding all 65536 values, so on one
 * thread ids cycle 0 to 65535, then repeat.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace CyroTo.DevicesIO.Internals
{
    internal class MessageIdCreater
    {
        public ushort GetNewIndex()
        {
            ushort index;
            while (!usingIndexQueue.TryDequeue(out index))
            {
            }

            usingIndexQueue.Enqueue(index);
            return index;
        }

        ConcurrentQueue<ushort> usingIndexQueue = new ConcurrentQueue<ushort>(Enumerable.Range(0, 65536).Select(i=>(ushort)i));
    }
}
