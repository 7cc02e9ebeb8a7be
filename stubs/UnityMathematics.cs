// Stand-in for Unity.Mathematics, the math package the game's code uses: the int2 vector, laid out
// as two ints like the real one, so the game's arrays of it are flat blocks.
using System.Runtime.InteropServices;

namespace Unity.Mathematics
{
    [StructLayout(LayoutKind.Sequential)]
    public struct int2
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
