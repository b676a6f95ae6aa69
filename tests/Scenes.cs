using System;
using System.IO;
using Dalledor.Import;
using Dalledor.Runtime;

namespace Dalledor.Tests
{
    // Builds the small scenes that the tests import.
    static class Scenes
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dalledor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Importer LocalImporter(string dir)
        {
            return new Importer(Path.Combine(dir, "input"), Path.Combine(dir, "scene"), Importer.LocalComputeParams.Default());
        }

        public static AssetUserId Id(int id)
        {
            return new AssetUserId { id = (IntPtr)id };
        }

        // A unit square of two triangles in the xy plane.
        public static MeshHandle InsertSquare(InputScene scene)
        {
            return scene.InsertMesh(
                new[] { new Float3(0, 0, 0), new Float3(1, 0, 0), new Float3(1, 1, 0), new Float3(0, 1, 0) },
                null, null,
                new[] { new Float2(0, 0), new Float2(1, 0), new Float2(1, 1), new Float2(0, 1) },
                null,
                new[] { new Int3(0, 1, 2), new Int3(0, 2, 3) },
                null);
        }

        // An object of the mesh moved by (x, 0, 0), with the texture as its diffuse map when it is given.
        public static void InsertObject(InputScene scene, MeshHandle mesh, float x, TextureHandle? texture)
        {
            TextureDescriptor diffuse = TextureDescriptor.Default();
            diffuse.data = texture.GetValueOrDefault();
            Float4_4 transform = scene.IdentityMatrix();
            transform.c3 = new Float4(x, 0, 0, 1);
            AABB bounds = new AABB { min = new Float3(x, 0, 0), max = new Float3(x + 1, 1, 0) };
            scene.InsertObject(mesh, TriangleWinding.CCW, transform, bounds, false,
                texture.HasValue ? new[] { diffuse } : new TextureDescriptor[0]);
        }
    }
}
