using System;

namespace Dalledor
{
    /// <summary>
    /// Status of a request.
    /// </summary>
    public enum DalledorRequestStatus
    {
        /// <summary>Request operation succeeded.</summary>
        Ok = 0,
        /// <summary>The request is still in progress.</summary>
        InProgress,
        /// <summary>There was a connection error.</summary>
            ConnectionError,
        /// <summary>There was an error about the API key.</summary>
        BadKeyError,
        /// <summary>There was an error about the license expiring.</summary>
        LicenseExpiredError,
        /// <summary>There was an error about the license type not matching.</summary>
        BadLicenseTypeError,
        /// <summary>There was a read error.</summary>
        ReadError,
        /// <summary>There was an unknown error.</summary>
        UnknownError,
    }

    /// <summary>
    /// Strings are kept as raw pointers so the marshaller never takes ownership of or frees native
    /// memory. Field order must match the native struct.
    /// </summary>
    internal struct DalledorSceneDescription
    {
        public IntPtr name;
        public Int64 creationTime;

        public IntPtr locator;

        public IntPtr description;
        public IntPtr projectName;
        public IntPtr organizationName;
    }
}
