/*
 * Loads and locates assemblies, compares assembly and type names without regard to version, and
 * allocates and releases unmanaged strings and memory. LoadAnAssembly records a name-to-path pair
 * in CompInfoAssemblyResolver before it calls Assembly.Load. Resolver, which has the
 * ResolveEventHandler signature, can later load that recorded path with Assembly.LoadFrom. Both
 * methods use one static Hashtable and lock it with Monitor around each access. Each To... string
 * helper allocates unmanaged memory that must be released with its matching Free... helper.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Permissions;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
	/// <summary>
	/// General helper .NET functions
	/// </summary>
	public sealed partial class DNObjUtils
	{
        // -------------------------------------
		// assembly loading and querying
		// -------------------------------------
		public static Assembly LoadAnAssembly(String assemblyName, String assemblyPath)
        {
			Assembly asm = null;
            // A null argument becomes "" and any other is trimmed. An empty name skips loading,
            // and the method returns null.
            if (assemblyPath == null)
                assemblyPath = "";
            else
                assemblyPath = assemblyPath.Trim();
            if (assemblyName == null)
                assemblyName = "";
            else
                assemblyName = assemblyName.Trim();

            try
			{
                if (assemblyName.Length > 0)
                {
                    // The path is registered before Assembly.Load, so it is already in the
                    // registry if the load falls back to Resolver. The name is stored lowercased.
                    CompInfoAssemblyResolver.RegisterAssemblyPath(assemblyName, assemblyPath);

                    // NOTE: We cannot statically link against an assembly.  Use this ability
                    // to write your own assembly loader to avoid the error, shown below, 
                    // without having to distribute a private copy of the assembly differently.
                    // "FileLoadException say: Strong-named assembly versions must specify the 
                    // version you are linking against."
                    asm = Assembly.Load(assemblyName);
                }
			}
            catch (System.IO.FileLoadException e)
            {
                // Only a FileLoadException with this HResult reaches the caller, wrapped in a
                // DNError with the default code. Resolver rethrows this same HResult so that it
                // arrives here. Every other failure returns null.
                if (e.HResult == -2146233067)
                    throw new DNError(e);

                asm = null;
            }
            catch (System.Exception)
			{
				asm = null;
			}
            return asm;
        }

		/// <summary>
		/// Gets the URI/URL/URN assembly location - why is this not in the Framework?
		/// </summary>
		public static String GetAssemblyPath(Assembly assembly)
		{
			String assemblyPath = null;
			if (!assembly.GlobalAssemblyCache &&						// do not support calls into GAC
				string.Compare(assembly.GetName().Name, "mscorlib", true) != 0)	// mscorlib is in the GAC!
				assemblyPath = assembly.EscapedCodeBase;

			if (assemblyPath != null)
			{
				Uri asmUri = new Uri(assemblyPath);
				if (asmUri.IsFile)
					assemblyPath = asmUri.LocalPath;
				else
					assemblyPath = null;	// do not support non-file based calls
			}
			return assemblyPath;
		}

        public static bool AssemblyEqualsIgnoreVersion(Assembly full, String assemblyName)
        {
            string thisName = null;
            string thisVersion = null;
            string thisCulture = null;
            string thisKeyToken = null;
            // get this guys of info
            ParseAssemblyName(full.FullName, ref thisName,
                ref thisVersion, ref thisCulture, ref thisKeyToken);
            // get the other assemblies' of info
            String givenName = null;
            String givenVersion = null;
            String givenCulture = null;
            String givenKeyToken = null;
            ParseAssemblyName(assemblyName, ref givenName,
                ref givenVersion, ref givenCulture, ref givenKeyToken);

            if (string.Compare(thisName, givenName, true) != 0)
                return false;

            if (string.Compare(thisKeyToken, givenKeyToken, true) != 0)
                return false;

            return true;
        }


        public static bool TypeEqualsIgnoreVersion(System.Type full, string typeName, string assemblyName)
        {
            // The type's full name must match exactly, case included, before the assembly is
            // compared.
            if (typeName != full.FullName)
                return false;

            return AssemblyEqualsIgnoreVersion(full.Assembly, assemblyName);
        }

		/// <summary>
		/// Parse an assembly name if it exists.
		/// </summary>
		public static void ParseAssemblyName(String assemblyName, 
            ref string pShortName, ref string pVersion, ref string pCulture, ref string pKeyToken)
		{
			// A null name throws ArgumentException. An empty one sets pShortName to "" and leaves
			// the other outputs as passed in.
			if (assemblyName == null)
				throw new ArgumentException();

			string key = null;
			string val = null;

            string[] comps = assemblyName.Split(",".ToCharArray());
            for (int i = 0; i < comps.Length; ++i)
            {
                string[] kv = comps[i].Split("=".ToCharArray());
                key = null;
                if (kv.Length > 0)
                    key = kv[0].Trim();

                val = null;
                if (kv.Length > 1)
                    val = kv[1].Trim();

                if (i == 0)
                    pShortName = key;
                else if (string.Compare("version", key, true) == 0)
                    pVersion = val;
                else if (string.Compare("culture", key, true) == 0)
                    pCulture = val;
                else if (string.Compare("publickeytoken", key, true) == 0)
                    pKeyToken = val;
            }
        }

        public static string BytesToHexString(byte []bytes)
        {
            // Null or empty input returns the literal text "null". Otherwise each byte becomes two
            // lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
            if (bytes == null || bytes.Length == 0)
                return "null";

            System.Text.StringBuilder builder = new System.Text.StringBuilder(255);
            builder.Length = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte b = bytes[i];
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }
        // ---------------------------------------------------
        public static unsafe void Free(void* arg)
        {
            // A null pointer is skipped, so callers can free without checking first.
            if (arg != null)
            {
                Module1.free(arg);
            }
        }
        // ---------------------------------------------------
        public static void HFree(IntPtr arg)
        {
            if (IntPtr.Zero != arg)
            {
                Marshal.FreeHGlobal(arg);
            }
        }
        // ---------------------------------------------------
        public static unsafe sbyte* ToAnsiString(String arg)
        {
            // The memory comes from CoTaskMem and must be released with FreeAnsiString; a null
            // string gives a null pointer.
            return (sbyte*)(Marshal.StringToCoTaskMemAnsi(arg)).ToPointer();
        }
        // ---------------------------------------------------
        public static unsafe void FreeAnsiString(sbyte* arg)
        {
            Marshal.FreeCoTaskMem((IntPtr)arg);
        }
        // ---------------------------------------------------
        public static unsafe char* ToUnicodeString(String arg)
        {
            return (char*)(Marshal.StringToCoTaskMemUni(arg)).ToPointer();
        }
        // ---------------------------------------------------
        public static unsafe void FreeUnicodeString(char* arg)
        {
            Marshal.FreeCoTaskMem((IntPtr)arg);
        }
        // ---------------------------------------------------
        public static IntPtr ToBSTR(String arg)
        {
            // The result must be released with FreeBSTR, not with the CoTaskMem helpers.
            return Marshal.StringToBSTR(arg);
        }
        // ---------------------------------------------------
        public static void FreeBSTR(IntPtr arg)
        {
            Marshal.FreeBSTR(arg);
        }
        // ---------------------------------------------------
		/// <summary>
		/// Return true if the enumerationType is a signed type.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		private static bool IsSignedEnumType(System.Type type)
		{
			// Signed means the underlying type is SByte, Int16, Int32 or Int64, so an enum based
			// on Byte or UInt32 gives false. A non-enum type makes GetUnderlyingType throw.
			switch(System.Type.GetTypeCode(System.Enum.GetUnderlyingType(type)))
			{
				case System.TypeCode.SByte:
				case System.TypeCode.Int16:
				case System.TypeCode.Int32:
				case System.TypeCode.Int64:
					return true;
				default:
					return false;
			}
		}
    } // DNObjUtils

    // ------------------------------------------------------------
    // Resolves assemblies from the paths registered when they
    // were loaded.
    // ------------------------------------------------------------
    sealed internal class CompInfoAssemblyResolver
    {
        public static void RegisterAssemblyPath(String assemblyName, String assemblyPath)
        {
            // Keys are lowercased so that lookups ignore case. A null or empty path is not stored,
            // so an earlier registration for the name stays; a new non-empty path replaces it.
            String assemblyNameKey = assemblyName.ToLower();
            System.Threading.Monitor.Enter(m_pathRegistry);
            try
            {
                if (assemblyPath != null && assemblyPath.Length > 0)
                    m_pathRegistry[assemblyNameKey] = assemblyPath;
            }
            finally
            {
                System.Threading.Monitor.Exit(m_pathRegistry);
            }
        }
        // ---------------------------------------------------
        // Interface to tell us how to resolve the assembly
        // ---------------------------------------------------
        static public Assembly Resolver(Object sender, ResolveEventArgs args)
        {
            String assemblyName;
            Assembly asm = null;
            String asmPath = null;
            String name, myName;

            asm = null;
            try
            {
                assemblyName = args.Name;
                // args.Name is the full requested name. After trimming and lowercasing it is used
                // unchanged as the registry key, so a path is found only if it was registered
                // under the same full string.
                if (assemblyName != null && assemblyName.Length > 0)
                {
                    assemblyName = assemblyName.Trim();
                    myName = assemblyName.ToLower();
                    // Any name that starts with this prefix, comma included, is answered with the
                    // executing assembly instead of being loaded.
                    name = @"nationalinstruments.labview,";

                    // we have to return our own version of the .NET Wrapper here since we
                    // have a loaded typelib under a dynamically loadable (different) name.
                    if (string.Compare(myName, 0, name, 0, name.Length) == 0)
                        asm = Assembly.GetExecutingAssembly();	// get ourselves
                    else
                    {
                        // The lock is held across both the lookup and the LoadFrom call.
                        System.Threading.Monitor.Enter(m_pathRegistry);
                        try
                        {
                            // Attempt to load the assembly from the specified location.
                            asmPath = m_pathRegistry[myName] as String;
                            if (asmPath != null && asmPath.Length > 0)
                                asm = Assembly.LoadFrom(asmPath);
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(m_pathRegistry);
                        }
                    }
                }
            }
            catch (System.IO.FileLoadException e)
            {
                // Any other failure returns null, which leaves the request unresolved.
                if (e.HResult == -2146233067)
                    throw;	// re-throw the exception since this has special meaning for the caller.

                asm = null;
            }
            catch (System.Exception )
            {
                asm = null;
            }

            return asm;
        }

        /// <summary>
        /// Maps lowercased assembly names to file paths. It is shared by RegisterAssemblyPath and
        /// Resolver and is locked on itself for each access.
        /// </summary>
        static private System.Collections.Hashtable m_pathRegistry = new System.Collections.Hashtable();
    } // CompInfoAssemblyResolver
}
