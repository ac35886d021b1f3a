using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;

// The tests share one started server, as LabVIEW does, and run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices { class ModuleInitializerAttribute : Attribute { } }

// Plays LabVIEW's part for the tests: starts the wrapper once, makes LabVIEW data and calls the table.
static unsafe class Host
{
    /// <summary>
    /// The build stamps WrapperDir into the assembly metadata. First throws if it is missing.
    /// </summary>
    public static readonly string WrapperDir = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "WrapperDir").Value;
    public static IntPtr* Table;

    // LabVIEW starts the .NET side before it calls anything: before any test runs.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start()
    {
        // There are 42 entries. Table is set only after Start has filled them.
        IntPtr* table = (IntPtr*)Marshal.AllocHGlobal(42 * IntPtr.Size);
        c.CInterface.Start(WrapperDir, (IntPtr)table);
        Table = table;
    }

    public static char* Str(string s) => (char*)Marshal.StringToHGlobalUni(s);

    public static LVAssembly Asm(string name, string path) => new LVAssembly { asmName = Str(name), asmPath = Str(path) };

    public static LVAssembly Asm(Type type) => Asm(type.Assembly.FullName, type.Assembly.Location);

    /// <summary>
    /// Reads cnt bytes as ANSI. A null handle gives null.
    /// </summary>
    public static string Text(LStr** handle) => handle == null ? null : Marshal.PtrToStringAnsi((IntPtr)(*handle)->str, (*handle)->cnt);
}
