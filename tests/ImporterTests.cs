using System.IO;
using Dalledor.Import;
using Xunit;

namespace Dalledor.Tests
{
    public class ImporterTests
    {
        [Fact]
        public void LocalImportWritesTheSceneWithAValidId()
        {
            string dir = Scenes.TempDir();
            using (Importer importer = Scenes.LocalImporter(dir))
            {
                InputScene scene = importer.Scene();
                MeshHandle square = Scenes.InsertSquare(scene);
                MeshHandle other = Scenes.InsertSquare(scene);
                TextureHandle texture = scene.InsertTexture(TextureFormat.RGBA32, 1, 1, new byte[] { 1, 2, 3, 4 });
                Scenes.InsertObject(scene, square, 0, texture);
                Scenes.InsertObject(scene, other, 2, null);
                SceneProperties properties = SceneProperties.Default();
                properties.unitsToMeters = 0.01f;
                importer.SetSceneProperties(properties);
                importer.SetComputationParameter("smallestHole", 0.5);
                importer.SetComputationParametersJson("{ \"tag\": [1, \"two\", true] }");

                Assert.Equal(InputScene.State.Ok, scene.GetState());
                Assert.Equal(Importer.Status.Done, importer.Finish(true));
                Assert.True(importer.GetSceneId().IsValid());
                Assert.Null(importer.GetError());
            }
            Assert.True(File.Exists(Path.Combine(dir, "scene", "scene.dalledor")));
        }

        [Fact]
        public void ImportErrorsAnswerAtFinishWithTheirMessage()
        {
            string dir = Scenes.TempDir();
            File.WriteAllText(Path.Combine(dir, "file"), "");
            using (Importer importer = new Importer(dir, Path.Combine(dir, "file", "scene"), Importer.LocalComputeParams.Default()))
            {
                importer.Scene().InsertObject(MeshHandle.Invalid(), TriangleWinding.CCW, importer.Scene().IdentityMatrix(), new AABB(), false, new TextureDescriptor[0]);
                Assert.Equal(InputScene.State.Error, importer.Scene().GetState());
                Assert.Equal(Importer.Status.WriteError, importer.Finish(true));
                Assert.Contains(Path.Combine(dir, "file", "scene"), importer.GetError());
                Assert.False(importer.GetSceneId().IsValid());
            }
            using (Importer importer = Scenes.LocalImporter(dir))
            {
                importer.SetComputationParametersJson("{ \"a\": 1, }");
                Assert.Equal(Importer.Status.ComputationParameterError, importer.Finish(true));
            }
            using (Importer importer = Scenes.LocalImporter(dir))
            {
                importer.ImportFromFile(InputFileType.LAS, Path.Combine(dir, "points.las"), FileImportParams.Default());
                Assert.Equal(Importer.Status.InputReadError, importer.Finish(true));
                Assert.Contains("LAS", importer.GetError());
            }
        }
    }
}
