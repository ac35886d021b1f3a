/*
 * Describes an assembly's exported types and a type's public members in zero-filled unmanaged
 * structs for LabVIEW. It covers namespaces with their classes, a class with its base types,
 * methods or constructors, properties merged with fields, and events. Each builder sets a count
 * together with its array, and the matching Free function walks that count to release every string
 * before the array. DNObjUtils adds the zeroing allocator, type and assembly descriptors, and a
 * writer that puts a .NET string into a LabVIEW string handle as UTF-8.
 */
using System;
using System.Collections;
using System.Reflection;

namespace NationalInstruments.LabVIEW
{
	public sealed partial class DNReflect
	{
        /// <summary>
        /// Without DeclaredOnly, inherited public instance members are included; inherited statics
        /// are not, since FlattenHierarchy is absent.
        /// </summary>
        private const BindingFlags kPublicMembers = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        // The assembly's namespaces, each with its public classes (flags 1: only those that can be created).
        public unsafe static void ListNameSpaces(Assembly assembly, Int32 flags, LVAssemblyInfo* pAsmInfo)
        {
            // SortedList orders namespaces by the default comparer, while classes inside one
            // namespace keep the order GetExportedTypes returned.
            SortedList namespaces = new SortedList();
            foreach (Type type in assembly.GetExportedTypes())
            {
                // With flags 1, abstract types (including interfaces) are dropped, as are types
                // without a public instance constructor; a struct that declares no constructor
                // reports none and is dropped too.
                if (flags == 1 && (type.IsAbstract || type.GetConstructors().Length == 0))
                    continue;
                String name = type.Name;
                if (type.IsNested)
                    DNReflect.GetNestedType(type.DeclaringType, ref name);
                // Types in the global namespace are grouped under the empty string.
                String space = type.Namespace == null ? "" : type.Namespace;
                if (!namespaces.Contains(space))
                    namespaces[space] = new ArrayList();
                ((ArrayList)namespaces[space]).Add(name);
            }

            // Zero namespaces gives a zero-size block and a count of 0.
            LVNamespaceInfo* array = (LVNamespaceInfo*)DNObjUtils.Calloc((uint)(namespaces.Count * sizeof(LVNamespaceInfo)));
            for (int i = 0; i < namespaces.Count; i++)
            {
                ArrayList classes = (ArrayList)namespaces.GetByIndex(i);
                array[i].name = DNObjUtils.ToUnicodeString((String)namespaces.GetKey(i));
                array[i].numClasses = classes.Count;
                array[i].classes = NewStringArray(classes);
            }
            pAsmInfo->numNamespaces = namespaces.Count;
            pAsmInfo->namespaces = array;
        }

        /// <summary>
        /// numElems must be the numNamespaces that ListNameSpaces wrote, or classes arrays are
        /// missed or overrun.
        /// </summary>
        public unsafe static void FreeNamespaceArray(LVNamespaceInfo** ppNameSpaceArray, Int32 numElems)
        {
            LVNamespaceInfo* array = *ppNameSpaceArray;
            for (int i = 0; i < numElems; i++)
            {
                DNObjUtils.FreeUnicodeString(array[i].name);
                FreeStringArray(array[i].classes, array[i].numClasses);
            }
            DNObjUtils.Free(array);
            *ppNameSpaceArray = null;
        }

        public unsafe static void GetClassInfoForType(Type type, LVClassInfo* pClassInfo)
        {
            ArrayList baseTypes = new ArrayList();
            // GetBaseClasses fills the list; its order is kept in the baseTypes array.
            DNReflect.GetBaseClasses(type, baseTypes);
            DNObjUtils.ToTypeInfo(type, &pClassInfo->type);
            pClassInfo->baseTypes = (LVTypeInfo*)DNObjUtils.Calloc((uint)(baseTypes.Count * sizeof(LVTypeInfo)));
            pClassInfo->numBaseTypes = baseTypes.Count;
            for (int i = 0; i < baseTypes.Count; i++)
                DNObjUtils.ToTypeInfo((Type)baseTypes[i], &pClassInfo->baseTypes[i]);
        }

        /// <summary>
        /// Releases only what GetClassInfoForType allocated, not the struct itself; the count is
        /// reset so the struct describes no base types afterwards.
        /// </summary>
        public unsafe static void FreeClassInfo(LVClassInfo* pClassInfo)
        {
            DNObjUtils.FreeTypeInfo(&pClassInfo->type);
            for (int i = 0; i < pClassInfo->numBaseTypes; i++)
                DNObjUtils.FreeTypeInfo(&pClassInfo->baseTypes[i]);
            DNObjUtils.Free(pClassInfo->baseTypes);
            pClassInfo->baseTypes = null;
            pClassInfo->numBaseTypes = 0;
        }

        /// <summary>
        /// bLoadMeths chooses public methods; otherwise the public instance constructors are listed
        /// in the same LVMethInfo shape.
        /// </summary>
        private unsafe static void GetMethodsOrConstrsInClass(Type type, LVMethList* methList, Boolean bLoadMeths)
        {
            ArrayList members = new ArrayList();
            if (bLoadMeths)
            {
                foreach (MethodInfo method in type.GetMethods(kPublicMembers))
                {
                    // IsSpecialName excludes property accessors, event add and remove methods, and
                    // operator overloads.
                    if (!method.IsSpecialName)
                        members.Add(method);
                }
            }
            else
                members.AddRange(type.GetConstructors());

            methList->methods = (LVMethInfo*)DNObjUtils.Calloc((uint)(members.Count * sizeof(LVMethInfo)));
            methList->numMethods = members.Count;
            for (int i = 0; i < members.Count; i++)
            {
                MethodBase member = (MethodBase)members[i];
                LVMethInfo* info = &methList->methods[i];
                ParameterInfo[] parameters = member.GetParameters();
                ArrayList paramTypes = new ArrayList();
                foreach (ParameterInfo parameter in parameters)
                    paramTypes.Add(parameter.ParameterType.ToString());
                info->name = DNObjUtils.ToUnicodeString(member.Name);
                // A constructor reports the type it builds as its return type, so a StringBuilder
                // constructor lists System.Text.StringBuilder.
                Type returnType = (member is MethodInfo) ? ((MethodInfo)member).ReturnType : type;
                info->returnType = DNObjUtils.ToUnicodeString(returnType.ToString());
                info->isStatic = member.IsStatic ? 1 : 0;
                info->numParams = parameters.Length;
                info->paramTypes = NewStringArray(paramTypes);
            }
        }

        // Properties and fields: LabVIEW's property node sets and gets both.
        private unsafe static void GetPropertiesInClass(Type type, LVPropList* propList)
        {
            PropertyInfo[] properties = type.GetProperties(kPublicMembers);
            FieldInfo[] fields = type.GetFields(kPublicMembers);
            // Properties come first and fields follow in the same array, so entry i is a property
            // when i is below properties.Length.
            propList->props = (LVPropInfo*)DNObjUtils.Calloc((uint)((properties.Length + fields.Length) * sizeof(LVPropInfo)));
            propList->numProps = properties.Length + fields.Length;
            LVPropInfo* info = propList->props;
            foreach (PropertyInfo property in properties)
            {
                // The getter decides isStatic when the property is readable, otherwise the setter.
                MethodInfo accessor = property.CanRead ? property.GetGetMethod() : property.GetSetMethod();
                info->name = DNObjUtils.ToUnicodeString(property.Name);
                info->propType = DNObjUtils.ToUnicodeString(property.PropertyType.ToString());
                info->isStatic = (accessor != null && accessor.IsStatic) ? 1 : 0;
                // GetGetMethod and GetSetMethod without arguments return only public accessors, so
                // canRead and canWrite report public access.
                info->canRead = (property.GetGetMethod() != null) ? 1 : 0;
                info->canWrite = (property.GetSetMethod() != null) ? 1 : 0;
                // The pointer advances by one entry per member, so the field loop continues where
                // the property loop stopped.
                info++;
            }
            foreach (FieldInfo field in fields)
            {
                info->name = DNObjUtils.ToUnicodeString(field.Name);
                info->propType = DNObjUtils.ToUnicodeString(field.FieldType.ToString());
                // Properties never set isField and keep the zero that Calloc wrote.
                info->isField = 1;
                info->isStatic = field.IsStatic ? 1 : 0;
                info->canRead = 1;
                // readonly fields (IsInitOnly) and const fields (IsLiteral) are reported as not
                // writable.
                info->canWrite = (field.IsInitOnly || field.IsLiteral) ? 0 : 1;
                info++;
            }
        }

        private unsafe static void GetEventsInClass(Type type, LVEventList* eventList)
        {
            EventInfo[] events = type.GetEvents(kPublicMembers);
            eventList->events = (LVEventInfo*)DNObjUtils.Calloc((uint)(events.Length * sizeof(LVEventInfo)));
            eventList->numEvents = events.Length;
            for (int i = 0; i < events.Length; i++)
            {
                eventList->events[i].name = DNObjUtils.ToUnicodeString(events[i].Name);
                eventList->events[i].handlerType = DNObjUtils.ToUnicodeString(events[i].EventHandlerType.ToString());
                // Whether the event is static is taken from its public add accessor.
                eventList->events[i].isStatic = events[i].GetAddMethod().IsStatic ? 1 : 0;
            }
        }

        /// <summary>
        /// The list struct itself is released with DNObjUtils.Free as well, unlike FreeClassInfo,
        /// so it must come from a block that Free can release; the same holds for the property and
        /// event lists.
        /// </summary>
        public unsafe static void FreeMethodList(LVMethList* pMethodList)
        {
            for (int i = 0; i < pMethodList->numMethods; i++)
            {
                DNObjUtils.FreeUnicodeString(pMethodList->methods[i].name);
                DNObjUtils.FreeUnicodeString(pMethodList->methods[i].returnType);
                FreeStringArray(pMethodList->methods[i].paramTypes, pMethodList->methods[i].numParams);
            }
            DNObjUtils.Free(pMethodList->methods);
            DNObjUtils.Free(pMethodList);
        }

        public unsafe static void FreePropertyList(LVPropList* pPropList)
        {
            for (int i = 0; i < pPropList->numProps; i++)
            {
                DNObjUtils.FreeUnicodeString(pPropList->props[i].name);
                DNObjUtils.FreeUnicodeString(pPropList->props[i].propType);
            }
            DNObjUtils.Free(pPropList->props);
            DNObjUtils.Free(pPropList);
        }

        public unsafe static void FreeEventList(LVEventList* pEventList)
        {
            for (int i = 0; i < pEventList->numEvents; i++)
            {
                DNObjUtils.FreeUnicodeString(pEventList->events[i].name);
                DNObjUtils.FreeUnicodeString(pEventList->events[i].handlerType);
            }
            DNObjUtils.Free(pEventList->events);
            DNObjUtils.Free(pEventList);
        }

        /// <summary>
        /// Each entry is a separate converted string; an empty list gives a zero-size block.
        /// </summary>
        private unsafe static char** NewStringArray(ArrayList strings)
        {
            char** array = (char**)DNObjUtils.Calloc((uint)(strings.Count * sizeof(char*)));
            for (int i = 0; i < strings.Count; i++)
                array[i] = DNObjUtils.ToUnicodeString((String)strings[i]);
            return array;
        }

        /// <summary>
        /// count must equal the number of strings NewStringArray stored.
        /// </summary>
        private unsafe static void FreeStringArray(char** array, Int32 count)
        {
            for (int i = 0; i < count; i++)
                DNObjUtils.FreeUnicodeString(array[i]);
            DNObjUtils.Free(array);
        }
	}

	public sealed partial class DNObjUtils
	{
        /// <summary>
        /// Requests one element of size bytes from calloc, which zero-fills it; builders rely on
        /// that for pointers and flags they leave unset.
        /// </summary>
        public static unsafe void* Calloc(uint size)
        {
            return Module1.calloc((UIntPtr)1, (UIntPtr)size);
        }

        // A type's name and its assembly, as LabVIEW finds it again.
        public static unsafe void ToTypeInfo(Type type, LVTypeInfo* pTypeInfo)
        {
            // Type.ToString includes the namespace and generic arguments, for example
            // System.Collections.Generic.List`1[System.Int32].
            pTypeInfo->typeName = ToUnicodeString(type.ToString());
            ToLVAssembly(type.Assembly, &pTypeInfo->assembly);
        }

        // An assembly's full name and its path (none for the GAC), as LabVIEW loads it again.
        public static unsafe void ToLVAssembly(Assembly assembly, LVAssembly* pAssembly)
        {
            String path = GetAssemblyPath(assembly);
            pAssembly->asmName = ToUnicodeString(assembly.FullName);
            // A null path leaves asmPath null.
            pAssembly->asmPath = (path == null) ? null : ToUnicodeString(path);
        }

        // Writes a string into a LabVIEW string handle, made or resized through Module1.
        public static unsafe void ToLStrHandle(String value, LStr*** pHandle)
        {
            // The handle holds an Int32 count followed by the bytes; "héllo" is 6 UTF-8 bytes, so
            // size is 4 + 6 = 10.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            uint size = (uint)(sizeof(int) + bytes.Length);
            // A null handle gets a new one; an existing handle is resized in place and the caller
            // keeps the same handle.
            if (*pHandle == null)
                *pHandle = (LStr**)Module1.DSNewHandle(size);
            else
                Module1.DSSetHandleSize(*pHandle, size);
            (**pHandle)->cnt = bytes.Length;
            // No terminating zero is written; cnt alone gives the length.
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, (IntPtr)(**pHandle)->str, bytes.Length);
        }

        /// <summary>
        /// Frees the strings inside the struct but not the struct.
        /// </summary>
        public static unsafe void FreeTypeInfo(LVTypeInfo* pTypeInfo)
        {
            FreeUnicodeString(pTypeInfo->typeName);
            DNReflect.FreeAssembly(&pTypeInfo->assembly);
            pTypeInfo->typeName = null;
        }
	}
}
