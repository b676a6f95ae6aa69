using System;

namespace Dalledor.Runtime
{
    // An asset for the engine to upload: read its info and data, then Finish it with the engine's own id.
    public class AssetLoad
    {
        private IntPtr m_ptr;
        internal AssetLoad(IntPtr ptr) { m_ptr = ptr; }

        public AssetType Type { get { return NativeMethods.DalledorAssetLoadGetType(m_ptr); } }
        public TextureInfo TextureInfo { get { TextureInfo info = new TextureInfo(); NativeMethods.DalledorAssetLoadGetTextureInfo(m_ptr, ref info); return info; } }
        public MaterialInfo MaterialInfo { get { MaterialInfo info = new MaterialInfo(); NativeMethods.DalledorAssetLoadGetMaterialInfo(m_ptr, ref info); return info; } }
        public MeshInfo MeshInfo { get { MeshInfo info = new MeshInfo(); NativeMethods.DalledorAssetLoadGetMeshInfo(m_ptr, ref info); return info; } }

        public void GetTextureData(ByteBuffer buffer) { NativeMethods.DalledorAssetLoadGetTextureData(m_ptr, ref buffer); }
        // One buffer per VertexAttribute (ptr zero: not wanted), one for 16- or 32-bit indices.
        public void GetMeshData(ElementBuffer[] vertexAttributes, ElementBuffer indices)
        {
            NativeMethods.DalledorAssetLoadGetMeshData(m_ptr, vertexAttributes, vertexAttributes.Length, ref indices);
        }

        public void Finish(AssetUserId userId) { NativeMethods.DalledorAssetLoadFinish(m_ptr, userId); }
    }

    // An asset that the engine may release: Finish it once done.
    public class AssetUnload
    {
        private IntPtr m_ptr;
        internal AssetUnload(IntPtr ptr) { m_ptr = ptr; }

        public AssetType Type { get { return NativeMethods.DalledorAssetUnloadGetType(m_ptr); } }
        public AssetUserId UserId { get { return NativeMethods.DalledorAssetUnloadGetUserId(m_ptr); } }
        public void Finish() { NativeMethods.DalledorAssetUnloadFinish(m_ptr); }
    }
}
