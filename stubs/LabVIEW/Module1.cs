// Stand-in for LabVIEW, the host program, which can't be had here: the part of its
// native API (memory manager, path manager, log) that the wrapper calls as Module1.
// It is compiled into the wrapper in place of LabVIEW's exports.
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    internal static unsafe partial class Module1
    {
        // A handle is a pointer to a pointer to a block.
        public static void* DSNewHandle(UInt32 size)
        {
            IntPtr* handle = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
            *handle = Marshal.AllocHGlobal((int)size);
            return handle;
        }

        public static Int32 DSSetHandleSize(void* handle, UInt32 size)
        {
            *(IntPtr*)handle = Marshal.ReAllocHGlobal(*(IntPtr*)handle, (IntPtr)size);
            return 0;
        }

        public static Int32 DSDisposeHandle(void* handle)
        {
            Marshal.FreeHGlobal(*(IntPtr*)handle);
            Marshal.FreeHGlobal((IntPtr)handle);
            return 0;
        }

        // A path here is an LStr of its text; a count below 0 marks "not a path".
        public static Int32 FIsAPath(PathRef* path)
        {
            return (((LStr*)path)->cnt >= 0) ? 1 : 0;
        }

        // The path's text as a C string in a new handle.
        public static byte** PathToCString(PathRef* path)
        {
            LStr* text = (LStr*)path;
            byte** handle = (byte**)DSNewHandle((UInt32)text->cnt + 1);
            Buffer.MemoryCopy(text->str, *handle, text->cnt, text->cnt);
            (*handle)[text->cnt] = 0;
            return handle;
        }

        public static void LogUnhandledDotNetExceptionException(char* stackTrace)
        {
            Console.Error.WriteLine("LabVIEW log: unhandled .NET exception\n" + new String((sbyte*)stackTrace));
        }
    }
}
