/*
 * Declares callback records for native memory allocation and logging, plus classes that each own a
 * native runtime object. Runtime creates Scene, View and SceneCopy wrappers around native
 * pointers. It is pumped with Update and exposes asset load and unload queues that return null
 * once empty. View streams its renderables through a reusable 64-entry buffer. Each class supplies
 * NativeDispose, which calls the matching native destroy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dalledor.Import;

namespace Dalledor
{
    /// <summary>
    /// size is IntPtr so that it is pointer-sized, like a native size type.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr AllocateCallback(IntPtr ctx, IntPtr size, string info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DeallocateCallback(IntPtr ctx, IntPtr ptr);

    /// <summary>
    /// As with every marshaled delegate, Alloc and Dealloc must stay referenced while native code
    /// may call them.
    /// </summary>
    internal struct MemoryFunctions
    {
        public IntPtr ctx;
        public AllocateCallback Alloc;
        public DeallocateCallback Dealloc;
    }

    public struct MemoryStats
    {
        public UInt64 AllocatedBytes;
        public UInt64 PeakBytes;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void LogCallback(IntPtr ctx, LogLevel level, string message);
    internal struct LoggerFunctions
    {
        public IntPtr ctx;
        public LogCallback Log;
    }

    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }

    public delegate void Logger(LogLevel l, String msg);

    namespace Runtime
    {
// Disable warnings for missing XML comments on public members.
#pragma warning disable 1591
        public class Runtime : NativeObject
        {
            /// <summary>
            /// flags defaults to 0. The native create receives Client.Get(), the environment and
            /// the flags.
            /// </summary>
            public Runtime(EnvironmentInfo env, UInt32 flags = 0)
            : base(NativeMethods.DalledorRuntimeCreate(Client.Get(), env, flags))
            {
            }
            protected override void NativeDispose(IntPtr ctx, IntPtr ptr) { NativeMethods.DalledorRuntimeDestroy(ptr); }
            /// <summary>
            /// The returned pointer is wrapped without a zero check, unlike NextAssetLoad.
            /// </summary>
            public Scene CreateScene(string apiKey, string locator) { return new Scene(NativeMethods.DalledorSceneCreate(this, apiKey, locator)); }
            public Scene CreateScenePublic(string publicLink) { return new Scene(NativeMethods.DalledorSceneCreatePublic(this, publicLink)); }

            public Scene CreateSceneLocal(string path) { return new Scene(NativeMethods.DalledorSceneCreateLocal(this, path)); }
            public View CreateView() { return new View(NativeMethods.DalledorViewCreate(this)); }
            /// <summary>
            /// Copies each string to unmanaged ANSI memory for the native structs. A null string,
            /// such as apiKey for a public link, becomes IntPtr.Zero, and FreeHGlobal on zero does
            /// nothing. The copies are freed once the SceneCopy constructor returns, so they are
            /// valid only during the native create call.
            /// </summary>
            public SceneCopy CopyScene(SceneCopy.Destination dst, SceneCopy.Source src, EnvironmentInfo env, FilterShape filter)
            {
                var cpp_dst = new SceneCopy.NativeDestination { type = dst.type, path = Marshal.StringToHGlobalAnsi(dst.urlOrPath) };
                var cpp_src = new SceneCopy.NativeSource {
                    type = src.type
                  , apiKey = Marshal.StringToHGlobalAnsi(src.apiKey)
                  , sceneLocator = Marshal.StringToHGlobalAnsi(src.locator)
                  , path = Marshal.StringToHGlobalAnsi(src.path) };
                var result = new SceneCopy(this, cpp_dst, cpp_src, env, filter);
                Marshal.FreeHGlobal(cpp_dst.path);
                Marshal.FreeHGlobal(cpp_src.apiKey);
                Marshal.FreeHGlobal(cpp_src.sceneLocator);
                Marshal.FreeHGlobal(cpp_src.path);
                return result;
            }

            public void Update() { NativeMethods.DalledorRuntimeUpdate(this); }

            /// <summary>
            /// Returns null when the native queue yields a zero pointer, so callers loop until
            /// null.
            /// </summary>
            public AssetLoad NextAssetLoad()
            {
                var p = NativeMethods.DalledorRuntimeNextAssetLoad(this);
                return p == IntPtr.Zero ? null : new AssetLoad(p);
            }
            public AssetUnload NextAssetUnload()
            {
                var p = NativeMethods.DalledorRuntimeNextAssetUnload(this);
                return p == IntPtr.Zero ? null : new AssetUnload(p);
            }

            public void GetStreamingState(ref StreamingState state)
            { NativeMethods.DalledorRuntimeGetStreamingState(this, ref state); }
        }

        public class Scene : NativeObject
        {
            internal Scene(IntPtr scene) : base(scene) { }
            protected override void NativeDispose(IntPtr ctx, IntPtr ptr) { NativeMethods.DalledorSceneDestroy(ptr); }
            public enum ConnectionStatus : uint
            {
                Connected = 0,
                Connecting,
                ConnectionError,
            };
            /// <summary>
            /// Queries native state on every read. Nothing is cached.
            /// </summary>
            public ConnectionStatus Status { get { return NativeMethods.DalledorSceneGetConnectionStatus(this); } }
            public void SetTransform(Float4_4 transform) { NativeMethods.DalledorSceneSetTransform(this, ref transform); }
            /// <summary>
            /// Fills a new SceneInfo on each read, so each caller gets its own copy.
            /// </summary>
            public SceneInfo Info { get { SceneInfo info = new SceneInfo(); NativeMethods.DalledorSceneGetInfo(this, ref info); return info; } }
            // NOTE!!! Only useful to identify identical scene pointers
            public UInt64 Id { get { return (ulong)(IntPtr)this; } }
        }

        public class SceneCopy : NativeObject
        {
            public class Destination
            {
                internal enum Type
                {
                    File = 0,
                    Directory = 1,
                    Cloud = 2,
                    FormatObj = 3,
                }
                internal Type type;
                internal string urlOrPath;

                /// <summary>
                /// Each factory stores the kind in type and the path or URL in urlOrPath, which
                /// CopyScene turns into NativeDestination.path.
                /// </summary>
                public static Destination File(string path) { return new Destination { type = Type.File, urlOrPath = path }; }
                public static Destination Directory(string path) { return new Destination { type = Type.Directory, urlOrPath = path }; }
                public static Destination Cloud(string url) { return new Destination { type = Type.Cloud, urlOrPath = url }; }
                public static Destination Obj(string path) { return new Destination { type = Type.FormatObj, urlOrPath = path }; }
            }

            public class Source
            {
                internal enum Type
                {
                    Directory = 0,
                    Cloud = 1,
                    ObjExport = 2
                }
                internal Type type;
                internal string apiKey;
                internal string locator;
                internal string path;

                public static Source Directory(string path) { return new Source { type = Type.Directory, path = path }; }
                public static Source CloudLocator(string apiKey, string sceneLocator) { return new Source { type = Type.Cloud, apiKey = apiKey, locator = sceneLocator }; }
                /// <summary>
                /// Uses the same Cloud type as CloudLocator, but apiKey is null and the link goes
                /// in locator. Native code therefore sees a zero apiKey pointer.
                /// </summary>
                public static Source CloudPublicLink(string publicLink) { return new Source { type = Type.Cloud, apiKey = null, locator = publicLink }; }
            }

            /// <summary>
            /// Native form of Destination, with the managed string replaced by a pointer to an
            /// unmanaged ANSI copy.
            /// </summary>
            internal struct NativeDestination
            {
                public Destination.Type type;
                public IntPtr path;
            }

            internal struct NativeSource
            {
                public Source.Type type;
                public IntPtr apiKey;
                public IntPtr sceneLocator;
                public IntPtr path;
            }

            /// <summary>
            /// Written only by the Status getter through ref. Read Status first, because Progress
            /// on its own holds the last fetched value.
            /// </summary>
            public float Progress;

            internal SceneCopy(Runtime runtime, NativeDestination destination, NativeSource source, EnvironmentInfo environment, FilterShape filterShape)
            : base(NativeMethods.DalledorSceneCopyCreate(runtime, ref destination, ref source, environment, filterShape))
            {
            }

            public enum CopyStatus
            {
                InProgress = 0,
                Done = 1,
                Error = 2
            };
            protected override void NativeDispose(IntPtr ctx, IntPtr ptr) { NativeMethods.DalledorSceneCopyDestroy(ptr); }
            public CopyStatus Status { get { return NativeMethods.DalledorSceneCopyGetStatus(this, ref Progress); } }
            public string Error { get { return Marshal.PtrToStringAnsi(NativeMethods.DalledorSceneCopyGetError(this)); } }
        }

        public class View : NativeObject, IEnumerable<Renderable>
        {
            /// <summary>
            /// One buffer per View, refilled by every enumeration. Two enumerations of the same
            /// View must not interleave, or one overwrites the other's batch.
            /// </summary>
            Renderable[] TmpBuf = new Renderable[64];
            internal View(IntPtr view) : base(view) { }
            protected override void NativeDispose(IntPtr ctx, IntPtr ptr) { NativeMethods.DalledorViewDestroy(ptr); }
            /// <summary>
            /// A null directionalLights array passes a count of 0, and two lights pass a count of
            /// 2.
            /// </summary>
            public void UpdateRendering(Float4_4 cameraWorldToClip, // camera transform, precalculated outside
                                        Float3 cameraPosition, // needed for LODs
                                        DepthRange cameraDepthRange = DepthRange.MinusOneToOne,
                                        MatrixFormat cameraMatrixFormat = MatrixFormat.ColumnMajor,
                                        float quality = 0.5f,
                                        Float3[] directionalLights = null)
            {
                NativeMethods.DalledorViewUpdateRendering
                      ( this
                      , ref cameraWorldToClip
                      , ref cameraPosition
                      , cameraDepthRange
                      , cameraMatrixFormat
                      , quality
                      , directionalLights
                      , directionalLights == null ? 0 : directionalLights.Length);
            }

            public void UpdateFilter(FilterShape filterShape)
            {
                NativeMethods.DalledorViewUpdateFilter(this, filterShape);
            }

            /// <summary>
            /// Iterator code, so the reset runs on the first MoveNext, not when GetEnumerator is
            /// called. Each native call fills up to 64 entries, and a zero count ends the loop. For
            /// example, 150 renderables delivered in full batches arrive as 64, 64, 22 and then 0.
            /// </summary>
            public IEnumerator<Renderable> GetEnumerator()
            {
                NativeMethods.DalledorViewResetRenderables(this);
                for (;;) {
                    int avail = NativeMethods.DalledorViewNextRenderables(this, TmpBuf, TmpBuf.Length);
                    if (avail == 0) break;
                    for (int i = 0; i < avail; i++)
                        yield return TmpBuf[i];
                }
            }
            /// <summary>
            /// The non-generic interface forwards to the generic enumerator, so both share the same
            /// batching.
            /// </summary>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }
#pragma warning restore 1591
}
