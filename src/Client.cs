/*
 * Creates the native client on the first Get and hands it two callback tables: Allocate and
 * Deallocate serve its memory from the unmanaged heap and record each block's size in m_sizes, so
 * MemoryStats can report live and peak bytes, while Log passes messages to Logger when one is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Dalledor
{
    // The native client: created once, it allocates through Marshal and logs to Logger.
    public static class Client
    {
        private static IntPtr m_client;
        // Static fields keep the delegates alive for the process.
        private static MemoryFunctions m_memory;
        private static LoggerFunctions m_logger;
        private static readonly Dictionary<IntPtr, long> m_sizes = new Dictionary<IntPtr, long>();
        private static MemoryStats m_stats;

        public static Logger Logger;

        /// <summary>
        /// Read under the same lock the callbacks take, so the struct is never seen halfway through
        /// an update.
        /// </summary>
        public static MemoryStats MemoryStats { get { lock (m_sizes) return m_stats; } }

        internal static IntPtr Get()
        {
            if (m_client == IntPtr.Zero)
            {
                m_memory = new MemoryFunctions { Alloc = Allocate, Dealloc = Deallocate };
                m_logger = new LoggerFunctions { Log = Log };
                m_client = NativeMethods.DalledorClientCreate(ref m_memory, ref m_logger);
            }
            return m_client;
        }

        private static IntPtr Allocate(IntPtr ctx, IntPtr size, string info)
        {
            IntPtr p = Marshal.AllocHGlobal(size);
            lock (m_sizes)
            {
                m_sizes[p] = (long)size;
                m_stats.AllocatedBytes += (UInt64)size;
                // Peak only grows: allocating 100 then 50 bytes gives 150 and 150, and freeing the
                // 100 leaves 50 and 150.
                m_stats.PeakBytes = Math.Max(m_stats.PeakBytes, m_stats.AllocatedBytes);
            }
            return p;
        }

        private static void Deallocate(IntPtr ctx, IntPtr ptr)
        {
            // A zero pointer returns before the size lookup and leaves the stats unchanged.
            if (ptr == IntPtr.Zero) return;
            lock (m_sizes)
            {
                m_stats.AllocatedBytes -= (UInt64)m_sizes[ptr];
                m_sizes.Remove(ptr);
            }
            Marshal.FreeHGlobal(ptr);
        }

        private static void Log(IntPtr ctx, LogLevel level, string message)
        {
            Logger logger = Logger;
            if (logger != null) logger(level, message);
        }
    }
}
