using System;
using System.Runtime.CompilerServices;
using NationalInstruments.LabVIEW;
namespace c
{
    // The start of the .NET side from LabVIEW's C interface.
    public static class CInterface
    {
        // path: the folder that holds NationalInstruments.LabVIEW260.dll;
        // functionTable: LabVIEW's table that gets one pointer per entry point.
        public static void Start(string path, IntPtr functionTable)
        {
            // Must come first: compiling StartServer needs the wrapper, which is found through
            // this folder.
            CInterfaceAssemblyResolver.Path = path;
            StartServer(functionTable);
        }

        // Kept apart so that the wrapper is needed only once the resolver is in place.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartServer(IntPtr functionTable)
        {
            new CrossDomainServer().Initialize(AppDomain.CurrentDomain.Id, functionTable);
        }
    }
}
