using Dalledor;
using Dalledor.Import;
using Xunit;

// The stand-in native library is not thread-safe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalledor.Tests
{
    public class ImportTypesTests
    {
        [Fact]
        public void SceneIdTextRoundTripsAndDefaultsComeFilled()
        {
            const string text = "0123456789abcdef0123456789abcdef01234567";
            SceneId id = SceneId.FromString(text);
            Assert.True(id.IsValid());
            Assert.Equal(text, id.ToString());
            Assert.False(SceneId.FromString("0123456789abcdef").IsValid());
            Assert.False(SceneId.FromString("0123456789abcdef0123456789abcdef0123456x").IsValid());
            Assert.False(SceneId.Invalid().IsValid());

            Assert.Equal(0u, Mesh.Default().vertexCount);
            Object o = Object.Default();
            Assert.Equal(new Float4(1, 0, 0, 0), o.transform.c0);
            Assert.Equal(new Float4(0, 0, 0, 1), o.transform.c3);
            Assert.Equal(MeshHandle.Invalid(), o.mesh);
            TextureDescriptor t = TextureDescriptor.Default();
            Assert.Equal(new Float2(1, 1), t.tiling);
            Assert.Equal(TextureHandle.Invalid(), t.data);
        }
    }
}
