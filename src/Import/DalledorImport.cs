/*
 * Wraps a native scene importer. Value structs mirror native records, and their Default methods
 * fill them through native Init calls rather than leaving zeros. An Importer is created either
 * from an API key and name or from local paths with compute parameters. Its Scene() gives an
 * InputScene that takes meshes and textures, returning handles. Those handles are placed into
 * TextureDescriptor and Object values, which are inserted in turn. Managed arrays reach native
 * code only while NativeCopy pins them for one insert call. The Importer then reports status,
 * error text, scene id and locator.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalledor.Import
{
    // Disable warnings for missing XML comments on public members.
    #pragma warning disable 1591


    [Serializable]
    public struct SceneId
    {
        /// <summary>
        /// Five opaque uint fields that are read only by the native functions, through ToString,
        /// FromString, Invalid and IsValid.
        /// </summary>
        private readonly uint a;
        private readonly uint b;
        private readonly uint c;
        private readonly uint d;
        private readonly uint e;
        public override string ToString()
        {
            // The native call writes the text into the builder's buffer, so its capacity of 41
            // limits how many characters it can receive.
            StringBuilder s = new StringBuilder(41);
            NativeMethods.DalledorSceneIdToString(this, s);
            return s.ToString();
        }
        public static SceneId FromString(string str) { return NativeMethods.DalledorSceneIdFromString(str); }
        public static SceneId Invalid() { return NativeMethods.DalledorSceneIdInvalid(); }
        public bool IsValid() { return NativeMethods.DalledorSceneIdIsValid(this); }
    }

    [Serializable]
    public struct MeshHandle
    {
        private int opaque;
        public static MeshHandle Invalid() { return NativeMethods.DalledorMeshHandleInvalid(); }
    }

    [Serializable]
    public struct TextureHandle
    {
        private int opaque;
        public static TextureHandle Invalid() { return NativeMethods.DalledorTextureHandleInvalid(); }
    }

    [Serializable]
    public struct Mesh
    {
        public IntPtr vertices;
        public IntPtr normals;
        public IntPtr tangents;
        public IntPtr texCoords;
        public IntPtr colors;
        public IntPtr indices;
        public IntPtr triangleFlags;
        public UInt32 vertexCount;
        public UInt32 triangleCount;
        /// <summary>
        /// Starting from a new value and then calling the native Init means the fields the caller
        /// leaves alone keep native defaults. The other Default methods in this file follow the
        /// same pattern.
        /// </summary>
        public static Mesh Default() { Mesh m = new Mesh(); NativeMethods.DalledorMeshInit(ref m); return m; }
    }

    [Serializable]
    public struct Texture
    {
        public TextureFormat format;
        public Int2 size;
        public IntPtr data;
        /// <summary>
        /// Size of data in bytes, set from the managed array length in InsertTexture.
        /// </summary>
        public UInt64 dataSize;
        public static Texture Default() { Texture t = new Texture(); NativeMethods.DalledorTextureInit(ref t); return t; }
    }

    public enum TextureFilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    [Serializable]
    public struct TextureDescriptor
    {
        public TextureType type;
        public Float2 offset;
        public Float2 tiling;
        public TextureWrapMode wrapMode;
        public TextureFilterMode filterMode;
        public ColorSpace colorSpace;
        public TextureHandle data;
        public static TextureDescriptor Default() { TextureDescriptor t = new TextureDescriptor(); NativeMethods.DalledorTextureDescriptorInit(ref t); return t; }
    }

    public enum CoordinateSystem
    {
        LocalMeter = 0,
        WGS84AngularDegree = 1,
        Undefined = 2,
    }

    public enum PointAttributeName
    {
        // Built-in point attributes
        X = 0,
        Y,
        Z,
        Intensity,
        Red,
        Green,
        Blue,
        NormalX,
        NormalY,
        NormalZ,
        Alpha,
        Classification,

        /// <summary>
        /// The built-in names take 0 (X) through 11 (Classification). User attributes start at
        /// 0x10000, well clear of that range.
        /// </summary>
        FirstUserData = 0x10000
    }

    [Serializable]
    public struct PointAttribute
    {
        public PointAttributeName name;
        public float offset;
        public float scale;
    }

    [Serializable]
    public struct PointCloud
    {
        public UInt32 numAttributes;
        public IntPtr attributes;
        public UInt64 numPoints;
        public IntPtr data;
        public CoordinateSystem coordinateSystem;
        public static PointCloud Default() { PointCloud p = new PointCloud(); NativeMethods.DalledorPointCloudInit(ref p); return p; }
    }

    /// <summary>
    /// A bit flag, so values combine with | and per-triangle flags are tested by masking.
    /// </summary>
    [Flags]
    public enum TriangleFlags
    {
        MirroredNormalMap = 1,
    }

    public enum TriangleWinding
    {
        CCW = 0,
        CW = 1,
        TwoSided = 2,
    }

    [Serializable]
    public struct Material
    {
        public IntPtr textures;
        public UInt32 textureCount;
        /// <summary>
        /// In a marshaled struct, a C# bool defaults to a 4-byte Win32 BOOL, not one byte.
        /// </summary>
        public bool transparent;
        public static Material Default() { Material t = new Material(); NativeMethods.DalledorMaterialInit(ref t); return t; }
    }

    public enum ContentProfile
    {
        Unknown = 0,
        DCC = 1,
        Scanned = 2,
    }

    [Serializable]
    public struct Object
    {
        public MeshHandle mesh;
        public Material material;
        public Float4_4 transform;
        public MatrixFormat matrixFormat;
        public TriangleWinding triangleWinding;
        public AABB bounds;
        public static Object Default() { Object o = new Object(); NativeMethods.DalledorObjectInit(ref o); return o; }
    }

    [Serializable]
    public struct SceneProperties
    {
        public float unitsToMeters;
        public ContentProfile contentProfile;
        public static SceneProperties Default() { SceneProperties s = new SceneProperties(); NativeMethods.DalledorScenePropertiesInit(ref s); return s; }
    }

    [Serializable]
    public struct GeoJson
    {
        public UInt32 size;
        public IntPtr data;
    }

    public enum InputFileType
    {
        Automatic = 0,
        DalledorRepository = 1,
        OBJ = 2,
        LAS = 3,
        XYZ = 4,
    }

    [Serializable]
    public struct FileImportParams
    {
        public int zIsUp;
        public int rightHanded;
        public IntPtr xyzFieldString;
        public Float3 lasOrigin;
        public Float3 rgbScale;
        public IntPtr utmZone;
        public static FileImportParams Default() { FileImportParams p = new FileImportParams(); NativeMethods.DalledorFileImportParamsInit(ref p); return p; }
    }

    // This opaque object represents a scene, e.g., a polygon soup with material properties,
    // to be acceleration-structure-ized.
    public class InputScene
    {
        /// <summary>
        /// Native scene pointer obtained from the Importer. This class never releases it.
        /// </summary>
        private IntPtr m_ptr;
        internal InputScene(IntPtr ptr) { m_ptr = ptr; }

        /// <summary>
        /// Lets an InputScene be passed wherever an IntPtr is expected, as the native calls in this
        /// class do with this. A null reference converts to IntPtr.Zero.
        /// </summary>
        public static implicit operator IntPtr(InputScene o)
        {
            return o == null ? IntPtr.Zero : o.m_ptr;
        }

        public enum State
        {
            Ok = 0,
            Blocked = 1,
            Error = 2,
        }
        public State GetState() { return NativeMethods.DalledorGetInputSceneState(this); }
        public MeshHandle Insert(Mesh m) { return NativeMethods.DalledorInsertMesh(this, ref m); }
        /// <summary>
        /// Pins each array and passes its address in a Mesh. Null arrays become IntPtr.Zero, except
        /// that vertices and triangles are read for Length and so must not be null. For example, 4
        /// vertices and 2 triangles give vertexCount 4 and triangleCount 2. Other array lengths are
        /// not checked against these counts. The pointers are valid only until the using blocks
        /// end, just after Insert returns.
        /// </summary>
        public MeshHandle InsertMesh(
            Float3[] vertices,
            Float3[] normals,
            Float3[] tangents,
            Float2[] texCoords,
            Float4[] colors,
            Int3[] triangles,
            TriangleFlags[] triangleFlags)
        {
            // The nested usings free the pins in reverse order once Insert has returned, or if it
            // throws.
            using (var _vertices = new NativeCopy<Float3>(vertices))
            using (var _normals = new NativeCopy<Float3>(normals))
            using (var _tangents = new NativeCopy<Float3>(tangents))
            using (var _texCoords = new NativeCopy<Float2>(texCoords))
            using (var _colors = new NativeCopy<Float4>(colors))
            using (var _triangles = new NativeCopy<Int3>(triangles))
            using (var _triangleFlags = new NativeCopy<TriangleFlags>(triangleFlags))
            {
                // Taking the defaults first keeps any native Mesh fields not assigned below at
                // their initialised values.
                Mesh m = Mesh.Default();
                m.vertices = _vertices.Data;
                m.normals= _normals.Data;
                m.tangents = _tangents.Data;
                m.texCoords = _texCoords.Data;
                m.colors = _colors.Data;
                m.indices = _triangles.Data;
                m.triangleFlags = _triangleFlags.Data;
                m.vertexCount = (UInt32)vertices.Length;
                m.triangleCount = (UInt32)triangles.Length;
                return Insert(m);
            }
        }
        public TextureHandle Insert(Texture t) { return NativeMethods.DalledorInsertTexture(this, ref t); }
        /// <summary>
        /// Pins the bytes for the single insert call. dataSize is the array length, so a 1024-byte
        /// array gives 1024. A null data array throws at data.Length.
        /// </summary>
        public TextureHandle InsertTexture(TextureFormat f, int x, int y, byte[] data)
        {
            using (var _data = new NativeCopy<byte>(data))
            {
                Texture t = Texture.Default();
                t.format = f;
                t.size = new Int2(x, y);
                t.data = _data.Data;
                t.dataSize = (UInt64)data.Length;
                return Insert(t);
            }
        }
        public void Insert(Object o) { NativeMethods.DalledorInsertObject(this, ref o); }

        /// <summary>
        /// Each column cN has 1 only in component N. Because the matrix is symmetric, it reads the
        /// same as ColumnMajor or RowMajor.
        /// </summary>
        public Float4_4 IdentityMatrix() {
            return new Float4_4{
                c0=new Float4(1,0,0,0),
                c1=new Float4(0,1,0,0),
                c2=new Float4(0,0,1,0),
                c3=new Float4(0,0,0,1)
            };
        }

        /// <summary>
        /// Builds a Material from the pinned descriptor array and embeds it by value in an Object,
        /// then inserts it. textures must not be null because its Length sets textureCount. For
        /// example, two descriptors give textureCount 2. The descriptor pointer stays pinned only
        /// until Insert returns.
        /// </summary>
        public void InsertObject(
            MeshHandle mesh,
            TriangleWinding tw,
            Float4_4 transform,
            AABB bounds,
            bool transparent,
            TextureDescriptor[] textures,
            MatrixFormat mf = MatrixFormat.ColumnMajor)
        {
            using (var _textures = new NativeCopy<TextureDescriptor>(textures))
            {
                Material m = Material.Default();
                m.textureCount = (UInt32)textures.Length;
                m.textures = _textures.Data;
                m.transparent = transparent;
                Object o = Object.Default();
                o.mesh = mesh;
                o.material = m;
                o.transform = transform;
                o.triangleWinding = tw;
                o.bounds = bounds;
                o.matrixFormat = mf;
                Insert(o);
            }
        }

        /// <summary>
        /// Pins a managed array so the garbage collector cannot move it while native code reads its
        /// address. Pinned allocation throws ArgumentException if T holds references, so T must be
        /// blittable. A null array leaves no handle.
        /// </summary>
        public class NativeCopy<T> : IDisposable where T : struct
        {
            GCHandle? handle;


            public NativeCopy(T[] data)
            {
                if (data != null) handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            }
            public void Dispose()
            {
                if (handle.HasValue) handle.Value.Free();
            }
            /// <summary>
            /// Address of element 0 while pinned, or IntPtr.Zero when constructed from null.
            /// </summary>
            public IntPtr Data { get { return handle.HasValue ? handle.Value.AddrOfPinnedObject() : IntPtr.Zero; } }
        }

        public void InsertScene(SceneId id) { NativeMethods.DalledorInsertScene(this, id); }
    }

    public class Importer : NativeObject
    {

	    [Serializable]
        public struct Settings
        {
            public int importOnly;
            public int waitForComputationFinish;
            public int append;
            /// <summary>
            /// The three int fields are filled by the native ImportSettingsInit before the caller
            /// changes them.
            /// </summary>
            public static Settings Default() { Settings s = new Settings(); NativeMethods.DalledorImportSettingsInit(ref s); return s; }
        }
        public enum Status
        {
            Done = 0,
            Running = 1,
            OutOfMemoryError = 2,
            WriteError = 3,
            PermissionError = 4,
            LaunchFailed = 5,
            LaunchAborted = 6,
            UnrecoverableError = 7,
            InputReadError = 8,
            ComputationParameterError = 9,
        }

        /// <summary>
        /// settings goes by reference to the native create call. The returned pointer becomes this
        /// object's native handle through the NativeObject base.
        /// </summary>
        public Importer(string apiKey, string name, Settings settings)
        : base(NativeMethods.DalledorCloudImporterCreate(Client.Get(), apiKey, name, ref settings))
        {
        }

        [Serializable]
        public struct LocalComputeParams
        {
            public int parallelTomes;
            public int threadsPerComputation;
            public int recompute;
            public IntPtr debugDataDir;
            public IntPtr debugger;
            public Settings settings;
            /// <summary>
            /// The embedded Settings is initialised explicitly before the native LocalComputeParams
            /// init runs on the whole struct.
            /// </summary>
            public static LocalComputeParams Default() {
                LocalComputeParams s = new LocalComputeParams();
                NativeMethods.DalledorImportSettingsInit(ref s.settings);
                NativeMethods.DalledorLocalComputeParamsInit(ref s);
                return s;
            }
        }

        /// <summary>
        /// Local variant: takes the input path and a result path, with compute parameters passed by
        /// reference.
        /// </summary>
        public Importer(string path,
                        string computationResultPath,
                        LocalComputeParams p)
        : base(NativeMethods.DalledorFileImporterCreate(Client.Get(), path, computationResultPath, ref p))
        {
        }

        /// <summary>
        /// Each call wraps the returned pointer in a new InputScene object, with nothing cached on
        /// the Importer.
        /// </summary>
        public InputScene Scene() { return new InputScene(NativeMethods.DalledorGetInputScene(this)); }
        public void ImportFromFile(InputFileType type, string path, FileImportParams p) { NativeMethods.DalledorImportFromFile(this, type, path, ref p); }
        public Status Finish(bool waitForCompletion) { return NativeMethods.DalledorImportFinish(this, waitForCompletion); }
        /// <summary>
        /// PtrToStringAnsi returns null for IntPtr.Zero. The native string is copied and not freed
        /// here.
        /// </summary>
        public string GetError() { return Marshal.PtrToStringAnsi(NativeMethods.DalledorImportGetError(this)); }
        public SceneId GetSceneId() { return NativeMethods.DalledorImportGetSceneId(this); }
        public string GetLocator() { return Marshal.PtrToStringAnsi(NativeMethods.DalledorImportGetLocator(this)); }

        public void SetSceneProperties(SceneProperties p) { NativeMethods.DalledorSetSceneProperties(this, ref p); }
        /// <summary>
        /// The overload is chosen by the argument's static type: 1.5 goes to Double, 3 to int, true
        /// to bool and "x" to string. A float such as 1f widens to the Double overload.
        /// </summary>
        public void SetComputationParameter(string name, Double value) { NativeMethods.DalledorSetComputationParameterFloat(this, name, value); }
	    public void SetComputationParameter(string name, bool value) { NativeMethods.DalledorSetComputationParameterBool(this, name, value); }
	    public void SetComputationParameter(string name, int value) { NativeMethods.DalledorSetComputationParameterInt(this, name, value); }
        public void SetComputationParameter(string name, string value) { NativeMethods.DalledorSetComputationParameterString(this, name, value); }

        public void SetComputationParametersJson(string json) { NativeMethods.DalledorSetComputationParametersJson(this, json); }
        /// <summary>
        /// Only ptr is passed to the native destroy, and ctx is not used.
        /// </summary>
        protected override void NativeDispose(IntPtr ctx, IntPtr ptr) { NativeMethods.DalledorDestroyImporter(ptr); }
    }

    #pragma warning restore 1591
}
