using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;

// Plays LabVIEW's part for the tests: starts the wrapper once, makes LabVIEW data and calls the table.
static unsafe class Host
{
    public static readonly string WrapperDir = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "WrapperDir").Value;
    public static readonly IntPtr* Table = Start();

    static IntPtr* Start()
    {
        IntPtr* table = (IntPtr*)Marshal.AllocHGlobal(42 * IntPtr.Size);
        c.CInterface.Start(WrapperDir, (IntPtr)table);
        return table;
    }

    public static string Text(LStr** handle) => handle == null ? null : Marshal.PtrToStringAnsi((IntPtr)(*handle)->str, (*handle)->cnt);
}
