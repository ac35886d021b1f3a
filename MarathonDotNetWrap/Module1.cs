using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
    /// <summary>
    /// Native functions the wrapper calls: the C runtime's here,
    /// LabVIEW's own in the other half of the class.
    /// </summary>
    internal static unsafe partial class Module1
    {
        /// <summary>
        /// calloc returns zeroed memory. It must be released with free from this same runtime, not
        /// with Marshal.FreeHGlobal.
        /// </summary>
        [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
        public static extern void* calloc(UIntPtr num, UIntPtr size);

        [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
        public static extern void free(void* ptr);
    }
}
