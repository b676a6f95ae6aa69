/*
 * Plain value types shared with the native library through the P/Invoke signatures. They cover
 * vectors of floats, ints or doubles, 4x4 matrices stored as four column vectors, and axis-aligned
 * boxes given by their min and max corners. The field order is the memory order.
 */
namespace Dalledor
{
    // As the native library lays them out (structs are sequential).
    public struct Float2
    {
        public float x, y;
        public Float2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Float3
    {
        public float x, y, z;
        public Float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Float4
    {
        public float x, y, z, w;
        public Float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Int2
    {
        public int x, y;
        public Int2(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Int3
    {
        public int x, y, z;
        public Int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Double4
    {
        public double x, y, z, w;
    }

    // Columns c0..c3.
    public struct Float4_4
    {
        /// <summary>
        /// c3 holds the translation, as the camera in Program shows.
        /// </summary>
        public Float4 c0, c1, c2, c3;
    }

    public struct Double4_4
    {
        public Double4 c0, c1, c2, c3;
    }

    public struct AABB
    {
        public Float3 min, max;
    }
}
