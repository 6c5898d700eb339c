/*
 * Owns two unmanaged buffers that Dispose frees with Marshal.FreeHGlobal. The pointers are zeroed
 * after freeing, so a second Dispose does nothing. IsValid checks only the path buffer and its
 * count.
 */
using System;
using System.Runtime.InteropServices;

namespace Welraro.ProjectorTool
{
    internal sealed class DisplayConfigState : IDisposable
    {
        internal IntPtr PathArray;
        internal IntPtr ModeArray;
        internal uint PathCount;
        internal uint ModeCount;
        public bool IsValid { get { return PathArray != IntPtr.Zero && PathCount != 0; } }
        public void Dispose()
        {
            if (PathArray != IntPtr.Zero) { Marshal.FreeHGlobal(PathArray); PathArray = IntPtr.Zero; }
            if (ModeArray != IntPtr.Zero) { Marshal.FreeHGlobal(ModeArray); ModeArray = IntPtr.Zero; }
        }
    }
}
