using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace HSUtils
{
    /// <summary> Converts and manages unmanaged memory handed to and from native libraries. </summary>
    public static class UnmanagedMemoryUtils
    {
        /// <summary> Reads a C array of ptrArraySize char* entries into a list of strings. </summary>
        public static CommonReturnCode IntPtrOfCPtrPtrToStringArray(IntPtr cPtrPtr, int ptrArraySize, out List<string> outStrings)
        {
            outStrings = null;

            if ((cPtrPtr == IntPtr.Zero) || (ptrArraySize <= 0))
            {
                return (CommonReturnCode.InvalidArgs);
            }

            List<string> strings = new List<string>(ptrArraySize);

            for (int i = 0; i < ptrArraySize; i++)
            {
                strings.Add(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(cPtrPtr, i * IntPtr.Size)));
            }

            outStrings = strings;
            return (CommonReturnCode.Success);
        }

        public static IntPtr AllocateMemory(int size)
        {
            return (Marshal.AllocHGlobal(size));
        }

        public static void FreeMemory(ref IntPtr memoryPtr)
        {
            if (memoryPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memoryPtr);
                memoryPtr = IntPtr.Zero;
            }
        }
    }
}
