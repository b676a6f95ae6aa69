/*
 * Declares the flat C entry points of the native library that the managed wrappers call. Handles
 * cross as IntPtr, and most Create calls have a matching Destroy. Structs that the library fills
 * or reads are passed by ref, and the *Init calls set their defaults. The runtime side works as
 * queues: Update, then drain NextAssetLoad and NextAssetUnload.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Dalledor.Import;
using Dalledor.Runtime;
using Object = Dalledor.Import.Object;

namespace Dalledor
{
    // The calls into the native Dalledor library (libDalledor.so).
    internal static class NativeMethods
    {
        /// <summary>
        /// The runtime resolves this name per platform, for example libDalledor.so on Linux or
        /// Dalledor.dll on Windows.
        /// </summary>
        private const string Lib = "Dalledor";

        /// <summary>
        /// The client takes tables of memory and logging callbacks, and its handle is what
        /// importers and the runtime are created under.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr DalledorClientCreate(ref MemoryFunctions memory, ref LoggerFunctions logger);

        /// <summary>
        /// The native side writes text into the StringBuilder's buffer, so the caller must give it
        /// enough capacity first.
        /// </summary>
        [DllImport(Lib)] public static extern void DalledorSceneIdToString(SceneId id, StringBuilder str);
        [DllImport(Lib)] public static extern SceneId DalledorSceneIdFromString(string str);
        /// <summary>
        /// Invalid ids and handles come from the library, not from a managed default value.
        /// </summary>
        [DllImport(Lib)] public static extern SceneId DalledorSceneIdInvalid();
        [DllImport(Lib)] public static extern bool DalledorSceneIdIsValid(SceneId id);
        [DllImport(Lib)] public static extern MeshHandle DalledorMeshHandleInvalid();
        [DllImport(Lib)] public static extern TextureHandle DalledorTextureHandleInvalid();

        /// <summary>
        /// Each *Init fills the passed struct in place with the library's defaults, and ref lets it
        /// write into the managed value.
        /// </summary>
        [DllImport(Lib)] public static extern void DalledorMeshInit(ref Mesh m);
        [DllImport(Lib)] public static extern void DalledorTextureInit(ref Texture t);
        [DllImport(Lib)] public static extern void DalledorTextureDescriptorInit(ref TextureDescriptor t);
        [DllImport(Lib)] public static extern void DalledorPointCloudInit(ref PointCloud p);
        [DllImport(Lib)] public static extern void DalledorMaterialInit(ref Material m);
        [DllImport(Lib)] public static extern void DalledorObjectInit(ref Object o);
        [DllImport(Lib)] public static extern void DalledorScenePropertiesInit(ref SceneProperties s);
        [DllImport(Lib)] public static extern void DalledorFileImportParamsInit(ref FileImportParams p);
        [DllImport(Lib)] public static extern void DalledorImportSettingsInit(ref Importer.Settings s);
        [DllImport(Lib)] public static extern void DalledorLocalComputeParamsInit(ref Importer.LocalComputeParams p);

        /// <summary>
        /// These take the input scene handle from DalledorGetInputScene, not the importer itself.
        /// </summary>
        [DllImport(Lib)] public static extern InputScene.State DalledorGetInputSceneState(IntPtr scene);
        /// <summary>
        /// Mesh and texture inserts return a handle, while object and scene inserts return nothing.
        /// </summary>
        [DllImport(Lib)] public static extern MeshHandle DalledorInsertMesh(IntPtr scene, ref Mesh m);
        [DllImport(Lib)] public static extern TextureHandle DalledorInsertTexture(IntPtr scene, ref Texture t);
        [DllImport(Lib)] public static extern void DalledorInsertObject(IntPtr scene, ref Object o);
        [DllImport(Lib)] public static extern void DalledorInsertScene(IntPtr scene, SceneId id);

        /// <summary>
        /// There are two ways to start an import: in the cloud with an API key and a name, or
        /// locally from files with a path and a directory for the computed result.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr DalledorCloudImporterCreate(IntPtr client, string apiKey, string name, ref Importer.Settings settings);
        [DllImport(Lib)] public static extern IntPtr DalledorFileImporterCreate(IntPtr client, string path, string computationResultPath, ref Importer.LocalComputeParams p);
        [DllImport(Lib)] public static extern void DalledorDestroyImporter(IntPtr importer);
        [DllImport(Lib)] public static extern IntPtr DalledorGetInputScene(IntPtr importer);
        [DllImport(Lib)] public static extern void DalledorImportFromFile(IntPtr importer, InputFileType type, string path, ref FileImportParams p);
        [DllImport(Lib)] public static extern Importer.Status DalledorImportFinish(IntPtr importer, bool waitForCompletion);
        /// <summary>
        /// Errors come back as a pointer to native text. Because it is an IntPtr, the marshaller
        /// does not take ownership and free it, so the caller converts it itself.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr DalledorImportGetError(IntPtr importer);
        [DllImport(Lib)] public static extern SceneId DalledorImportGetSceneId(IntPtr importer);
        [DllImport(Lib)] public static extern IntPtr DalledorImportGetLocator(IntPtr importer);
        [DllImport(Lib)] public static extern void DalledorSetSceneProperties(IntPtr importer, ref SceneProperties p);
        /// <summary>
        /// Computation parameters are set by name with one call per value type, or all at once as
        /// JSON.
        /// </summary>
        [DllImport(Lib)] public static extern void DalledorSetComputationParameterFloat(IntPtr importer, string name, double value);
        [DllImport(Lib)] public static extern void DalledorSetComputationParameterBool(IntPtr importer, string name, bool value);
        [DllImport(Lib)] public static extern void DalledorSetComputationParameterInt(IntPtr importer, string name, int value);
        [DllImport(Lib)] public static extern void DalledorSetComputationParameterString(IntPtr importer, string name, string value);
        [DllImport(Lib)] public static extern void DalledorSetComputationParametersJson(IntPtr importer, string json);

        /// <summary>
        /// EnvironmentInfo crosses by value, unlike the by-ref structs.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr DalledorRuntimeCreate(IntPtr client, EnvironmentInfo env, UInt32 flags);
        [DllImport(Lib)] public static extern void DalledorRuntimeDestroy(IntPtr runtime);
        [DllImport(Lib)] public static extern void DalledorRuntimeUpdate(IntPtr runtime);
        /// <summary>
        /// Program calls Update and then drains NextAssetLoad until its wrapper returns null.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr DalledorRuntimeNextAssetLoad(IntPtr runtime);
        [DllImport(Lib)] public static extern IntPtr DalledorRuntimeNextAssetUnload(IntPtr runtime);
        [DllImport(Lib)] public static extern void DalledorRuntimeGetStreamingState(IntPtr runtime, ref StreamingState state);

        [DllImport(Lib)] public static extern AssetType DalledorAssetLoadGetType(IntPtr load);
        [DllImport(Lib)] public static extern void DalledorAssetLoadGetTextureInfo(IntPtr load, ref TextureInfo info);
        [DllImport(Lib)] public static extern void DalledorAssetLoadGetMaterialInfo(IntPtr load, ref MaterialInfo info);
        [DllImport(Lib)] public static extern void DalledorAssetLoadGetMeshInfo(IntPtr load, ref MeshInfo info);
        /// <summary>
        /// The caller owns these buffers and the library writes into them.
        /// </summary>
        [DllImport(Lib)] public static extern void DalledorAssetLoadGetTextureData(IntPtr load, ref ByteBuffer buffer);
        /// <summary>
        /// The attribute array reaches native code as a pointer, so its length goes in count;
        /// AssetLoad passes vertexAttributes.Length.
        /// </summary>
        [DllImport(Lib)] public static extern void DalledorAssetLoadGetMeshData(IntPtr load, ElementBuffer[] vertexAttributes, int count, ref ElementBuffer indices);
        /// <summary>
        /// The user id is the caller's own value, which DalledorAssetUnloadGetUserId hands back
        /// when that asset may be released.
        /// </summary>
        [DllImport(Lib)] public static extern void DalledorAssetLoadFinish(IntPtr load, AssetUserId userId);
        [DllImport(Lib)] public static extern AssetType DalledorAssetUnloadGetType(IntPtr unload);
        [DllImport(Lib)] public static extern AssetUserId DalledorAssetUnloadGetUserId(IntPtr unload);
        [DllImport(Lib)] public static extern void DalledorAssetUnloadFinish(IntPtr unload);

        /// <summary>
        /// Scenes open from the service with an API key and locator, from a public link, or from a
        /// local directory such as an import result.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr DalledorSceneCreate(IntPtr runtime, string apiKey, string locator);
        [DllImport(Lib)] public static extern IntPtr DalledorSceneCreatePublic(IntPtr runtime, string publicLink);
        [DllImport(Lib)] public static extern IntPtr DalledorSceneCreateLocal(IntPtr runtime, string path);
        [DllImport(Lib)] public static extern void DalledorSceneDestroy(IntPtr scene);
        [DllImport(Lib)] public static extern Scene.ConnectionStatus DalledorSceneGetConnectionStatus(IntPtr scene);
        [DllImport(Lib)] public static extern void DalledorSceneSetTransform(IntPtr scene, ref Float4_4 transform);
        [DllImport(Lib)] public static extern void DalledorSceneGetInfo(IntPtr scene, ref SceneInfo info);

        /// <summary>
        /// FilterShape is a class, so it crosses as a pointer and null means no filter.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr DalledorSceneCopyCreate(IntPtr runtime, ref SceneCopy.NativeDestination destination, ref SceneCopy.NativeSource source, EnvironmentInfo env, FilterShape filter);
        [DllImport(Lib)] public static extern void DalledorSceneCopyDestroy(IntPtr copy);
        /// <summary>
        /// Copy progress comes back through the ref float alongside the status.
        /// </summary>
        [DllImport(Lib)] public static extern SceneCopy.CopyStatus DalledorSceneCopyGetStatus(IntPtr copy, ref float progress);
        [DllImport(Lib)] public static extern IntPtr DalledorSceneCopyGetError(IntPtr copy);

        [DllImport(Lib)] public static extern IntPtr DalledorViewCreate(IntPtr runtime);
        [DllImport(Lib)] public static extern void DalledorViewDestroy(IntPtr view);
        /// <summary>
        /// The lights cross as an array with an explicit count, since native code sees only a
        /// pointer.
        /// </summary>
        [DllImport(Lib)] public static extern void DalledorViewUpdateRendering(IntPtr view, ref Float4_4 cameraWorldToClip, ref Float3 cameraPosition, DepthRange depthRange, MatrixFormat matrixFormat, float quality, Float3[] directionalLights, int numDirectionalLights);
        [DllImport(Lib)] public static extern void DalledorViewUpdateFilter(IntPtr view, FilterShape filter);
        [DllImport(Lib)] public static extern void DalledorViewResetRenderables(IntPtr view);
        /// <summary>
        /// [Out] makes the marshaller copy the filled elements back into the managed array, at most
        /// capacity of them, and the int result is how many were written.
        /// </summary>
        [DllImport(Lib)] public static extern int DalledorViewNextRenderables(IntPtr view, [Out] Renderable[] renderables, int capacity);
    }
}
