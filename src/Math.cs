using System;
using System.Runtime.InteropServices;

namespace Dalledor
{
// Disable warnings for missing XML comments on public members.
#pragma warning disable 1591

    [StructLayout(LayoutKind.Sequential)]
    public struct Float2
    {
        public float x;
        public float y;
        public Float2(float x, float y) { this.x = x; this.y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Float3
    {
        public float x;
        public float y;
        public float z;
        public Float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Float4
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public Float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Int2
    {
        public int x;
        public int y;
        public Int2(int x, int y) { this.x = x; this.y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Int3
    {
        public int x;
        public int y;
        public int z;
        public Int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Double4
    {
        public double x;
        public double y;
        public double z;
        public double w;
    }

    // Columns c0..c3.
    [StructLayout(LayoutKind.Sequential)]
    public struct Float4_4
    {
        public Float4 c0;
        public Float4 c1;
        public Float4 c2;
        public Float4 c3;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Double4_4
    {
        public Double4 c0;
        public Double4 c1;
        public Double4 c2;
        public Double4 c3;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AABB
    {
        public Float3 min;
        public Float3 max;
    }

#pragma warning restore 1591
}
