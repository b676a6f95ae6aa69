using System.Runtime.InteropServices;
using Dalledor.Runtime;

namespace Dalledor
{
    // The device that the runtime feeds.
    public struct EnvironmentInfo
    {
        public TextureSupportFlags textureSupport;
    }

    // A class, so that null means "no filter". A cylinder is upright (the y axis) and endless.
    [StructLayout(LayoutKind.Sequential)]
    public class FilterShape
    {
        public FilterShapeType type;
        public Float3 center;
        public float radius;
    }
}
