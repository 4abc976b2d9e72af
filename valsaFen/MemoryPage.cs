/*
 * Holds a block of bytes with start and end addresses. GetData copies up to length bytes from
 * index start, returning fewer near the array's end and none past it; a negative start acts as
 * zero.
 */
using System.Linq;

namespace valsaFen
{
    internal class MemoryPage
    {
        private byte[] databytes;
        private uint startAdd = 0;
        private uint endAdd = 0;

        public MemoryPage()
        {
            startAdd = 0;
            endAdd = 0;
            databytes = new byte[1];
        }
        public MemoryPage(uint start, uint end, byte[] data)
        {
            this.startAdd = start;
            this.endAdd = end;
            this.databytes = data;
        }

        public uint Start
        { 
            get { return startAdd; }
            internal set { startAdd = value; }
        }

        public byte[] GetData(int start, uint length)
        {
            return databytes.Skip(start).Take((int)length).ToArray();
        }
    }
}
