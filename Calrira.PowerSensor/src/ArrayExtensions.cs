/*
 * Copies a value into a new byte array of its marshaled size by pinning the array, marshaling the
 * value into it, then unpinning it.
 */
using System;
using System.Runtime.InteropServices;

namespace Calrira.PowerSensor
{
    public static class ArrayExtensions
    {
        public static byte[] ToByteArray<T>(this T data)
        {
            byte[] bytes = new byte[Marshal.SizeOf(data)];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            IntPtr ptr = handle.AddrOfPinnedObject();
            Marshal.StructureToPtr(data, ptr, true);
            handle.Free();
            return bytes;
        }
    }
}
