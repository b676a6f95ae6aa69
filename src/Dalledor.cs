/*
 * Declares the interop types for handing an HTTP transport and byte streams to native code through
 * C-callable delegates. HTTPFunctions gathers a userData pointer and one cdecl delegate per
 * operation. create_request returns a request pointer, and every other callback also takes a
 * request pointer. Stream structs pair a user pointer with a read or write callback.
 * Integer-backed enums carry transfer state, header lookup results, HTTP methods and texture,
 * culling, depth and matrix options across the boundary.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalledor
{
    /// <summary>
    /// Native code gets only function pointers for these delegates, so the managed delegate objects
    /// must stay referenced for as long as native code may call them. If the garbage collector
    /// reclaims one, the pointer it leaves behind is invalid.
    /// </summary>
    public struct HTTPFunctions
    {
        public IntPtr userData;

        public HttpCreateRequest create_request;
        public HttpDestroyRequest destroy_request;

        // user data
        public HttpSetUploadData set_upload_data;

        // user stream input and output
        public HttpSetUploadStream  set_upload_stream;
        public HttpSetDownloadStream set_download_stream;

        // headers
        public HttpSetHeader set_header;
        // sets the authorization header
        public HttpSetAuthorization set_auth;

        // transfer entry points
        public HttpStartTransfer start_transfer;

        // transfer status information
        public HttpReadStatus read_status;
        public HttpReadHeader read_header;
    }
    
    /// <summary>
    /// Cdecl makes the marshaled pointer follow the C calling convention that native callers use. A
    /// mismatch corrupts the stack on 32-bit x86.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr HttpCreateRequest([In] IntPtr ctx, [In] string url, [In] int method);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void HttpDestroyRequest(IntPtr ctx, IntPtr req);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void HttpSetUploadData([In] IntPtr ctx, [In] IntPtr req, [In] IntPtr data, [In] uint size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void HttpSetUploadStream([In] IntPtr ctx, [In] IntPtr req, [In] ref InputStream stream);

    /// <summary>
    /// The stream struct is passed by reference, so native code receives the address of a marshaled
    /// copy holding the user pointer and the write callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void HttpSetDownloadStream([In] IntPtr ctx, [In] IntPtr req, [In] ref OutputStream stream);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void HttpSetHeader([In] IntPtr ctx, [In] IntPtr req, [In] string name, [In] string value);
    
    
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void HttpSetAuthorization([In] IntPtr ctx, [In] IntPtr req, [In] string auth);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void HttpStartTransfer([In] IntPtr ctx, [In] IntPtr req);

    /**
     *
     * check http status, returns enum HttpTransferStatus
     */
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int HttpReadStatus([In] IntPtr ctx, [In] IntPtr req, ref HttpTransferInfo info);

    /**
     *
     * header will contain the full name before being called.  The function will
     * set the header_length param to the actual length needed to return the data.  If it is
     * more than the available space, then the function will return Header_BufferTooSmall.
     * Call again with the correct buffer length.  This can be called before Transfer has
     * completed.  If Transfer has not completed and the header is not found, then
     * it will return TransferNotComplete.
     */
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int HttpReadHeader( [In] IntPtr ctx
                                  , [In] IntPtr req
                                  , [In] string header
                                  , [In] uint maxLength
                                  , [In] IntPtr out_header
                                  , [Out] out uint bytesWritten);

    /// <summary>
    /// Filled by the read_status callback through its ref parameter.
    /// </summary>
    public struct HttpTransferInfo
    {
        public int responseCode;
        public int bytesReceived;
        public int bytesSent;
    }

    /// <summary>
    /// Only the first value is explicit, so the rest follow as 1, 2 and 3. These numbers must match
    /// the ints returned by read_header.
    /// </summary>
    public enum HttpHeaderError
    {
        Header_Found = 0,
        Header_NotFound,
        Header_TransferNotComplete,
        Header_BufferTooSmall
    }

    public enum HttpTransferStatus
    {
        Transfer_Inactive = 0,
        Transfer_Active,
        Transfer_Complete,
        Transfer_Error
    }

    /// <summary>
    /// Passed as the int method argument of create_request, so the explicit numbers are the
    /// contract.
    /// </summary>
    public enum HTTPMethod
    {
        Get = 0,
        Post = 1,
        Put = 2,
        Delete = 3
    }

    /// <summary>
    /// Sequential layout keeps the user pointer first and the callback second, in the order native
    /// code reads them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InputStream
    {
        public IntPtr UserData;
        public StreamRead Stream;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OutputStream
    {
        public IntPtr UserData;
        public StreamWrite Stream;
    }

    /// <summary>
    /// SizeParamIndex = 2 tells the marshaler that size gives the array length. [In, Out] copies
    /// the bytes the callback writes into contents back to the native buffer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int StreamRead(IntPtr userptr, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] contents, uint size);

    /// <summary>
    /// With [In] only, data flows from native memory into the managed array, and changes the
    /// callback makes are not copied back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int StreamWrite(IntPtr userptr, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] contents, uint size);

    /// <summary>
    /// Only RGBA32 has an explicit value, so each name's number is its position. Inserting or
    /// reordering names shifts every later value sent to native code.
    /// </summary>
    public enum TextureFormat
    {
        RGBA32 = 0,
        RGB24,
        BC1,
        BC3,
        BC4,
        BC5,
        ETC1_RGB,
        RGBA_FLOAT32,
        UNC1,
        JPEG,
        PNG,
        BMP,
        PSD,
        TGA,
        GIF,
        HDR,
        PIC,
        PNM,
        ASTC_4X4,
        ASTC_5X4,
        ASTC_5X5,
        ASTC_6X5,
        ASTC_6X6,
        ASTC_8X5,
        ASTC_8X6,
        ASTC_10X5,
        ASTC_10X6,
        ASTC_8X8,
        ASTC_10X8,
        ASTC_10X10,
        ASTC_12X10,
        ASTC_12X12,
        ARGB32,
        R8,
        PVRTC1_RGB4,
        PVRTC1_RGBA4,
        UINT8,
        UINT16,
        UINT32,
        RGB565,
        RG8,
        RG16F,
        OPENEXR,
        RGBA_FLOAT16,
        RGB_FLOAT16,
        RGB_FLOAT32
    }

    public enum ColorSpace
    {
        Linear = 0,
        SRGB = 1
    }

    public enum TextureType
    {
        Diffuse = 0,
        Normal = 1,
        Specular = 2,
        MetaIndex = 3,
    }

    public enum CullingMode
    {
        OcclusionCulling = 0,
        FrustumCulling = 1,
        None = 2,
    }

    public enum DepthRange
    {
        ZeroToOne = 0,
        MinusOneToOne = 1,
    }

    public enum MatrixFormat
    {
        ColumnMajor = 0,
        RowMajor = 1,
    }
}
