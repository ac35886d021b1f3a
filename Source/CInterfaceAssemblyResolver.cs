using System;
using System.Reflection;
namespace c
{
    // This class is required when LabVIEW .net objects are private assemblies.
    // When the CLR cannot locate the LabVIEW runtime assembly through its
    // default search path mechanisms, the assembly resolve event fires and
    // this resolver loads the assembly from the folder given via Path.
    //
    // The CInterfaceAssemblyResolver class is inactive when the assembly
    // is found in the documented search path.
    internal sealed class CInterfaceAssemblyResolver
    {
        public static string Path
        {
           set
            {
                // The value must be the folder without a trailing backslash, because the file name
                // is appended here, so the getter returns the full DLL path rather than the
                // folder.
                m_path = value + "\\NationalInstruments.LabVIEW260.dll";
            }
           get
            {
                return m_path;
            }
        }
        private static System.Reflection.AssemblyName m_assemblyName = null;
        private static string m_path = null;
        public static Assembly Resolver( Object sender,  ResolveEventArgs args)
        {

            System.Reflection.Assembly resolvedAssembly = null;
            try
            {
                string assemblyName = args.Name;
                if (assemblyName != null && assemblyName.Length != 0)
                {
                    assemblyName = assemblyName.Trim();
                    string labviewAssemblyName = "nationalinstruments.labview260";
                    // Only the first characters, as many as the LabVIEW name has, are compared, so
                    // a full display name with Version, Culture and PublicKeyToken still matches.
                    if (String.Compare(assemblyName.ToLower(System.Globalization.CultureInfo.InvariantCulture), 0,
                        "nationalinstruments.labview260",0, labviewAssemblyName.Length, true,
                        System.Globalization.CultureInfo.InvariantCulture) == 0)
                    {
                        // If Path was never set, LoadFrom throws and the catch returns null.
                        resolvedAssembly = System.Reflection.Assembly.LoadFrom(m_path);
                    }
                }
            }
            catch (System.Exception)
            {
                resolvedAssembly = null;
            }


            // Returning null lets the CLR report the normal load failure.
            return resolvedAssembly;
        }

        // Install the assembly resolver when the class is loaded
        // into the appdomain via CLR.
        static CInterfaceAssemblyResolver()
        {
            // This runs on first use of the class, such as setting Path, so the handler is
            // registered before any lookup needs it.
            System.AppDomain CurrentDomain = System.AppDomain.CurrentDomain;
            CurrentDomain.AssemblyResolve += new ResolveEventHandler(Resolver);
        }
    }
}
