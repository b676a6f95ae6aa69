using System;
using System.IO;
using System.Runtime.InteropServices;
using Dalledor.Import;
using Dalledor.Runtime;
using Xunit;

// The stand-in native library is not thread-safe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalledor.Tests
{
    // The small scenes that the tests import and stream in.
    static class Scenes
    {
        public static string TempDir()
        {
            // A fresh GUID folder per call keeps tests from sharing files.
            return Directory.CreateDirectory(Path.GetTempPath() + "dalledor-tests/" + Guid.NewGuid()).FullName;
        }

        public static Importer LocalImporter(string dir)
        {
            return new Importer(dir + "/input", dir + "/scene", Importer.LocalComputeParams.Default());
        }

        // A unit square in the xy plane and a 1x1 texture, used by objects at x = 0, 3, 6 ... Returns the scene's folder.
        public static string Import(string dir, int objects)
        {
            using (Importer importer = LocalImporter(dir))
            {
                InputScene scene = importer.Scene();
                Float3[] corners = { new Float3(0, 0, 0), new Float3(1, 0, 0), new Float3(1, 1, 0), new Float3(0, 1, 0) };
                MeshHandle square = scene.InsertMesh(corners, null, null, null, null, new[] { new Int3(0, 1, 2), new Int3(0, 2, 3) }, null);
                TextureDescriptor diffuse = TextureDescriptor.Default();
                diffuse.data = scene.InsertTexture(TextureFormat.RGBA32, 1, 1, new byte[] { 1, 2, 3, 4 });
                // Objects sit at x = 0, 3, 6 and so on. Two objects give x = 0 and 3: one unit
                // wide, with a gap of 2.
                for (int x = 0; x < 3 * objects; x += 3)
                    scene.InsertObject(square, TriangleWinding.CCW, Matrix(1, x, 0), new AABB { min = new Float3(x, 0, 0), max = new Float3(x + 1, 1, 0) }, false, new[] { diffuse });
                Assert.Equal(Importer.Status.Done, importer.Finish(true));
                Assert.True(importer.GetSceneId().IsValid());
            }
            return dir + "/scene";
        }

        public static Float4_4 Matrix(float scale, float x, float y)
        {
            return new Float4_4 { c0 = new Float4(scale, 0, 0, 0), c1 = new Float4(0, scale, 0, 0), c2 = new Float4(0, 0, scale, 0), c3 = new Float4(x, y, 0, 1) };
        }

        public static IntPtr Pin(Array data)
        {
            // Pins the array so native code can write into it at a fixed address.
            return GCHandle.Alloc(data, GCHandleType.Pinned).AddrOfPinnedObject();
        }

        // Hands each load to take, then finishes it with ids 1, 2, 3 ... in their order, until an Update brings none.
        public static void Stream(Runtime.Runtime runtime, Action<AssetLoad> take)
        {
            // last < id means the previous Update brought loads. Ids start at 1, so 3 loads and
            // then 1 give ids 1 to 4, and the next empty Update leaves last equal to id and stops.
            for (int id = 0, last = -1; last < id; )
            {
                last = id;
                runtime.Update();
                for (AssetLoad load = runtime.NextAssetLoad(); load != null; load = runtime.NextAssetLoad())
                {
                    if (take != null) take(load);
                    load.Finish(new AssetUserId { id = (IntPtr)(++id) });
                }
            }
        }
    }
}
