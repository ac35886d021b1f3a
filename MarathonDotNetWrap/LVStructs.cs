using System;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
    // LabVIEW's data and the native structs that the entry points
    // of the function table take. Strings in the structs are wide
    // strings from DNObjUtils.ToUnicodeString; structs and arrays
    // come from DNObjUtils.Calloc.
    // ------------------------------------------------------------

    /// <summary>LabVIEW string, held in a handle (LStr**).</summary>
    public unsafe struct LStr
    {
        public Int32 cnt;
        /// <summary>
        /// Declared with one byte, but cnt bytes follow in the handle, so reads must go by cnt and
        /// not by the array length.
        /// </summary>
        public fixed byte str[1];
    }

    /// <summary>LabVIEW path, opaque to the wrapper.</summary>
    public struct PathRef
    {
    }

    public struct IUnknown
    {
    }

    public struct HICON__
    {
        public Int32 unused;
    }

    /// <summary>LabVIEW type descriptor: a type code, and for an array its dimensions and element type.</summary>
    public unsafe struct IlvTypeDescriptor
    {
        public Int32 typeCode;
        /// <summary>
        /// numDims and elementType are read only when typeCode is the array code.
        /// </summary>
        public Int32 numDims;
        public IlvTypeDescriptor* elementType;
    }

    public unsafe struct LVAssembly
    {
        /// <summary>
        /// Null-terminated wide strings; the same applies to the char* fields below.
        /// </summary>
        public char* asmName;
        public char* asmPath;
    }

    public unsafe struct LVAssemblyList
    {
        /// <summary>
        /// numAssemblies is the element count behind assemblies; the other count and pointer pairs
        /// below follow the same rule.
        /// </summary>
        public Int32 numAssemblies;
        public LVAssembly* assemblies;
    }

    public unsafe struct LVAssemblyInfoForDisplay
    {
        public char* name;
        public char* version;
        public char* culture;
        public char* publicKeyToken;
        public char* path;
    }

    public unsafe struct LVAssemblyInfoForDisplayList
    {
        public Int32 numAssemblies;
        public LVAssemblyInfoForDisplay* assemblies;
    }

    public unsafe struct LVNamespaceInfo
    {
        public char* name;
        public Int32 numClasses;
        public char** classes;
    }

    public unsafe struct LVAssemblyInfo
    {
        public LVAssembly assembly;
        public Int32 numNamespaces;
        public LVNamespaceInfo* namespaces;
    }

    public unsafe struct LVTypeInfo
    {
        public char* typeName;
        public LVAssembly assembly;
    }

    public unsafe struct LVClassInfo
    {
        public LVTypeInfo type;
        public Int32 numBaseTypes;
        public LVTypeInfo* baseTypes;
    }

    public unsafe struct LVMethInfo
    {
        public char* name;
        public char* returnType;
        public Int32 isStatic;
        public Int32 numParams;
        public char** paramTypes;
    }

    public unsafe struct LVMethList
    {
        public Int32 numMethods;
        public LVMethInfo* methods;
    }

    public unsafe struct LVPropInfo
    {
        public char* name;
        public char* propType;
        public Int32 isField;
        public Int32 isStatic;
        public Int32 canRead;
        public Int32 canWrite;
    }

    public unsafe struct LVPropList
    {
        public Int32 numProps;
        public LVPropInfo* props;
    }

    public unsafe struct LVEventInfo
    {
        public char* name;
        public char* handlerType;
        public Int32 isStatic;
    }

    public unsafe struct LVEventList
    {
        public Int32 numEvents;
        public LVEventInfo* events;
    }
}
