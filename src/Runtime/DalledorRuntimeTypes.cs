/*
 * Declares value types that mirror native runtime records: texture and mesh descriptions, material
 * and renderable references built from AssetUserId, raw element and byte buffers, streaming
 * counters and scene information. Their field order and widths are what native code reads and
 * writes.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalledor.Runtime
{
        
// Disable warnings for missing XML comments on public members.
#pragma warning disable 1591

    public struct TextureInfo
    {
        public UInt32 width;
        public UInt32 height;
        public TextureFormat format;
        public ColorSpace colorSpace;
        public UInt32 numMipLevels;
        public UInt32 dataByteSize;
        public TextureType type;
        public UInt32 metaDataByteSize;
    }

    /// <summary>
    /// Each format is one bit, so sets combine with |. For example, BC1 | BC3 is 1 | 4 = 5. All
    /// sets all 32 bits, including ones with no name, which is why the enum is based on UInt32.
    /// </summary>
    [Flags]
    public enum TextureSupportFlags : UInt32
    {
        None = 0,
        BC1 = (1 << 0),
        BC2 = (1 << 1),
        BC3 = (1 << 2),
        BC4 = (1 << 3),
        BC5 = (1 << 4),
        BC6H = (1 << 5),
        BC7 = (1 << 6),
        ASTC = (1 << 7),
        ETC1 = (1 << 8),
        ETC2 = (1 << 9),
        EAC_R = (1 << 10),
        EAC_RG = (1 << 11),
        PVRTC1 = (1 << 12),
        PVRTC2 = (1 << 13),
        ATC = (1 << 14),
        HalfFloat = (1 << 15),
        Float = (1 << 16),
        All = 0xffffffff,
    }

    public struct MeshInfo
    {
        public UInt32 vertexCount;
        public UInt32 indexCount;
    }

    // The engine's own id for an uploaded asset.
    public struct AssetUserId
    {
        /// <summary>
        /// A pointer-sized value, stored as IntPtr so it matches the width of a native pointer
        /// field.
        /// </summary>
        public IntPtr id;
    }

    public struct Renderable
    {
        public AssetUserId mesh;
        public AssetUserId material;
        public Float4_4 transform;
    }

    public struct ElementBuffer
    {
        public IntPtr ptr;
        public UInt32 elementCapacity;
        public UInt32 elementByteSize;
        public UInt32 elementStride;
        public UInt32 flags;
    }

    public struct ByteBuffer
    {
        public IntPtr ptr;
        public UInt32 byteSize;
        public UInt32 flags;
    }

    /// <summary>
    /// Only Material is explicit, so Texture is 1 and Mesh is 2.
    /// </summary>
    public enum AssetType
    {
        Material = 0,
        Texture,
        Mesh,
    };

    /// <summary>
    /// Sequential layout fixes the order of the flag and the four texture ids. transparent is Int32
    /// so its width is exact, unlike a bool.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MaterialInfo
    {
        public Int32 transparent;
        public AssetUserId diffuseTexture;
        public AssetUserId normalTexture;
        public AssetUserId specularTexture;
        public AssetUserId metaIndexTexture;
    };

    public struct StreamingState
    {
        public Int32 numResourceLoadsActive;
        public Int32 numResourceLoadsPending;
        public Int32 numResidentTiles;
        public Int32 numResidentTilesLoaded;
        public Int32 numAssetLoadsPending;
    }

    public enum FilterShapeType
    {
        Sphere = 0,
        Cylinder,
    }
    public struct SceneInfo
    {
        /// <summary>
        /// Scene extent, paired with double-precision matrices for converting between ECEF and
        /// local coordinates.
        /// </summary>
        public AABB Bounds;
        public Int32 NumLodLevels;
        public float UnitsToMeters;
        public Double4_4 EcefToLocal;
        public Double4_4 LocalToEcef;
    }

#pragma warning restore 1591
}
