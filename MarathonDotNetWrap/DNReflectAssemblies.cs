/*
 * Builds lists of assembly descriptions in zero-filled unmanaged memory for LabVIEW, from the GAC
 * folder, an assembly's references, or the assemblies loaded in the current domain. Every string
 * is converted with DNObjUtils.ToUnicodeString. The matching Free functions release each entry's
 * strings, then the entry array, then the header, and clear the caller's pointer. A list from
 * ListGACAssemblies or GetReferencedAssemblies must go back through FreeAssemblyList. A list from
 * ListAllLoadedAssemblies must go back through FreeAssemblyInfoForDisplayList.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
	public sealed partial class DNReflect
	{
        // Every assembly in the global assembly cache. Mono keeps it in
        // the folder gac beside its runtime's folder: gac/name/version/name.dll.
        public unsafe static LVAssemblyList* ListGACAssemblies()
        {
            String gac = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "gac");
            // Searching all subfolders reaches each name/version/name.dll; a .dll that is not an
            // assembly makes GetAssemblyName throw and fails the whole listing.
            String[] files = Directory.GetFiles(gac, "*.dll", SearchOption.AllDirectories);
            String[] names = new String[files.Length];
            for (int i = 0; i < files.Length; i++)
                names[i] = AssemblyName.GetAssemblyName(files[i]).FullName;
            return NewAssemblyList(names, files);
        }

        public unsafe static LVAssemblyList* GetReferencedAssemblies(Assembly assembly)
        {
            AssemblyName[] references = assembly.GetReferencedAssemblies();
            String[] names = new String[references.Length];
            for (int i = 0; i < references.Length; i++)
                names[i] = references[i].FullName;
            // References are not resolved to files, so every path is null and every asmPath stays
            // null.
            return NewAssemblyList(names, new String[references.Length]);
        }

        /// <summary>
        /// The paths array must be at least as long as names; a null path leaves asmPath null
        /// because Calloc zero-fills the entries.
        /// </summary>
        private unsafe static LVAssemblyList* NewAssemblyList(String[] names, String[] paths)
        {
            LVAssemblyList* list = (LVAssemblyList*)DNObjUtils.Calloc((uint)sizeof(LVAssemblyList));
            // An empty names array still goes through Calloc, with a size of zero.
            list->assemblies = (LVAssembly*)DNObjUtils.Calloc((uint)(names.Length * sizeof(LVAssembly)));
            list->numAssemblies = names.Length;
            for (int i = 0; i < names.Length; i++)
            {
                list->assemblies[i].asmName = DNObjUtils.ToUnicodeString(names[i]);
                if (paths[i] != null)
                    list->assemblies[i].asmPath = DNObjUtils.ToUnicodeString(paths[i]);
            }
            return list;
        }

        // The assemblies loaded in this domain, as shown to a user.
        public unsafe static LVAssemblyInfoForDisplayList* ListAllLoadedAssemblies()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            LVAssemblyInfoForDisplayList* list = (LVAssemblyInfoForDisplayList*)DNObjUtils.Calloc((uint)sizeof(LVAssemblyInfoForDisplayList));
            list->assemblies = (LVAssemblyInfoForDisplay*)DNObjUtils.Calloc((uint)(assemblies.Length * sizeof(LVAssemblyInfoForDisplay)));
            list->numAssemblies = assemblies.Length;
            for (int i = 0; i < assemblies.Length; i++)
            {
                String name = null, version = null, culture = null, keyToken = null;
                // The full name is split into name, version, culture and public key token, each
                // filled through its ref argument.
                DNObjUtils.ParseAssemblyName(assemblies[i].FullName, ref name, ref version, ref culture, ref keyToken);
                LVAssemblyInfoForDisplay* info = &list->assemblies[i];
                info->name = DNObjUtils.ToUnicodeString(name);
                info->version = DNObjUtils.ToUnicodeString(version);
                info->culture = DNObjUtils.ToUnicodeString(culture);
                info->publicKeyToken = DNObjUtils.ToUnicodeString(keyToken);
                // Dynamic assemblies have no file, and GetAssemblyPath may also give null; either
                // way path stays unset.
                String path = assemblies[i].IsDynamic ? null : DNObjUtils.GetAssemblyPath(assemblies[i]);
                if (path != null)
                    info->path = DNObjUtils.ToUnicodeString(path);
            }
            return list;
        }

        /// <summary>
        /// Used both per entry by FreeAssemblyList and by DNObjUtils.FreeTypeInfo; nulling the
        /// fields keeps the struct from pointing at freed strings.
        /// </summary>
        public unsafe static void FreeAssembly(LVAssembly* pAssembly)
        {
            DNObjUtils.FreeUnicodeString(pAssembly->asmName);
            DNObjUtils.FreeUnicodeString(pAssembly->asmPath);
            pAssembly->asmName = null;
            pAssembly->asmPath = null;
        }

        /// <summary>
        /// Takes the address of the caller's pointer so that it can clear it after freeing entries,
        /// entry array and header, in that order.
        /// </summary>
        public unsafe static void FreeAssemblyList(LVAssemblyList** ppAssemblyList)
        {
            LVAssemblyList* list = *ppAssemblyList;
            for (int i = 0; i < list->numAssemblies; i++)
                FreeAssembly(&list->assemblies[i]);
            DNObjUtils.Free(list->assemblies);
            DNObjUtils.Free(list);
            *ppAssemblyList = null;
        }

        public unsafe static void FreeAssemblyInfoForDisplayList(LVAssemblyInfoForDisplayList** ppAssemList)
        {
            LVAssemblyInfoForDisplayList* list = *ppAssemList;
            for (int i = 0; i < list->numAssemblies; i++)
            {
                LVAssemblyInfoForDisplay* info = &list->assemblies[i];
                DNObjUtils.FreeUnicodeString(info->name);
                DNObjUtils.FreeUnicodeString(info->version);
                DNObjUtils.FreeUnicodeString(info->culture);
                DNObjUtils.FreeUnicodeString(info->publicKeyToken);
                DNObjUtils.FreeUnicodeString(info->path);
            }
            DNObjUtils.Free(list->assemblies);
            DNObjUtils.Free(list);
            *ppAssemList = null;
        }
	}
}
