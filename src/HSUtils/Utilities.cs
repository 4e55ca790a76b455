using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace HSUtils
{
    /// <summary> Loads native libraries and maps their exports to delegates, on any platform that .NET runs on. </summary>
    public static class Utilities
    {
        /// <summary> Loads a native library named without prefix or suffix, looked for beside the assemblies and then on the loader's path. </summary>
        /// <returns> The library handle, or IntPtr.Zero when it can't be loaded. </returns>
        public static IntPtr loadLibrary(string libraryName)
        {
            IntPtr hModule = IntPtr.Zero;

            NativeLibrary.TryLoad(libraryName, typeof(Utilities).Assembly, null, out hModule);

            return (hModule);
        }

        public static CommonReturnCode freeLibrary(IntPtr hModule)
        {
            if (hModule == IntPtr.Zero)
            {
                return (CommonReturnCode.InvalidArgs);
            }

            NativeLibrary.Free(hModule);
            return (CommonReturnCode.Success);
        }

        /// <summary> Maps the named export of a loaded library to a delegate of type T. </summary>
        public static CommonReturnCode mapDLLFuncPtrToDelegate<T>(IntPtr hModule, string exportName, ref T funcDelegate) where T : Delegate
        {
            IntPtr funcPtr = IntPtr.Zero;

            if ((hModule == IntPtr.Zero) || (NativeLibrary.TryGetExport(hModule, exportName, out funcPtr) == false))
            {
                funcDelegate = null;
                return (CommonReturnCode.ErrorMappingAPI);
            }

            funcDelegate = Marshal.GetDelegateForFunctionPointer<T>(funcPtr);
            return (CommonReturnCode.Success);
        }

        public static string GetLastErrorMessage(int errorCode)
        {
            return (string.Format("{0} ({1})", Marshal.GetPInvokeErrorMessage(errorCode), errorCode));
        }

        /// <summary> The name of an enum value, or where no member has that value, the names of the members whose bits it holds. </summary>
        public static string enumerationToString<T>(T value) where T : struct, Enum
        {
            if (Enum.IsDefined(typeof(T), value))
            {
                return (value.ToString());
            }

            ulong bits = Convert.ToUInt64(value);
            List<string> names = new List<string>();

            foreach (T member in Enum.GetValues<T>())
            {
                ulong memberBits = Convert.ToUInt64(member);

                if ((memberBits != 0) && ((bits & memberBits) == memberBits))
                {
                    names.Add(member.ToString());
                }
            }

            return (names.Count > 0 ? string.Join(" | ", names) : bits.ToString());
        }
    }
}
