using System;
using System.Collections;
using System.Reflection;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
	/// <summary>
	/// Static helper class to make .NET reflection easier.
	/// </summary>
	public sealed partial class DNReflect
	{
#pragma warning disable 414
        static private PropertyInfo m_IsGenericTypeDefinitionInfo =
            typeof(Type).GetProperty("IsGenericTypeDefinition", BindingFlags.Public | BindingFlags.Instance);
        static private PropertyInfo m_IsGenericMethodDefinitionInfo =
            typeof(MethodBase).GetProperty("IsGenericMethodDefinition", BindingFlags.Public | BindingFlags.Instance);
#pragma warning restore 414

        public unsafe static void FreeTypeInfo(LVTypeInfo* pTypeInfo)
        {
            DNObjUtils.FreeTypeInfo(pTypeInfo);
        }

        /// <summary>
        /// The caller owns *ppMethList and releases it with FreeMethodList. It is set before
        /// filling begins, so the caller holds the zeroed block even if filling throws.
        /// </summary>
        public unsafe static void ListMethodsInClass(System.Type type, LVMethList **ppMethList, Boolean bLoadMeths)
        {
            // Call into the internal version of the function
            if (type == null)
                throw new ArgumentNullException("type");
            // Calloc zeroes the list, so numMethods stays 0 and methods stays null until they are
            // filled.
            LVMethList* methList = (LVMethList*)DNObjUtils.Calloc((uint)sizeof(LVMethList));
            *ppMethList = methList;
            DNReflect.GetMethodsOrConstrsInClass(type, methList, bLoadMeths);
        }
        
        public unsafe static void ListPropsInClass(System.Type type, LVPropList **ppPropList) 
        {
            // Call into the internal version of the function
            if (type == null)
                throw new ArgumentNullException("type");
            LVPropList* propList = (LVPropList*)DNObjUtils.Calloc((uint)sizeof(LVPropList));
            *ppPropList = propList;
            DNReflect.GetPropertiesInClass(type, propList);
        }

        public unsafe static void ListEventsInClass(System.Type type, LVEventList **ppEventList) 
        {
            // Call into the internal version of the function
            if (type == null)
                throw new ArgumentNullException("type");
            LVEventList* eventList = (LVEventList*)DNObjUtils.Calloc((uint)sizeof(LVEventList));
            *ppEventList = eventList;
            DNReflect.GetEventsInClass(type, eventList);
        }

        // Return all interfaces/base classes implemented by this class
        private static void GetBaseClasses(System.Type myType, ArrayList collection) 
        {
			if (myType == null)
				return;
            // The class chain comes first, most derived first, down to Object. An interface's
            // BaseType is null, so recursion on an interface adds only the interfaces it inherits.
            System.Type baseType = myType.BaseType;
            if (baseType != null) 
            {
                collection.Add(baseType);
                DNReflect.GetBaseClasses(baseType, collection);
            }
            
            // Interfaces can be reached more than once through different paths. The Contains check
            // keeps each one in the list once.
            System.Type[] interfaceTypes = myType.GetInterfaces();
            for (int i = 0; i < interfaceTypes.Length; i++)
            {
                // Add this just if it's not already there
                if (!collection.Contains(interfaceTypes[i]))
                    collection.Add(interfaceTypes[i]);
                DNReflect.GetBaseClasses(interfaceTypes[i], collection);
            }
        }
        
        // Return a "+"-delimitted string of all containing class name
        // that are nested, starting with the outermost containing class.
        private static void GetNestedType(System.Type declaringType, ref String nestedTypeName) 
        {
			if (declaringType == null)
				return;
            // Prepends outward. For C nested in B nested in A, the name "C" becomes "B+C" and then
            // "A+B+C". The recursion stops at A because A is not itself nested.
            nestedTypeName = declaringType.Name + "+" + nestedTypeName;
            if ((declaringType.MemberType & MemberTypes.NestedType) != 0) {
                DNReflect.GetNestedType(declaringType.DeclaringType, ref nestedTypeName);
            }
        }       
	}
}
