using System;

namespace Dalledor
{
    // A handle of the native library, released once by Dispose.
    public abstract class NativeObject : IDisposable
    {
        private IntPtr m_ptr;

        protected NativeObject(IntPtr ptr) { m_ptr = ptr; }

        // ctx is the client handle.
        protected abstract void NativeDispose(IntPtr ctx, IntPtr ptr);

        public void Dispose()
        {
            if (m_ptr == IntPtr.Zero) return;
            NativeDispose(Client.Get(), m_ptr);
            m_ptr = IntPtr.Zero;
        }

        public static implicit operator IntPtr(NativeObject o)
        {
            return o == null ? IntPtr.Zero : o.m_ptr;
        }
    }
}
