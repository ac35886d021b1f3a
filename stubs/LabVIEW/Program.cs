// Stand-in for LabVIEW, the host program, which can't be had here: it starts the
// .NET side through 001 with the folder of the wrapper, and calls the function table.
using System;
using System.IO;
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
        Run(Path.Combine(args[0], "NationalInstruments.LabVIEW260.dll"));
    }

    // Kept apart from Main: the wrapper's types are found only once the start has run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run(string wrapperPath)
    {
        char* version;
        ((delegate* unmanaged[Stdcall]<char**, int>)table[0])(&version);
        Console.WriteLine("GetCLRVersion: " + new string(version));
        ((delegate* unmanaged[Stdcall]<char**, int>)table[1])(&version);

        LVAssemblyList* list;
        ((delegate* unmanaged[Stdcall]<LVAssemblyList**, int>)table[2])(&list);
        Console.WriteLine("ListAssembliesInGAC: {0} assemblies, the first {1}", list->numAssemblies, new string(list->assemblies[0].asmName));
        ((delegate* unmanaged[Stdcall]<LVAssemblyList**, int>)table[5])(&list);

        LVAssemblyInfoForDisplayList* loaded;
        ((delegate* unmanaged[Stdcall]<LVAssemblyInfoForDisplayList**, int>)table[3])(&loaded);
        Console.WriteLine("ListAllLoadedAssemblies: {0} assemblies", loaded->numAssemblies);
        for (int i = 0; i < loaded->numAssemblies; i++)
            Console.WriteLine("  {0} {1} {2} {3} {4}", new string(loaded->assemblies[i].name), new string(loaded->assemblies[i].version),
                new string(loaded->assemblies[i].culture), new string(loaded->assemblies[i].publicKeyToken), new string(loaded->assemblies[i].path));
        ((delegate* unmanaged[Stdcall]<LVAssemblyInfoForDisplayList**, int>)table[6])(&loaded);

        fixed (char* path = wrapperPath, name = "NationalInstruments.LabVIEW, Version=1.0.0.0")
        {
            char* fullName;
            ((delegate* unmanaged[Stdcall]<char*, char**, LStr***, int>)table[9])(path, &fullName, null);
            Console.WriteLine("LookupAssemblyName: " + new string(fullName));

            LVAssembly asked = new LVAssembly { asmName = fullName, asmPath = path }, found;
            LVAssembly* register = &asked;
            Console.WriteLine("SetAssemblyResolvePaths: {0}", ((delegate* unmanaged[Stdcall]<LVAssembly**, ulong, int>)table[41])(&register, 1));

            ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssemblyList**, int>)table[4])(&asked, &list);
            Console.WriteLine("GetReferencedAssemblies of the wrapper: {0}", list->numAssemblies);
            for (int i = 0; i < list->numAssemblies; i++)
                Console.WriteLine("  " + new string(list->assemblies[i].asmName));
            ((delegate* unmanaged[Stdcall]<LVAssemblyList**, int>)table[5])(&list);

            int isDifferent;
            asked.asmName = name;
            ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssembly*, int*, int>)table[7])(&asked, &found, &isDifferent);
            Console.WriteLine("DiscoverAssembly {0}: {1} at {2}, different: {3}", new string(name), new string(found.asmName), new string(found.asmPath), isDifferent);
            ((delegate* unmanaged[Stdcall]<LVAssembly*, int>)table[8])(&found);
        }

        CrossDomainServer.Instance.ShutdownDispatcher();
        Console.WriteLine("ShutdownDispatcher: done");
    }
}
