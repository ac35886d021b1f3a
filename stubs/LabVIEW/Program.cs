// Stand-in for LabVIEW, the host program, which can't be had here: it starts the
// .NET side through 001 with the folder of the wrapper, and calls the function table.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;

unsafe class LabVIEW
{
    static IntPtr* table;

    static void Main(string[] args)
    {
        table = (IntPtr*)Marshal.AllocHGlobal(42 * IntPtr.Size);
        c.CInterface.Start(args[0], (IntPtr)table);

        char* version;
        ((delegate* unmanaged[Stdcall]<char**, int>)table[0])(&version);
        Console.WriteLine("GetCLRVersion: " + new string(version));
        ((delegate* unmanaged[Stdcall]<char**, int>)table[1])(&version);

        Shutdown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Shutdown()
    {
        CrossDomainServer.Instance.ShutdownDispatcher();
        Console.WriteLine("ShutdownDispatcher: done");
    }
}
