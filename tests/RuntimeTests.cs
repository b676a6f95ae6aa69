using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Dalledor.Import;
using Dalledor.Runtime;
using Xunit;

namespace Dalledor.Tests
{
    public class RuntimeTests
    {
        [Fact]
        public void StreamsTextureMaterialMeshAndUnloadsThemWithTheScene()
        {
            string dir = Scenes.TempDir();
            using (Importer importer = Scenes.LocalImporter(dir))
            {
                InputScene input = importer.Scene();
                Scenes.InsertObject(input, Scenes.InsertSquare(input), 0, input.InsertTexture(TextureFormat.RGBA32, 1, 1, new byte[] { 1, 2, 3, 4 }));
                Assert.Equal(Importer.Status.Done, importer.Finish(true));
            }
            using (Runtime.Runtime runtime = new Runtime.Runtime(new EnvironmentInfo { textureSupport = TextureSupportFlags.All }))
            {
                Assert.Equal(Scene.ConnectionStatus.ConnectionError, runtime.CreateSceneLocal(Path.Combine(dir, "missing")).Status);
                Scene scene = runtime.CreateSceneLocal(Path.Combine(dir, "scene"));
                Assert.Equal(Scene.ConnectionStatus.Connected, scene.Status);
                Assert.Equal(new Float3(1, 1, 0), scene.Info.Bounds.max);

                runtime.Update();
                AssetLoad load = runtime.NextAssetLoad();
                Assert.Equal(AssetType.Texture, load.Type);
                Assert.Equal(4u, load.TextureInfo.dataByteSize);
                byte[] pixels = new byte[4];
                GCHandle pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                load.GetTextureData(new ByteBuffer { ptr = pinned.AddrOfPinnedObject(), byteSize = 4 });
                pinned.Free();
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, pixels);
                load.Finish(Scenes.Id(1));
                Assert.Null(runtime.NextAssetLoad());

                runtime.Update();
                load = runtime.NextAssetLoad();
                Assert.Equal(AssetType.Material, load.Type);
                Assert.Equal(Scenes.Id(1), load.MaterialInfo.diffuseTexture);
                load.Finish(Scenes.Id(2));
                load = runtime.NextAssetLoad();
                Assert.Equal(AssetType.Mesh, load.Type);
                Assert.Equal(4u, load.MeshInfo.vertexCount);
                Assert.Equal(6u, load.MeshInfo.indexCount);
                Float3[] positions = new Float3[4];
                ushort[] indices = new ushort[6];
                GCHandle pinnedPositions = GCHandle.Alloc(positions, GCHandleType.Pinned), pinnedIndices = GCHandle.Alloc(indices, GCHandleType.Pinned);
                ElementBuffer[] attributes = new ElementBuffer[(int)VertexAttribute.Last];
                attributes[(int)VertexAttribute.Position] = new ElementBuffer { ptr = pinnedPositions.AddrOfPinnedObject(), elementCapacity = 4, elementByteSize = 12 };
                load.GetMeshData(attributes, new ElementBuffer { ptr = pinnedIndices.AddrOfPinnedObject(), elementCapacity = 6, elementByteSize = 2 });
                pinnedPositions.Free();
                pinnedIndices.Free();
                Assert.Equal(new Float3(1, 1, 0), positions[2]);
                Assert.Equal(new ushort[] { 0, 1, 2, 0, 2, 3 }, indices);
                load.Finish(Scenes.Id(3));

                StreamingState state = new StreamingState();
                runtime.GetStreamingState(ref state);
                Assert.Equal(0, state.numAssetLoadsPending);
                Assert.Equal(1, state.numResidentTilesLoaded);

                scene.Dispose();
                List<IntPtr> unloaded = new List<IntPtr>();
                for (AssetUnload unload = runtime.NextAssetUnload(); unload != null; unload = runtime.NextAssetUnload())
                {
                    unloaded.Add(unload.UserId.id);
                    unload.Finish();
                }
                unloaded.Sort((a, b) => a.ToInt64().CompareTo(b.ToInt64()));
                Assert.Equal(new[] { Scenes.Id(1).id, Scenes.Id(2).id, Scenes.Id(3).id }, unloaded);
            }
        }
    }
}
