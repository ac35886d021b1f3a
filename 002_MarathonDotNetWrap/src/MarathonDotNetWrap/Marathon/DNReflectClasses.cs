using System;
using System.Reflection;

namespace NationalInstruments.LabVIEW
{
	public sealed partial class DNReflect
	{
        public unsafe static void ListNameSpaces(Assembly assembly, Int32 flags, LVAssemblyInfo* pAsmInfo)
        {
            throw new NotImplementedException("issue 4");
        }

        public unsafe static void FreeNamespaceArray(LVNamespaceInfo** ppNameSpaceArray, Int32 numElems)
        {
            throw new NotImplementedException("issue 4");
        }

        public unsafe static void GetClassInfoForType(Type type, LVClassInfo* pClassInfo)
        {
            throw new NotImplementedException("issue 4");
        }

        public unsafe static void FreeClassInfo(LVClassInfo* pClassInfo)
        {
            throw new NotImplementedException("issue 4");
        }

        private unsafe static void GetMethodsOrConstrsInClass(Type type, LVMethList* methList, Boolean bLoadMeths)
        {
            throw new NotImplementedException("issue 4");
        }

        private unsafe static void GetPropertiesInClass(Type type, LVPropList* propList)
        {
            throw new NotImplementedException("issue 4");
        }

        private unsafe static void GetEventsInClass(Type type, LVEventList* eventList)
        {
            throw new NotImplementedException("issue 4");
        }

        public unsafe static void FreeMethodList(LVMethList* pMethodList)
        {
            throw new NotImplementedException("issue 4");
        }

        public unsafe static void FreePropertyList(LVPropList* pPropList)
        {
            throw new NotImplementedException("issue 4");
        }

        public unsafe static void FreeEventList(LVEventList* pEventList)
        {
            throw new NotImplementedException("issue 4");
        }
	}

	public sealed partial class DNObjUtils
	{
        public static unsafe void* Calloc(uint size)
        {
            return Module1.calloc((UIntPtr)1, (UIntPtr)size);
        }

        public static unsafe void FreeTypeInfo(LVTypeInfo* pTypeInfo)
        {
            throw new NotImplementedException("issue 4");
        }
	}
}
