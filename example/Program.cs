/*
 * Imports the file args[0] into a scene directory under args[1] and exits with 1 if that fails,
 * then opens the scene in a runtime. It streams assets in until a pass brings none, fits a camera
 * to the scene bounds, prints the renderables it sees, copies the scene to OBJ and prints memory
 * use.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Dalledor;
using Dalledor.Import;
using Dalledor.Runtime;

// Imports an OBJ file, streams the scene in, lists what a camera sees and copies the scene to OBJ.
class Program
{
    static int Main(string[] args)
    {
        string scenePath = Path.Combine(args[1], "scene"), copyPath = Path.Combine(args[1], "copy.obj");
        Client.Logger = delegate(LogLevel level, string message) { Console.WriteLine(level + ": " + message); };
        // The importer writes its result to scenePath, which the runtime below opens, so the
        // import must end before that.
        using (var importer = new Importer(Path.Combine(args[1], "input"), scenePath, Importer.LocalComputeParams.Default()))
        {
            importer.ImportFromFile(InputFileType.Automatic, args[0], FileImportParams.Default());
            var status = importer.Finish(true);
            Console.WriteLine("import " + status + ": " + (status == Importer.Status.Done ? importer.GetSceneId().ToString() : importer.GetError()));
            if (status != Importer.Status.Done) return 1;
        }
        using (var runtime = new Runtime(new EnvironmentInfo { textureSupport = TextureSupportFlags.All }))
        using (var scene = runtime.CreateSceneLocal(scenePath))
        using (var view = runtime.CreateView())
        {
            // Stops after a pass in which no asset arrived: each load bumps id, so last < id holds
            // only if that pass loaded something.
            for (int id = 0, last = -1; last < id; )
            {
                last = id;
                runtime.Update();
                for (var load = runtime.NextAssetLoad(); load != null; load = runtime.NextAssetLoad())
                {
                    // The engine's own buffer: texels, or positions then 32-bit indices.
                    var mesh = load.Type == AssetType.Mesh ? load.MeshInfo : new MeshInfo();
                    // Positions take 12 bytes (three floats) per vertex and indices take 4 each,
                    // so a mesh with 100 vertices and 300 indices needs 1200 + 1200 = 2400 bytes.
                    uint size = load.Type == AssetType.Texture ? load.TextureInfo.dataByteSize : mesh.vertexCount * 12 + mesh.indexCount * 4;
                    IntPtr buffer = Marshal.AllocHGlobal((int)size + 1);
                    var attributes = new ElementBuffer[(int)VertexAttribute.Last];
                    attributes[(int)VertexAttribute.Position] = new ElementBuffer { ptr = buffer, elementCapacity = mesh.vertexCount, elementByteSize = 12 };
                    if (load.Type == AssetType.Texture)
                        load.GetTextureData(new ByteBuffer { ptr = buffer, byteSize = size });
                    // The index buffer starts right after the positions, at byte vertexCount * 12
                    // of the same allocation.
                    if (load.Type == AssetType.Mesh)
                        load.GetMeshData(attributes, new ElementBuffer { ptr = buffer + (int)mesh.vertexCount * 12, elementCapacity = mesh.indexCount, elementByteSize = 4 });
                    // User ids count up from 1 in load order, and bumping id here is what keeps
                    // the outer loop going.
                    load.Finish(new AssetUserId { id = (IntPtr)(++id) });
                    Console.WriteLine("loaded " + load.Type + " " + id + ": " + size + " bytes");
                    Marshal.FreeHGlobal(buffer);
                }
            }
            // A camera that scales the scene's bounds into the clip volume.
            AABB b = scene.Info.Bounds;
            // s maps the longest side of the box to 2, and the 1e-6 keeps it finite for a flat or
            // point-sized scene. For bounds (0,0,0) to (4,2,1), s is about 0.5, the centre
            // (2,1,0.5) goes to the origin, and x spans -1 to 1.
            float s = 2 / (Math.Max(b.max.x - b.min.x, Math.Max(b.max.y - b.min.y, b.max.z - b.min.z)) + 1e-6f);
            view.UpdateRendering(new Float4_4 { c0 = new Float4(s, 0, 0, 0), c1 = new Float4(0, s, 0, 0), c2 = new Float4(0, 0, s, 0),
                c3 = new Float4(-(b.min.x + b.max.x) * s / 2, -(b.min.y + b.max.y) * s / 2, -(b.min.z + b.max.z) * s / 2, 1) }, new Float3());
            foreach (Renderable r in view)
                Console.WriteLine("renderable: mesh " + r.mesh.id + ", material " + r.material.id);
            // Copies from the scene directory on disk, with no filter shape.
            using (var copy = runtime.CopyScene(SceneCopy.Destination.Obj(copyPath), SceneCopy.Source.Directory(scenePath), new EnvironmentInfo(), null))
                Console.WriteLine("copy to " + copyPath + ": " + copy.Status + " " + copy.Error);
            Console.WriteLine("memory: " + Client.MemoryStats.AllocatedBytes + " bytes, peak " + Client.MemoryStats.PeakBytes);
        }
        return 0;
    }
}
