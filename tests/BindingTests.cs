/*
 * Tests the bindings against small scenes built by the Scenes helpers. The importer tests cover
 * scene id text, default values and the errors that Finish reports. The runtime tests cover
 * streamed loads and unloads, view culling and filtering, scene copies, refused cloud calls and
 * memory accounting. Client's Logger and memory stats are static and shared by every test, and the
 * assembly setting in Scenes runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalledor.Import;
using Dalledor.Runtime;
using Xunit;

namespace Dalledor.Tests
{
    public class ImporterTests
    {
        [Fact]
        public void SceneIdTextRoundTripsAndDefaultsComeFilled()
        {
            const string text = "0123456789abcdef0123456789abcdef01234567";
            Assert.Equal(text, SceneId.FromString(text).ToString());
            Assert.True(SceneId.FromString(text).IsValid());
            // Replacing each 'f' with 'x' puts characters that are not hex digits into the text,
            // which IsValid rejects.
            Assert.False(SceneId.FromString(text.Replace('f', 'x')).IsValid());
            Assert.False(SceneId.Invalid().IsValid());
            // The default transform equals Matrix with scale 1 and no offset, which is the
            // identity.
            Assert.Equal(Scenes.Matrix(1, 0, 0), Import.Object.Default().transform);
            Assert.Equal(new Float2(1, 1), TextureDescriptor.Default().tiling);
        }

        [Fact]
        public void LocalImportWritesTheScene()
        {
            Assert.True(File.Exists(Scenes.Import(Scenes.TempDir(), 2) + "/scene.dalledor"));
        }

        [Fact]
        public void ImportErrorsAnswerAtFinishWithTheirMessage()
        {
            // A plain file named "file" sits where a folder is needed, so the output path
            // dir/file/scene cannot be created.
            string dir = Scenes.TempDir(), blocked = dir + "/file/scene";
            File.WriteAllText(dir + "/file", "");
            using (var importer = new Importer(dir, blocked, Importer.LocalComputeParams.Default()))
            {
                // With an invalid mesh handle the scene turns to Error, yet Finish reports
                // WriteError and names the blocked path.
                importer.Scene().InsertObject(MeshHandle.Invalid(), TriangleWinding.CCW, Scenes.Matrix(1, 0, 0), new AABB(), false, new TextureDescriptor[0]);
                Assert.Equal(InputScene.State.Error, importer.Scene().GetState());
                Assert.Equal(Importer.Status.WriteError, importer.Finish(true));
                Assert.Contains(blocked, importer.GetError());
            }
            using (var importer = Scenes.LocalImporter(dir))
            {
                // The trailing comma makes this invalid JSON.
                importer.SetComputationParametersJson("{ \"a\": 1, }");
                Assert.Equal(Importer.Status.ComputationParameterError, importer.Finish(true));
            }
            using (var importer = Scenes.LocalImporter(dir))
            {
                importer.ImportFromFile(InputFileType.LAS, "points.las", FileImportParams.Default());
                Assert.Equal(Importer.Status.InputReadError, importer.Finish(true));
                Assert.Contains("LAS", importer.GetError());
            }
        }
    }

    public class RuntimeTests
    {
        [Fact]
        public void StreamsTextureMaterialMeshAndUnloadsThemWithTheScene()
        {
            string dir = Scenes.TempDir(), loads = "", unloads = "";
            var pixels = new byte[4];
            var indices = new ushort[6];
            var state = new StreamingState();
            using (var runtime = new Runtime.Runtime(new EnvironmentInfo()))
            {
                // dir holds no imported scene yet; Import then fills dir/scene with one square
                // whose bounds reach x = 1.
                Assert.Equal(Scene.ConnectionStatus.ConnectionError, runtime.CreateSceneLocal(dir).Status);
                Scene scene = runtime.CreateSceneLocal(Scenes.Import(dir, 1));
                Assert.Equal(1, scene.Info.Bounds.max.x);
                Scenes.Stream(runtime, delegate(AssetLoad load)
                {
                    loads += load.Type + " ";
                    if (load.Type == AssetType.Texture)
                        load.GetTextureData(new ByteBuffer { ptr = Scenes.Pin(pixels), byteSize = load.TextureInfo.dataByteSize });
                    if (load.Type == AssetType.Material)
                        loads += load.MaterialInfo.diffuseTexture.id + " ";
                    if (load.Type == AssetType.Mesh)
                        load.GetMeshData(new ElementBuffer[4], new ElementBuffer { ptr = Scenes.Pin(indices), elementCapacity = load.MeshInfo.indexCount, elementByteSize = 2 });
                });
                runtime.GetStreamingState(ref state);
                scene.Dispose();
                // Each unload is finished before the next one is fetched, until none is left.
                for (var unload = runtime.NextAssetUnload(); unload != null; unload.Finish(), unload = runtime.NextAssetUnload())
                    unloads += unload.UserId.id;
            }
            Assert.Equal("Texture Material 1 Mesh ", loads);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, pixels);
            Assert.Equal(new ushort[] { 0, 1, 2, 0, 2, 3 }, indices);
            Assert.Equal(1, state.numResidentTilesLoaded);
            Assert.Equal("213", unloads); // material, texture, mesh
        }

        [Fact]
        public void ViewListsTheLoadedObjectsThatCameraAndFilterKeep()
        {
            using (var runtime = new Runtime.Runtime(new EnvironmentInfo()))
            using (var scene = runtime.CreateSceneLocal(Scenes.Import(Scenes.TempDir(), 2)))
            using (var view = runtime.CreateView())
            {
                // The scene moves up 10 in y, so the second object, at x = 3, ends with the
                // translation (3, 10, 0, 1).
                scene.SetTransform(Scenes.Matrix(1, 0, 10));
                Scenes.Stream(runtime, null); // texture 1, material 2, mesh 3, material 4
                Assert.Equal(new[] { "3 2", "3 4" }, view.Select(r => r.mesh.id + " " + r.material.id));
                Assert.Equal(new Float4(3, 10, 0, 1), view.Last().transform.c3);
                // With the unit matrix as camera, neither object is kept. The sphere then covers
                // only the second square, which spans x 3 to 4 and y 10 to 11, and leaves out the
                // first one, which spans x 0 to 1.
                view.UpdateRendering(Scenes.Matrix(1, 0, 0), new Float3());
                Assert.Empty(view);
                view.UpdateRendering(Scenes.Matrix(0.05f, 0, 0), new Float3(), DepthRange.ZeroToOne);
                view.UpdateFilter(new FilterShape { type = FilterShapeType.Sphere, center = new Float3(3.5f, 10.5f, 0), radius = 1 });
                Assert.Equal(4, (int)view.Single().material.id);
            }
        }

        [Fact]
        public void CopiesHoldWhatTheFilterKeeps()
        {
            string dir = Scenes.TempDir(), source = Scenes.Import(dir, 2), obj = dir + "/copy.obj";
            // The cylinder is upright and endless, so y = 100 does not matter; radius 1 around x
            // 3.5 holds only the second square.
            var aroundSecond = new FilterShape { type = FilterShapeType.Cylinder, center = new Float3(3.5f, 100, 0), radius = 1 };
            using (var runtime = new Runtime.Runtime(new EnvironmentInfo()))
            {
                using (var copy = runtime.CopyScene(SceneCopy.Destination.Obj(obj), SceneCopy.Source.Directory(source), new EnvironmentInfo(), aroundSecond))
                    Assert.Equal(1, copy.Status == SceneCopy.CopyStatus.Done ? copy.Progress : 0);
                // Lines starting with 'o' are dropped, leaving the second square's corners and its
                // two triangles, indexed from 1 as OBJ requires.
                Assert.Equal(new[] { "v 3 0 0", "v 4 0 0", "v 4 1 0", "v 3 1 0", "f 1 2 3", "f 1 3 4" }, File.ReadAllLines(obj).Where(l => l[0] != 'o'));
                runtime.CopyScene(SceneCopy.Destination.Directory(dir + "/copy"), SceneCopy.Source.Directory(source), new EnvironmentInfo(), null).Dispose();
                Assert.Equal(Scene.ConnectionStatus.Connected, runtime.CreateSceneLocal(dir + "/copy").Status);
                using (var copy = runtime.CopyScene(SceneCopy.Destination.File(obj), SceneCopy.Source.Directory(dir + "/missing"), new EnvironmentInfo(), null))
                    Assert.Contains("missing", copy.Status == SceneCopy.CopyStatus.Error ? copy.Error : "");
            }
        }

        [Fact]
        public void CloudCallsAreRefusedAndLogged()
        {
            var errors = new List<string>();
            // Logger is static, so it is reset afterwards to keep later tests out of this list.
            Client.Logger = delegate(LogLevel level, string message) { if (level == LogLevel.Error) errors.Add(message); };
            using (var importer = new Importer("any key", "name", Importer.Settings.Default()))
            using (var runtime = new Runtime.Runtime(new EnvironmentInfo()))
            {
                Assert.Equal(Importer.Status.PermissionError, importer.Finish(true));
                Assert.Contains("API key", importer.GetError());
                Assert.Equal(Scene.ConnectionStatus.ConnectionError, runtime.CreateScene("any key", "locator").Status);
            }
            Client.Logger = null;
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void MemoryStatsFollowWhatIsOpen()
        {
            string dir = Scenes.TempDir(), scenePath = Scenes.Import(dir, 1);
            // This reading comes after the importer used by Import has been disposed. Opening an
            // importer, a runtime and a streamed scene must raise the count, and disposing all
            // three must bring it back to exactly this value.
            ulong before = Client.MemoryStats.AllocatedBytes;
            var importer = Scenes.LocalImporter(dir);
            var runtime = new Runtime.Runtime(new EnvironmentInfo());
            var scene = runtime.CreateSceneLocal(scenePath);
            Scenes.Stream(runtime, null);
            ulong open = Client.MemoryStats.AllocatedBytes;
            scene.Dispose();
            runtime.Dispose();
            importer.Dispose();
            Assert.True(open > before);
            Assert.Equal(before, Client.MemoryStats.AllocatedBytes);
            Assert.True(Client.MemoryStats.PeakBytes >= open);
        }
    }
}
