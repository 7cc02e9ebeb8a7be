// Stand-in for Unity.Mathematics, the math package the game's code uses: the int2 vector, laid out
// as two ints like the real one, so the game's arrays of it are flat blocks.
using System.Runtime.InteropServices;

namespace Unity.Mathematics
{
    [StructLayout(LayoutKind.Sequential)]
    public struct int2 : IEquatable<int2>
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static bool operator ==(int2 a, int2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(int2 a, int2 b) => !(a == b);

        public bool Equals(int2 other) => this == other;
        public override bool Equals(object obj) => obj is int2 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }
}
