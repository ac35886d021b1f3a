/*
 * Exposes one .NET application domain to a native host as a table of unmanaged entry points.
 * Initialize hooks assembly resolution, logging of unhandled exceptions and an IPC remoting
 * channel, then turns each private DN method into a function pointer and writes them into a table
 * the caller supplies. Each entry point takes raw pointers and resolves assemblies and types
 * through two lock-guarded caches. It hands the real work to DNRuntime, DNReflect or DNObjUtils
 * and turns any exception into an integer status, often with a message written through errStrOut.
 * Objects cross the boundary as 64-bit ObjectId handles, and list and info results are released
 * through the matching Free entry point. The DEBUG define keeps the Debug.WriteLine call in
 * ShutdownDispatcher compiled in.
 */
#define DEBUG

using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Reflection;
using System.Reflection.Emit;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Drawing;

namespace NationalInstruments.LabVIEW
{
	public partial class CrossDomainServer : MarshalByRefObject
	{
		/// <summary>
		/// Only clears the domain id and the runtime; the lock, both caches and the delegate fields
		/// stay null until Initialize, so no cache or lookup method may run before it.
		/// </summary>
		public CrossDomainServer()
		{
			m_appDomain = 0;
			m_runtime = null;
		}

		// Sets the server going: LabVIEW's table of function pointers gets one
		// pointer per entry point, in the order the m_d... fields are declared.
		public unsafe void Initialize(Int64 appDomain, IntPtr functionTable)
		{
			m_appDomain = appDomain;
			// One DNRuntime per server, built for this domain id; the invoke, convert, license,
			// event and COM entry points all go through it.
			m_runtime = new DNRuntime(appDomain);
			m_objLock = new Object();
			m_AssemblyHandles = new Hashtable();
			m_Types = new Hashtable();
			// Published through the static Instance property; calling Initialize on another object
			// replaces it.
			m_instance = this;
			// Installed before any entry point can run, so the resolver, which
			// DNSetAssemblyResolvePaths later feeds with name/path pairs, is asked whenever a load
			// in this domain fails to find an assembly by itself.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CompInfoAssemblyResolver.Resolver);
			// Logs the stack trace of any exception that escapes a thread in this domain.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledAppDomainException);
			RegisterForDotNetRemoting();

			// Each delegate is stored in its field as well as in this array, because a marshaled
			// function pointer stays valid only while its delegate is alive. The array order is
			// the table layout the caller reads: slot 0 is DNGetCLRVersion and slot 41 is
			// DNSetAssemblyResolvePaths, so inserting, removing or reordering an entry shifts
			// every later slot. DNConvertToDNType and DNConvertToLVType are overloaded; the
			// field's delegate type picks the status-returning overload.
			Delegate[] delegates = {
				m_dGetCLRVersion = DNGetCLRVersion,
				m_dFreeCLRVersion = DNFreeCLRVersion,
				m_dListAssembliesInGAC = DNListAssembliesInGAC,
				m_dListAllLoadedAssemblies = DNListAllLoadedAssemblies,
				m_dGetReferencedAssemblies = DNGetReferencedAssemblies,
				m_dFreeAssemblyList = DNFreeAssemblyList,
				m_dFreeAssemblyInfoForDisplayList = DNFreeAssemblyInfoForDisplayList,
				m_dDiscoverAssembly = DNDiscoverAssembly,
				m_dFreeAssembly = DNFreeAssembly,
				m_dLookupAssemblyName = DNLookupAssemblyName,
				m_dListClassesInAssembly = DNListClassesInAssembly,
				m_dFreeNamespaceArray = DNFreeNamespaceArray,
				m_dGetClassInfo = DNGetClassInfo,
				m_dFreeLVClassInfo = DNFreeLVClassInfo,
				m_dListMethodsInClass = DNListMethodsInClass,
				m_dFreeLVMethList = DNFreeLVMethList,
				m_dListPropsInClass = DNListPropsInClass,
				m_dFreeLVPropList = DNFreeLVPropList,
				m_dListEventsInClass = DNListEventsInClass,
				m_dFreeLVEventList = DNFreeLVEventList,
				m_dClassInheritsFrom = DNClassInheritsFrom,
				m_dGetIconForType = DNGetIconForType,
				m_dGetRuntimeLicenseKey = DNGetRuntimeLicenseKey,
				m_dSetRuntimeLicenseKey = DNSetRuntimeLicenseKey,
				m_dCreateInstanceInDomain = DNCreateInstanceInDomain,
				m_dCreateInstanceInDomainNew = DNCreateInstanceInDomainNew,
				m_dInvokeMethod = DNInvokeMethod,
				m_dPropNodeSetGet = DNPropNodeSetGet,
				m_dRegisterEvent = DNRegisterEvent,
				m_dGetTypeInfoForObject = DNGetTypeInfoForObject,
				m_dFreeLVTypeInfo = DNFreeLVTypeInfo,
				m_dGetIUnknownForObject = DNGetIUnknownForObject,
				m_dGetObjectForIUnknown = DNGetObjectForIUnknown,
				m_dConvertToDNType = DNConvertToDNType,
				m_dConvertToLVType = DNConvertToLVType,
				m_dIsDownCastOK = DNIsDownCastOK,
				m_dCloseInstance = DNCloseInstance,
				m_dCreateLicenseContext = DNCreateLicenseContext,
				m_dDestroyLicenseContext = DNDestroyLicenseContext,
				m_dGetSavedLicenseKey = DNGetSavedLicenseKey,
				m_dSetSavedLicenseKey = DNSetSavedLicenseKey,
				m_dSetAssemblyResolvePaths = DNSetAssemblyResolvePaths
			};
			// The table must have room for one pointer per array entry, 42 with the list above.
			IntPtr* table = (IntPtr*)functionTable;
			for (int i = 0; i < delegates.Length; i++)
			{
				table[i] = GetFunctionPointerForDelegate(delegates[i]);
			}
		}

		/// <summary>
		/// Delegate types for the native entry points; each must match the native prototype
		/// exactly, since the marshaler converts arguments by these declarations. With no
		/// UnmanagedFunctionPointer attribute they use the platform's default unmanaged calling
		/// convention.
		/// </summary>
		private unsafe delegate Int32 dListAssembliesInGAC(LVAssemblyList** ppAssemblyList);
		
		private unsafe delegate Int32 dListAllLoadedAssemblies(LVAssemblyInfoForDisplayList** ppAssemList);

		private unsafe delegate Int32 dGetReferencedAssemblies(LVAssembly* assembly, LVAssemblyList** ppAssemblyList);

		private unsafe delegate Int32 dFreeAssemblyList(LVAssemblyList** ppAssemblyList);

		private unsafe delegate Int32 dFreeAssemblyInfoForDisplayList(LVAssemblyInfoForDisplayList** ppAssemblyList);

		private unsafe delegate Int32 dDiscoverAssembly(LVAssembly* lvAssemblyIn, LVAssembly* lvAssemblyOut, Int32* pIsDifferentAssembly);

		private unsafe delegate Int32 dFreeAssembly(LVAssembly* pAssembly);

		private unsafe delegate Int32 dLookupAssemblyName(char* absolutePath, char** pBstr, LStr*** errStrOut);

		private unsafe delegate Int32 dListClassesInAssembly(LVAssemblyInfo* pAsmInfo, Int32 flags);

		private unsafe delegate Int32 dFreeNamespaceArray(LVNamespaceInfo** ppNameSpaceArray, Int32 numElems);

		private unsafe delegate Int32 dGetClassInfo(LVAssembly* pAsmInfo, char* typeName, LVClassInfo* pClassInfo);

		private unsafe delegate Int32 dFreeLVClassInfo(LVClassInfo* pClassInfo);

		private unsafe delegate Int32 dListMethodsInClass(LVAssembly* lvAssembly, char* typeName, LVMethList** ppMethodList, Int32 bLoadMeths);

		private unsafe delegate Int32 dFreeLVMethList(LVMethList* pMethodList);

		private unsafe delegate Int32 dListPropsInClass(LVAssembly* lvAssembly, char* typeName, LVPropList** ppPropList);

		private unsafe delegate Int32 dFreeLVPropList(LVPropList* pPropList);

		private unsafe delegate Int32 dListEventsInClass(LVAssembly* lvAssembly, char* typeName, LVEventList** ppEventList);

		private unsafe delegate Int32 dFreeLVEventList(LVEventList* pEventList);

		private unsafe delegate Int32 dClassInheritsFrom(LVAssembly* childAssembly, char* childTypeName, LVAssembly* parentAssembly, char* parentTypeName, Int32* retval);

		private unsafe delegate Int32 dGetIconForType(LVAssembly* lvAssembly, char* typeName, HICON__** phIcon, LStr*** errStrOut);

		private unsafe delegate Int32 dGetRuntimeLicenseKey(LVAssembly* lvAssembly, char* typeName, char** pbstrLicenseKey, LStr*** errStrOut);

		private unsafe delegate Int32 dSetRuntimeLicenseKey(LVAssembly* lvAssembly, char* typeName, char* bstrLicenseKey, LStr*** errStrOut);

		/// <summary>
		/// Older creation entry: the type comes from an LVAssembly and a name, and the arguments
		/// arrive as object handles in paramDataArray.
		/// </summary>
		private unsafe delegate Int32 dCreateInstanceInDomain(Int32 isDesigntime, LVAssembly* lvAssembly, char* typeName, Int32 numParams, Int32* paramFlagArray, long* paramDataArray, long* pInstance, long licenseContext, LStr*** errStrOut);
        
        /// <summary>
        /// Newer creation entry: types come as name triples in wcharArr, and the arguments as raw
        /// LabVIEW data with their type descriptors.
        /// </summary>
        private unsafe delegate Int32 dCreateInstanceInDomainNew(Int32 isDesigntime, Int32 numParams, Int32* paramFlagArray, long* classInstance, long licenseContext, byte** LVData, char** wcharArr, IlvTypeDescriptor** tdrArr, LStr*** errStrOut);
        
		private unsafe delegate Int32 dInvokeMethod(Int32 invokeType, long objectId, char* methodName, Int32 numParams, Int32* paramFlagArray, byte** LVData, Int32 nProps, char** propArr, Int32* isField, char** wcharArr, IlvTypeDescriptor** tdrArr, LStr*** errStrOut);       
		
		private unsafe delegate Int32 dPropNodeSetGet(long objectId, Int32 invokeType, byte** LVData, Int32* isRead, Int32* isFieldArr, Int32 numProplists, Int32* listCount, char** wcharArr, IlvTypeDescriptor** tdrArr, LStr*** errStrOut);       
		
		private unsafe delegate Int32 dRegisterEvent(Int32 bReg, LVAssembly* lvAssembly, char* typeName, long objectId, UInt32 eType, UInt32 eFlags, char* szEventName, void* vepp, UInt32 cookie, void* userParam, LStr*** errStrOut);       

		private unsafe delegate Int32 dGetTypeInfoForObject(long objectId, LVTypeInfo* pTypeInfo, LStr*** errStrOut);

		private unsafe delegate Int32 dFreeLVTypeInfo(LVTypeInfo* pTypeInfo);

		private unsafe delegate Int32 dGetIUnknownForObject(long objectId, IUnknown** ppIUnknown, LStr*** errStrOut);

		private unsafe delegate Int32 dGetObjectForIUnknown(IUnknown* pIUnknown, long* pObjectId, LStr*** errStrOut);

		private unsafe delegate Int32 dConvertToDNType(void* pLvData, IlvTypeDescriptor* td, LVAssembly* lvAssembly, char* typeName, long* pDNData, LStr*** errStrOut);

		private unsafe delegate Int32 dConvertToLVType(long* pDNDataObject, void* pLvData, IlvTypeDescriptor* td, Int32 bFreeData, LStr*** errStrOut);

		private unsafe delegate Int32 dIsDownCastOK(long objectId, LVAssembly* lvAssembly, char* typeName, Int32* isOK, LStr*** errStrOut);

		private unsafe delegate Int32 dCloseInstance(long instance, Int32 removeObjFromSyncInvokeTable);

		private unsafe delegate Int32 dCreateLicenseContext(long* licenseContext, Int32 usageMode, LStr*** errStrOut);

		private unsafe delegate Int32 dDestroyLicenseContext(long licenseContext, LStr*** errStrOut);

		private unsafe delegate Int32 dGetSavedLicenseKey(long licenseContext, LVAssembly* lvAssembly, char* typeName, char** bstrLicenseKey, LStr*** errStrOut);

		private unsafe delegate Int32 dSetSavedLicenseKey(long licenseContext, LVAssembly* lvAssembly, char* typeName, char* bstrLicenseKey, LStr*** errStrOut);

		private unsafe delegate Int32 dSetAssemblyResolvePaths(LVAssembly** lvAssemblyArray, ulong size);

		/// <summary>
		/// Imported only to turn a delegate into a native pointer: the Delegate argument is
		/// marshaled as a function pointer, and strncpy with a count of 0 copies nothing and
		/// returns its destination, which is that pointer.
		/// </summary>
		[DllImport("MSVCRT.dll", EntryPoint="strncpy", CallingConvention=CallingConvention.Cdecl)]
		private static extern unsafe void * strncpy (Delegate pd, IntPtr src, int size);

		private unsafe delegate Int32 dGetCLRVersion(char** CLRVersion);

		private unsafe delegate Int32 dFreeCLRVersion(char** CLRVersion);

		/// <summary>
		/// Null until Initialize has run on some instance.
		/// </summary>
		public static CrossDomainServer Instance
		{
			get
			{
				return m_instance;
			}
		}

		/// <summary>
		/// A zero initial lease time makes the remoting lease never expire, so this object stays
		/// reachable over the channel for the domain's life. Lease times can only be changed while
		/// the lease is still in its Initial state, hence the check.
		/// </summary>
		public override Object InitializeLifetimeService()
		{
			ILease lease = (ILease)base.InitializeLifetimeService();
			if (lease.CurrentState == LeaseState.Initial)
			{
				lease.InitialLeaseTime = TimeSpan.Zero;
			}//end if

			return lease;
		}//end InitializeLifetimeService

		/// <summary>
		/// Looks up WindowsBase among the loaded assemblies and, if it is found, calls
		/// InvokeShutdown on Dispatcher.CurrentDispatcher through reflection, so no compile-time
		/// reference to that assembly is needed. Each later step is skipped once errorOccurred is
		/// set, any exception is caught here, and a failure ends only in a debug message; nothing
		/// is returned to the caller.
		/// </summary>
		public void ShutdownDispatcher()
		{
			int errorOccurred = 0;
			try
			{
				Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
				if(loadedAssemblies != null)
				{
					// GetLength(0) equals Length for this one-dimensional array.
					int assemblyCount = loadedAssemblies.GetLength(0);
					// Compared against the simple name with an exact, case-sensitive Equals.
					String wpfAssemblyName = "WindowsBase";
					for(int assemblyIndex = 0; assemblyIndex < assemblyCount; assemblyIndex++)
					{
						AssemblyName assemblyName = loadedAssemblies[assemblyIndex].GetName();
						if(assemblyName == null)
						{
							errorOccurred = 1;
						}

						String name = null;
						if(errorOccurred == 0)
						{
							name = assemblyName.Name;
						}
						
						if(name == null)
						{
							errorOccurred = 1;
						}
						else if(errorOccurred == 0 && name.Equals(wpfAssemblyName))
						{
							// We found the WPF winows assembly.  Get the windows dispatcher
							// and call InvokeShutdown.  This will close out the dispatcher thread.
							// The API does not specify anyway to get the value for the
							// dispatcher unless the thread that created it is currently running. 

							PropertyInfo currentDispatcherPropInfo = null;
							
							// Looks up the type through the assembly object just found rather than
							// by an assembly-qualified name.
							Type disptacherType = loadedAssemblies[assemblyIndex].GetType("System.Windows.Threading.Dispatcher");
							if(disptacherType == null)
							{
								errorOccurred = 1;
							}
							else
							{
								currentDispatcherPropInfo = disptacherType.GetProperty("CurrentDispatcher");
							}

							if(currentDispatcherPropInfo == null)
							{
								errorOccurred = 1;
							}

							Object dispatcherObject = null;
							if(errorOccurred == 0)
							{
								// A static property, so there is no target object and no index
								// arguments.
								dispatcherObject = currentDispatcherPropInfo.GetValue(null, null);
							}

							if(dispatcherObject == null)
							{
								errorOccurred = 1;
							}

							MethodInfo invokeShutdownMethodInfo = null;
							if(errorOccurred == 0)
							{
								invokeShutdownMethodInfo = dispatcherObject.GetType().GetMethod("InvokeShutdown");
							}

							if(invokeShutdownMethodInfo == null)
							{
								errorOccurred = 1;
							}
							
							invokeShutdownMethodInfo.Invoke(dispatcherObject, null);
							// Stops at the first WindowsBase match; later assemblies are not
							// examined.
							break;
						}
					}//end for
				}
				else
				{
					errorOccurred = 1;
				}

				// Attempt to clean as much as possible
				GC.Collect();
			}
			catch(Exception)
			{
				errorOccurred = 1;
			}

            // The failure goes only to debug listeners, which the DEBUG define at the top keeps
            // compiled in.
            if (errorOccurred != 0)
            {
                Debug.WriteLine("Failed shutting down WPF Dispatcher.  Possible memory leak.  See CAR #309066");
            }
		}

		/// <summary>
		/// The id handed to Initialize, or 0 before then.
		/// </summary>
		public Int64 AppDomainId
		{
			get
			{
				return m_appDomain;
			}
		}

		/// <summary>
		/// Always the domain the calling code runs in, not one looked up by m_appDomain.
		/// </summary>
		public AppDomain AppDomain
		{
			get
			{
				return System.AppDomain.CurrentDomain;
			}
		}

		/// <summary>
		/// Indexer assignment adds or replaces, so adding an existing key overwrites its assembly
		/// instead of throwing. Each cache method takes m_objLock on its own, so a lookup followed
		/// by an add is not one atomic step: two threads may both load the assembly, and the later
		/// add wins.
		/// </summary>
		public void AddAssembly(Assembly value, String key)
		{
			Monitor.Enter(m_objLock);
			try
			{
				m_AssemblyHandles[key] = value;
			}
			finally
			{
				Monitor.Exit(m_objLock);
			}		
		}

		/// <summary>
		/// When this is called through interop, the result is marshaled as a one-byte boolean.
		/// </summary>
		[return:MarshalAs(UnmanagedType.U1)]
		public Boolean LookUpAssembly (String key)
		{
			Boolean result = false;
			Monitor.Enter(m_objLock);
			try
			{
				result = m_AssemblyHandles.Contains(key);
			}
			finally
			{
				Monitor.Exit(m_objLock);
			}		

			return result;
		}
		
		/// <summary>
		/// A missing key yields null, because Hashtable's indexer returns null instead of throwing.
		/// </summary>
		public Assembly RetrieveAssembly(String key)
		{
			Assembly result = null;
			Monitor.Enter(m_objLock);
			
			try
			{
				result = (Assembly)m_AssemblyHandles[key];
			}
			finally
			{
				Monitor.Exit(m_objLock);
			}		
	
			return result;
		}

		/// <summary>
		/// Type cache; keys are the assembly name followed directly by the type name, e.g. "MyLib"
		/// + "A.B" = "MyLibA.B".
		/// </summary>
		public void AddType(Type value, String key)
		{
			Monitor.Enter(m_objLock);
			try
			{
				m_Types[key] = value;
			}
			finally
			{
				Monitor.Exit(m_objLock);
			}		
		}

		[return:MarshalAs(UnmanagedType.U1)]
		public Boolean LookUpType(String key)
		{
			Boolean result = false;
			Monitor.Enter(m_objLock);
			try
			{
				result = m_Types.Contains(key);
			}
			finally
			{
				Monitor.Exit(m_objLock);
			}

			return result;
		}

		public Type RetrieveType(String key)
		{
			Type result = null;
			Monitor.Enter(m_objLock);
			try
			{
				result = (Type)m_Types[key];
			}
			finally
			{
				Monitor.Exit(m_objLock);
			}
			return result;
		}
		
		/// <summary>
		/// Loads each assembly name once. On a miss it loads from assemblyPath through
		/// DNObjUtils.LoadAnAssembly and caches only a non-null result, so a failed load is tried
		/// again on the next call. On a hit it returns the cached assembly even if assemblyPath now
		/// differs. It throws DNError for null arguments or a failed load.
		/// </summary>
		public Assembly GetAssembly(String assemblyName, String assemblyPath)
		{
			if ((assemblyName != null) && (assemblyPath != null))
			{
				Assembly assembly;
				if (LookUpAssembly(assemblyName) == false)
				{
					assembly = DNObjUtils.LoadAnAssembly(assemblyName, assemblyPath);
					if (assembly != null)
					{
						AddAssembly(assembly, assemblyName);
					}
				}
				else
				{
					assembly = RetrieveAssembly(assemblyName);
				}

				if (assembly == null)
				{
					StringBuilder buf = new StringBuilder();
					buf.Append ("loading the assembly from path ");
					buf.Append (assemblyPath);
					// The message names the path that the load was tried from.
					throw new DNError(DNConstants.kDNErrLoadingAssembly, buf.ToString());
				}

				return assembly;
			}
			else
			{
				throw new DNError(DNConstants.kDNErrInvalidParam);
			}
		}

		/// <summary>
		/// Both strings are read from null-terminated UTF-16 buffers in the struct; a null struct
		/// pointer throws before either is read.
		/// </summary>
		public unsafe Assembly GetAssembly(LVAssembly* assembly)
		{
			if (assembly == null)
			{
				throw new DNError(DNConstants.kDNErrInvalidParam);
			}
			return GetAssembly(new String(assembly->asmName), new String(assembly->asmPath));
		}

		public unsafe Assembly GetAssembly(LVAssemblyInfo* assemblyInfo)
		{
			if (assemblyInfo == null)
			{
				throw new DNError(DNConstants.kDNErrInvalidParam);
			}
			// Passes the address of the embedded assembly struct, which cannot be null once
			// assemblyInfo is not.
			return GetAssembly(&assemblyInfo->assembly);
		}

		/// <summary>
		/// Resolves the assembly first, so a bad assembly fails with a loading-assembly error
		/// before any type lookup. assembly.GetType returns null for an unknown name; that null is
		/// not cached and becomes kDNErrLoadingType.
		/// </summary>
		public Type GetType(String typeName, String assemblyName, String assemblyPath)
		{
			if ((assemblyName != null) && (typeName != null) && (assemblyPath != null))
			{
				Assembly assembly = GetAssembly(assemblyName, assemblyPath);

				Type type;
				// E.g. assemblyName "MyLib" and typeName "A.B" give the key "MyLibA.B", the same
				// key the LVAssembly overload builds from asmName.
				String key = assemblyName+typeName;

				if (LookUpType(key) == false)
				{
					type = assembly.GetType(typeName);
					if (type != null)
					{
						AddType(type, key);
					}
				}
				else
				{
					type = RetrieveType(key);
				}

				if (type == null)
				{
					throw new DNError(DNConstants.kDNErrLoadingType);
				}
				return type;
			}
			else
			{
				throw new DNError(DNConstants.kDNErrInvalidParam);
			}
		}

		/// <summary>
		/// Same as the string overload, but the key uses only the struct's asmName; asmPath matters
		/// only for the first load of that assembly.
		/// </summary>
		public unsafe Type GetType(LVAssembly* assembly, String typeName)
		{
			if ((assembly != null) && (typeName != null))
			{
				Assembly assemblyObj = GetAssembly(assembly);

				Type type;
				String key = new String(assembly->asmName) + typeName;
				if (LookUpType(key) == false)
				{
					type = assemblyObj.GetType(typeName);
					if (type != null)
					{
						AddType (type, key);
					}
				}
				else
				{
					type = RetrieveType (key);
				}

				if (type == null)
				{
					throw new DNError(DNConstants.kDNErrLoadingType);
				}
				return type;
			}
			else
			{
				throw new DNError(DNConstants.kDNErrInvalidParam);
			}
		}

		/// <summary>
		/// Writes the running CLR's version string as a native Unicode string; the caller releases
		/// it with DNFreeCLRVersion.
		/// </summary>
		private unsafe Int32 DNGetCLRVersion(char** CLRVersion)
		{
			*CLRVersion = DNObjUtils.ToUnicodeString(System.Environment.Version.ToString());
			return DNConstants.kNI_NOERROR;
		}

		/// <summary>
		/// Frees the string from DNGetCLRVersion and clears the caller's pointer.
		/// </summary>
		private unsafe Int32 DNFreeCLRVersion(char** CLRVersion)
		{
			DNObjUtils.FreeUnicodeString(*CLRVersion);
			*CLRVersion = null;
			return DNConstants.kNI_NOERROR;
		}

		/// <summary>
		/// Flow shared by the list entry points: reject a null out-pointer, clear the output, build
		/// the list, and on any failure free a partial list and clear the pointer again, so an
		/// error status comes with a null list.
		/// </summary>
		private unsafe Int32 DNListAssembliesInGAC(LVAssemblyList** ppAssemblyList)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			
			if(ppAssemblyList == null)
			{
				return DNConstants.kDNErrInvalidParam;
			}
			
			*ppAssemblyList = null;

			try
			{
				*ppAssemblyList = DNReflect.ListGACAssemblies();
			}
			catch( Exception ex)
			{
				// DNErrorFromException gives the DNError matching the exception, or null; null
				// maps to kDNErrInternal. The catches in this class that keep only the error code
				// all use this same mapping.
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			finally
			{
				if(returnVal != DNConstants.kNI_NOERROR)
				{
					if(*ppAssemblyList != null)
					{
						// The free entry point takes the pointer-to-pointer itself.
						DNFreeAssemblyList(ppAssemblyList);
						*ppAssemblyList = null;
					}
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Same flow as DNListAssembliesInGAC, for the display list that
		/// DNReflect.ListAllLoadedAssemblies builds.
		/// </summary>
		private unsafe Int32 DNListAllLoadedAssemblies(LVAssemblyInfoForDisplayList** ppAssemList)
		{			
			if (ppAssemList == null)
			{
				return DNConstants.kDNErrInvalidParam;
			}
			
			*ppAssemList = null;

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				*ppAssemList = DNReflect.ListAllLoadedAssemblies();
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			finally
			{
				if(returnVal != DNConstants.kNI_NOERROR)
				{
					if(*ppAssemList != null)
					{
						DNFreeAssemblyInfoForDisplayList(ppAssemList);
						*ppAssemList = null;
					}
				}
			}

			return returnVal;
		}

		/// <summary>
		/// assembly is not checked here; a null one makes GetAssembly throw, and that reaches the
		/// catch like any other failure.
		/// </summary>
		private unsafe Int32 DNGetReferencedAssemblies(LVAssembly* assembly, LVAssemblyList** ppAssemblyList)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			if(ppAssemblyList == null)
			{
				return DNConstants.kDNErrInvalidParam;
			}
			
			*ppAssemblyList = null;

			try
			{
				Assembly assmbly = GetAssembly(assembly);
				*ppAssemblyList = DNReflect.GetReferencedAssemblies(assmbly);
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			finally
			{
				if(returnVal != DNConstants.kNI_NOERROR)
				{
					if(*ppAssemblyList != null)
					{
						DNFreeAssemblyList(ppAssemblyList);
						*ppAssemblyList = null;
					}
				}
			}

			return returnVal;
		}

		/// <summary>
		/// A null pointer or an empty list is success with nothing to do, so callers may free
		/// without checking first.
		/// </summary>
		private unsafe Int32 DNFreeAssemblyList(LVAssemblyList** ppAssemblyList)
		{
			if((ppAssemblyList != null) && (*ppAssemblyList != null))
			{
				Int32 returnVal = DNConstants.kNI_NOERROR;
				try
				{
					DNReflect.FreeAssemblyList(ppAssemblyList);
				}
				catch(Exception ex)
				{
					DNError dnErr = DNError.DNErrorFromException(ex);
					if(dnErr != null)
					{
						returnVal = dnErr.ErrorCode;
					}
					else
					{
						returnVal = DNConstants.kDNErrInternal;
					}
				}
				return returnVal;
			}
			return DNConstants.kNI_NOERROR;
		}

		/// <summary>
		/// Same rule as DNFreeAssemblyList: null in either position returns success.
		/// </summary>
		private unsafe Int32 DNFreeAssemblyInfoForDisplayList(LVAssemblyInfoForDisplayList** ppAssemList)
		{
			if((ppAssemList != null) && (*ppAssemList != null))
			{
				Int32 returnVal = DNConstants.kNI_NOERROR;
				try
				{
					DNReflect.FreeAssemblyInfoForDisplayList(ppAssemList);
				}
				catch(Exception ex)
				{
					DNError dnErr = DNError.DNErrorFromException(ex);
					if(dnErr != null)
					{
						returnVal = dnErr.ErrorCode;
					}
					else
					{
						returnVal = DNConstants.kDNErrInternal;
					}
				}
				return returnVal;
			}
			return DNConstants.kNI_NOERROR;
		}

		/// <summary>
		/// Loads the assembly described by lvAssemblyIn and writes the loaded assembly's
		/// description into lvAssemblyOut. *pIsDifferentAssembly is 0 when the loaded assembly
		/// matches the requested name with versions ignored, and 1 otherwise.
		/// </summary>
		private unsafe Int32 DNDiscoverAssembly(LVAssembly* lvAssemblyIn, LVAssembly* lvAssemblyOut, Int32* pIsDifferentAssembly)
		{
			if(lvAssemblyIn == null || lvAssemblyOut == null || pIsDifferentAssembly == null)
			{
				return DNConstants.kDNErrInvalidParam;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				Assembly assembly = GetAssembly(lvAssemblyIn);
				DNObjUtils.ToLVAssembly(assembly, lvAssemblyOut);
				*pIsDifferentAssembly = DNObjUtils.AssemblyEqualsIgnoreVersion(assembly, new String(lvAssemblyIn->asmName)) ? 0 : 1;
			}
			catch(Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// A null struct is success without calling DNReflect.
		/// </summary>
		private unsafe Int32 DNFreeAssembly(LVAssembly* pAssembly)
		{
			if(pAssembly == null)
			{
				return DNConstants.kNI_NOERROR;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				DNReflect.FreeAssembly(pAssembly);
			}
			catch(Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Reads the full display name of the file at absolutePath into a BSTR that the caller
		/// owns. AssemblyName.GetAssemblyName reads the file's manifest without loading the
		/// assembly into this domain or adding it to the cache.
		/// </summary>
		private unsafe Int32 DNLookupAssemblyName(char* absolutePath, char** pBstr, LStr*** errStrOut)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			DNError dnErr = null;
			
			try
			{
				if(absolutePath != null)
				{
					IntPtr ptr = DNObjUtils.ToBSTR(AssemblyName.GetAssemblyName(new String(absolutePath)).FullName);
					*pBstr =(char*) ptr.ToPointer();
				}
				else
				{
					// A null path fails without a message, since dnErr stays null.
					returnVal = DNConstants.kDNErrInvalidParam;
				}
			}
			catch(System.IO.FileNotFoundException ex)
			{
				// The codes set in these catches last only when DNErrorFromException returns null;
				// otherwise ExtractErrorMsg below replaces them with the DNError's own code and
				// writes its message.
				dnErr = DNError.DNErrorFromException(ex);
				returnVal = DNConstants.kDNErrLoadingAssembly;
			}
			catch(System.BadImageFormatException ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				returnVal = DNConstants.kDNErrInternal;
			}
			catch(Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				returnVal = DNConstants.kDNErrInternal;
			}

			if(dnErr != null)
			{
				returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
			}
			return returnVal;
		}

		/// <summary>
		/// new String on a null char pointer gives an empty string, so a null typeName becomes a
		/// lookup of the empty name. The info is written into the caller's struct and released with
		/// DNFreeLVClassInfo.
		/// </summary>
		private unsafe Int32 DNGetClassInfo(LVAssembly* lvAssembly, char* typeName, LVClassInfo* pClassInfo)
		{			
			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				DNReflect.GetClassInfoForType(GetType(lvAssembly, new String(typeName)), pClassInfo);
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		private unsafe Int32 DNFreeLVClassInfo(LVClassInfo* pClassInfo)
		{
			if(pClassInfo == null)
			{
				return DNConstants.kNI_NOERROR;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				DNReflect.FreeClassInfo(pClassInfo);
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Fills the namespace data of pAsmInfo in place and passes flags on to DNReflect
		/// unchanged. The exception is still converted, but every failure returns
		/// kDNErrListingClasses whatever its cause.
		/// </summary>
		private unsafe Int32 DNListClassesInAssembly(LVAssemblyInfo* pAsmInfo, Int32 flags)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				DNReflect.ListNameSpaces(GetAssembly(pAsmInfo), flags, pAsmInfo);
			}
			catch( Exception ex)
			{
				DNError.DNErrorFromException(ex);
				returnVal = DNConstants.kDNErrListingClasses;
			}

			return returnVal;
		}

		/// <summary>
		/// Releases numElems entries of an array produced by the class listing; a null array is
		/// success.
		/// </summary>
		private unsafe Int32 DNFreeNamespaceArray(LVNamespaceInfo** ppNameSpaceArray, Int32 numElems)
		{
			if(ppNameSpaceArray == null)
			{
				return DNConstants.kNI_NOERROR;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				DNReflect.FreeNamespaceArray(ppNameSpaceArray, numElems);
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Clears *ppMethodList first, so the finally can tell whether anything was built. Any
		/// nonzero bLoadMeths means true. As with the other listing entries, every failure returns
		/// one fixed code, here kDNErrListingMethods.
		/// </summary>
		private unsafe Int32 DNListMethodsInClass (LVAssembly* lvAssembly, char* typeName, LVMethList** ppMethodList, Int32 bLoadMeths)
		{		
			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				*ppMethodList = null;
				Type type = GetType(lvAssembly, new String(typeName));
				DNReflect.ListMethodsInClass(type, ppMethodList, bLoadMeths != 0);
			}
			catch( Exception ex)
			{
				DNError.DNErrorFromException(ex);
				returnVal = DNConstants.kDNErrListingMethods;
			}
			finally
			{
				if(returnVal != DNConstants.kNI_NOERROR)
				{
					//Need to free the *ppMethodList if it is not null
					if(*ppMethodList != null)
					{
						// This free takes the list pointer itself, unlike DNFreeAssemblyList,
						// which takes its address.
						DNFreeLVMethList(*ppMethodList);
						*ppMethodList = null;
					}
				}
			}
			return returnVal;
		}

		private unsafe Int32 DNFreeLVMethList (LVMethList* pMethodList)
		{
			if(pMethodList == null)
			{
				return DNConstants.kNI_NOERROR;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				DNReflect.FreeMethodList(pMethodList);
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Same flow as DNListMethodsInClass, for properties; every failure returns
		/// kDNErrListingProps.
		/// </summary>
		private unsafe Int32 DNListPropsInClass (LVAssembly* lvAssembly, char* typeName, LVPropList** ppPropList)
		{							
			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				*ppPropList = null;
				DNReflect.ListPropsInClass(GetType(lvAssembly, new String(typeName)), ppPropList);
			}
			catch( Exception ex)
			{
				DNError.DNErrorFromException(ex);
				returnVal = DNConstants.kDNErrListingProps;
			}
			finally
			{
				if(returnVal != DNConstants.kNI_NOERROR)
				{
					//Need to free the *ppPropList if it is not null
					if(*ppPropList != null)
					{
						DNFreeLVPropList(*ppPropList);
						*ppPropList = null;
					}
				}
			}
			
			return returnVal;
		}

		private unsafe Int32 DNFreeLVPropList (LVPropList * pPropList)
		{
			if(pPropList == null)
			{
				return DNConstants.kNI_NOERROR;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				DNReflect.FreePropertyList(pPropList);
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Same flow again, for events; every failure returns kDNErrListingEvents.
		/// </summary>
		private unsafe Int32 DNListEventsInClass (LVAssembly* lvAssembly, char* typeName, LVEventList** ppEventList)
		{								
			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				*ppEventList = null;
				DNReflect.ListEventsInClass(GetType(lvAssembly, new String(typeName)), ppEventList);
			}
			catch( Exception ex)
			{
				DNError.DNErrorFromException(ex);
				returnVal = DNConstants.kDNErrListingEvents;
			}
			finally
			{
				if(returnVal != DNConstants.kNI_NOERROR)
				{
					//Need to free the *ppEventList if it is not null
					if(*ppEventList != null)
					{
						DNFreeLVEventList(*ppEventList);
						*ppEventList = null;
					}
				}
			}
			return returnVal;
		}

		private unsafe Int32 DNFreeLVEventList (LVEventList* pEventList)
		{
			if(pEventList == null)
			{
				return DNConstants.kNI_NOERROR;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				DNReflect.FreeEventList(pEventList);
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// *retval is 1 when an instance of the child type can be assigned to the parent type. The
		/// same type, a base class or an implemented interface as parent all give 1; the reverse
		/// direction, base as child and derived as parent, gives 0.
		/// </summary>
		private unsafe Int32 DNClassInheritsFrom(LVAssembly* childAssembly, char* childTypeName, 
			LVAssembly* parentAssembly, char* parentTypeName, Int32* retval)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{			
				Type childTypeObj = GetType(childAssembly, new String(childTypeName));
				Type parentTypeObj = GetType(parentAssembly, new String(parentTypeName));
				*retval = parentTypeObj.IsAssignableFrom(childTypeObj) ? 1 : 0;
			}
			catch( Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}			
			return returnVal;
		}

		/// <summary>
		/// Chooses an image in this order: the type's ToolboxBitmapAttribute (inherited ones
		/// count), else a bitmap resource found from the type, else the DefaultControl.bmp resource
		/// of the Windows Forms Control class. It returns the image as an HICON that the caller
		/// owns and must destroy. If all three yield nothing, *phIcon is set to null with a success
		/// status.
		/// </summary>
		private unsafe Int32 DNGetIconForType(LVAssembly* lvAssembly, char* typeName, HICON__** phIcon, LStr*** errStrOut)
		{			
			Image icon;
			Int32 returnVal = DNConstants.kNI_NOERROR;
			DNError dnErr = null;
			try
			{
				Type type = GetType(lvAssembly, new String(typeName));
				icon = null;

				// Try to get the ToolboxBitmapAttribute
				object[] attributes = type.GetCustomAttributes (typeof(ToolboxBitmapAttribute), true );
                if (attributes != null && attributes.Length > 0)
                {
                    // Only the first attribute is used when several are found.
                    icon = ((ToolboxBitmapAttribute)attributes[0]).GetImage(type);
                }
                else
                {
                    // Try to use the resource associated with the type to lookup its bitmap.
                    icon = ToolboxBitmapAttribute.GetImageFromResource(type, null, false);
                }				

				if(icon == null)
				{
					// If the resource couldn't be found, set the image to the default 
					// icon.
					icon = ToolboxBitmapAttribute.GetImageFromResource(typeof(System.Windows.Forms.Control), 
						"DefaultControl.bmp", false);
				}

				IntPtr imagePtr = System.IntPtr.Zero;
				if(icon != null)
				{
					// GetHicon exists only on Bitmap, so any other Image kind is copied into a new
					// Bitmap first.
					Bitmap imageObj = icon as Bitmap;
					if(imageObj == null)
					{
						imageObj = new Bitmap(icon);
					}
					imagePtr = imageObj.GetHicon();

				}
				*phIcon = (HICON__*)imagePtr.ToPointer();
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			
			return returnVal;
		}

		/// <summary>
		/// Asks DNRuntime for the license key stored under the type's full name and returns it as a
		/// BSTR the caller owns. A null out-pointer is rejected before any lookup.
		/// </summary>
		private unsafe Int32 DNGetRuntimeLicenseKey(LVAssembly* lvAssembly, char* typeName, char** pbstrLicenseKey, LStr*** errStrOut)
		{
			if(pbstrLicenseKey == null)
			{
				return DNConstants.kDNErrInvalidParam;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			DNError dnErr = null;
			try
			{
				Type type = GetType(lvAssembly, new String(typeName));
				IntPtr bstrLicenseKey = DNObjUtils.ToBSTR(m_runtime.GetRuntimeLicenseKey(type.FullName));
				*pbstrLicenseKey = (char*)bstrLicenseKey.ToPointer();
			}
			catch(Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Stores the key with DNRuntime under the type's full name. bstrLicenseKey must be a real
		/// BSTR, because PtrToStringBSTR takes the length from the prefix before the characters,
		/// not from a terminator.
		/// </summary>
		private unsafe Int32 DNSetRuntimeLicenseKey(LVAssembly* lvAssembly, char* typeName, char* bstrLicenseKey, LStr*** errStrOut)
		{
			if(bstrLicenseKey == null)
			{
				return DNConstants.kDNErrInvalidParam;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			DNError dnErr = null;
			try
			{
				Type type = GetType(lvAssembly, new String(typeName));
				String licenseKey = Marshal.PtrToStringBSTR((IntPtr) bstrLicenseKey);
				m_runtime.SetRuntimeLicenseKey(type.FullName, licenseKey);
			}
			catch(Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}
		/// <summary>
		/// Gets or sets a property of the object behind objectId through DNRuntime. *pParam is an
		/// in/out object handle: its target is the value passed in, and afterwards it holds a new
		/// handle for the value after the call. A nonzero getProp selects get, and *td is passed on
		/// as a raw descriptor pointer.
		/// </summary>
		private unsafe Int32 DNInvokeProperty(Int32 invokeType, LVAssembly* lvAssembly, char* typeName, long objectId, char* propertyName, 
			long* pParam, LVAssembly* lvPropTypeAssembly, char * propTypeName, Int32 getProp, IlvTypeDescriptor** td, LStr*** errStrOut)
		{

			Int32 returnVal;
			DNError dnErr;
			Object objParam = null;
			returnVal = DNConstants.kNI_NOERROR;
			


			try
			{
				String propName = new String(propertyName);
				Type lvType = GetType(lvAssembly, new String(typeName));
				Type propType = GetType(lvPropTypeAssembly, new String(propTypeName));
				ObjectId paramId = new ObjectId(*pParam);
				objParam = paramId.Target;
				ObjectId targetObjId = new ObjectId(objectId);
				Object targetObj = targetObjId.Target;
                IntPtr tdPtr = (IntPtr)(*td);

				Boolean isProperty = getProp != 0;

				m_runtime.InvokeProperty(invokeType, lvType, targetObj, propName, propType, isProperty, ref objParam, tdPtr);
				paramId = new ObjectId(objParam);
				*pParam = paramId.ToNative();
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			
			return returnVal;
		}

		/// <summary>
		/// Field counterpart of DNInvokeProperty, with the same in/out handle in *pParam; a nonzero
		/// getField means read.
		/// </summary>
		private unsafe Int32 DNGetSetField(Int32 invokeType, LVAssembly* lvAssembly, char* typeName, long objectId, char* fieldName, long* pParam, Int32 getField, LStr*** errStrOut)
		{

			Int32 returnVal;
			DNError dnErr;
			Object objParam = null;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				Type lvType = GetType(lvAssembly, new String(typeName));

				ObjectId paramId = new ObjectId(*pParam);
				objParam = paramId.Target;
				ObjectId targetObjId = new ObjectId(objectId);
				Object targetObj = targetObjId.Target;

				Boolean isField = getField != 0;

				m_runtime.GetSetField(invokeType, lvType, targetObj, new String(fieldName), isField, ref objParam);

				paramId = new ObjectId(objParam);
				*pParam = paramId.ToNative();
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			
			return returnVal;
		}

		/// <summary>
		/// paramDataArray holds one object handle per argument. After construction, each slot whose
		/// paramFlagArray entry is nonzero is overwritten with a new handle for args[i], so by-ref
		/// constructor outputs reach the caller. E.g. flags {0,1} with handles {h0,h1}: only slot 1
		/// is replaced. The new instance's handle goes to *pInstance.
		/// </summary>
		private unsafe Int32 DNCreateInstanceInDomain(Int32 isDesigntime, LVAssembly* lvAssembly, char* typeName, Int32 numParams, Int32* paramFlagArray, long* paramDataArray, long* pInstance, long licenseContext, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				Type type = GetType(lvAssembly, new String(typeName));
				Object[] args = new Object[numParams];
				for (Int32 i = 0; i < numParams; i++)
				{
					args[i] = new ObjectId(paramDataArray[i]).Target;
				}
				// isDesigntime and licenseContext pass straight to DNRuntime; the context is a
				// handle as made by DNCreateLicenseContext.
				Object instance = m_runtime.CreateInstance(type, args, isDesigntime, licenseContext);
				for (Int32 i = 0; i < numParams; i++)
				{
					if (paramFlagArray[i] != 0)
					{
						paramDataArray[i] = new ObjectId(args[i]).ToNative();
					}
				}
				*pInstance = new ObjectId(instance).ToNative();
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Layout of wcharArr: triple 0 (type name, assembly name, assembly path) names the class,
		/// and triple i+1 names the type of parameter i. With numParams 2, entries 0..2 are the
		/// class, 3..5 parameter 0 and 6..8 parameter 1. LVData[i] and tdrArr[i] carry parameter
		/// i's data and descriptor; they are converted in, and for by-ref slots written back after
		/// construction.
		/// </summary>
		private unsafe Int32 DNCreateInstanceInDomainNew(Int32 isDesigntime, Int32 numParams, Int32* paramFlagArray, long* classInstance, long licenseContext, byte** LVData, char** wcharArr, IlvTypeDescriptor** tdrArr, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				Type type = GetTypeFromTriple(wcharArr, 0);
				Object[] args = GetParams(numParams, paramFlagArray, LVData, wcharArr, tdrArr, new Type[numParams]);
				Object instance = m_runtime.CreateInstance(type, args, isDesigntime, licenseContext);
				SetByRefParams(args, paramFlagArray, LVData, tdrArr);
				*classInstance = new ObjectId(instance).ToNative();
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Calls a method on the object behind objectId, or on a member reached from it: propArr
		/// and isField name nProps properties or fields read one after another, and the method is
		/// looked up on the last value's runtime type. invokeType serves as BindingFlags for the
		/// first step, or for the method lookup if nProps is 0, and becomes Public|Instance after
		/// any step. A non-void result goes to LVData[numParams] with tdrArr[numParams], so those
		/// arrays then need numParams+1 entries.
		/// </summary>
		private unsafe Int32 DNInvokeMethod(Int32 invokeType, long objectId, char* methodName, Int32 numParams, Int32* paramFlagArray, byte** LVData, Int32 nProps, char** propArr, Int32* isField, char** wcharArr, IlvTypeDescriptor** tdrArr, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				Type type = GetTypeFromTriple(wcharArr, 0);
				Object target = GetMembers(ref invokeType, ref type, new ObjectId(objectId).Target, propArr, isField, nProps);
				Type[] paramTypes = new Type[numParams];
				Object[] args = GetParams(numParams, paramFlagArray, LVData, wcharArr, tdrArr, paramTypes);
				String name = new String(methodName);
				// Picks the overload by exact parameter types, by-ref ones made with
				// MakeByRefType; a mismatch in any triple gives null and kDNErrMemberNotFound.
				MethodInfo method = type.GetMethod(name, (BindingFlags)invokeType, null, paramTypes, null);
				if (method == null)
				{
					throw new DNError(DNConstants.kDNErrMemberNotFound, "no method " + name + " in " + type.FullName);
				}
				// Invoke writes by-ref outputs back into args, and SetByRefParams then copies them
				// into the flagged LVData slots. A null result is skipped by DNConvertToLVType,
				// which leaves the return slot untouched.
				Object result = method.Invoke(target, args);
				SetByRefParams(args, paramFlagArray, LVData, tdrArr);
				if (method.ReturnType != typeof(void))
				{
					DNConvertToLVType(result, LVData[numParams], tdrArr[numParams]);
				}
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Runs numProplists property-node rows against the object behind objectId. The names for
		/// all rows lie one after another from wcharArr+3, with row r using listCount[r] of them,
		/// and isFieldArr runs parallel to the names. A nonzero isRead[r] reads the last name into
		/// LVData[r]; zero converts LVData[r] to the member's type and writes it. Rows run in
		/// order, and the first failure stops the rest, with earlier writes already done.
		/// </summary>
		private unsafe Int32 DNPropNodeSetGet(long objectId, Int32 invokeType, byte** LVData, Int32* isRead, Int32* isFieldArr, Int32 numProplists, Int32* listCount, char** wcharArr, IlvTypeDescriptor** tdrArr, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				Type type = GetTypeFromTriple(wcharArr, 0);
				Object target = new ObjectId(objectId).Target;
				char** names = wcharArr + 3;
				for (Int32 r = 0; r < numProplists; r++)
				{
					// Row r: a chain of listCount[r] names, the last one read or written.
					Int32 last = listCount[r] - 1;
					// Copies, because GetMembers rewrites the flags and the type through ref; each
					// row starts again from the object's type and the original flags.
					Int32 flags = invokeType;
					Type ownerType = type;
					Object owner = GetMembers(ref flags, ref ownerType, target, names, isFieldArr, last);
					String name = new String(names[last]);
					Object value = null;
					if (isRead[r] == 0)
					{
						DNConvertToDNType(LVData[r], tdrArr[r], m_runtime.MemberType(flags, ownerType, name, isFieldArr[last] != 0), ref value);
					}
					GetSetMember(flags, ownerType, owner, name, isFieldArr[last], isRead[r] != 0, ref value);
					if (isRead[r] != 0)
					{
						DNConvertToLVType(value, LVData[r], tdrArr[r]);
					}
					names += listCount[r];
					isFieldArr += listCount[r];
				}
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		// The type named by the triple (type name, assembly name, assembly path) at wcharArr[3 * index].
		private unsafe Type GetTypeFromTriple(char** wcharArr, Int32 index)
		{
			return GetType(new String(wcharArr[3 * index]), new String(wcharArr[3 * index + 1]), new String(wcharArr[3 * index + 2]));
		}

		// Parameter i: LabVIEW data LVData[i], of the type named by the triple after the class's.
		private unsafe Object[] GetParams(Int32 numParams, Int32* paramFlagArray, byte** LVData, char** wcharArr, IlvTypeDescriptor** tdrArr, Type[] paramTypes)
		{
			// Also fills paramTypes: parameter i's type, made by-ref when paramFlagArray[i] is
			// nonzero, for the exact-signature lookup in DNInvokeMethod.
			Object[] args = new Object[numParams];
			for (Int32 i = 0; i < numParams; i++)
			{
				Type type = GetTypeFromTriple(wcharArr, i + 1);
				DNConvertToDNType(LVData[i], tdrArr[i], type, ref args[i]);
				paramTypes[i] = (paramFlagArray[i] != 0) ? type.MakeByRefType() : type;
			}
			return args;
		}

		/// <summary>
		/// Copies back only the flagged slots; the loop runs to args.Length, so paramFlagArray,
		/// LVData and tdrArr need at least that many entries.
		/// </summary>
		private unsafe void SetByRefParams(Object[] args, Int32* paramFlagArray, byte** LVData, IlvTypeDescriptor** tdrArr)
		{
			for (Int32 i = 0; i < args.Length; i++)
			{
				if (paramFlagArray[i] != 0)
				{
					DNConvertToLVType(args[i], LVData[i], tdrArr[i]);
				}
			}
		}

		// Gets the properties or fields named one after the other, from target on.
		private unsafe Object GetMembers(ref Int32 invokeType, ref Type type, Object target, char** names, Int32* isField, Int32 count)
		{
			// Each step reads one member of the current value and makes the result the next
			// target. type becomes that result's runtime type and invokeType becomes
			// Public|Instance, and both go back through ref. With count 0 the target comes back
			// unchanged and both ref values stay as given. A null value in the chain makes GetType
			// throw.
			for (Int32 i = 0; i < count; i++)
			{
				Object value = null;
				GetSetMember(invokeType, type, target, new String(names[i]), isField[i], true, ref value);
				target = value;
				type = target.GetType();
				invokeType = (Int32)(BindingFlags.Public | BindingFlags.Instance);
			}
			return target;
		}

		/// <summary>
		/// Routes to DNRuntime's field or property access according to isField; a property gets no
		/// explicit type and a zero descriptor pointer.
		/// </summary>
		private void GetSetMember(Int32 invokeType, Type type, Object target, String name, Int32 isField, Boolean get, ref Object value)
		{
			if (isField != 0)
			{
				m_runtime.GetSetField(invokeType, type, target, name, get, ref value);
			}
			else
			{
				m_runtime.InvokeProperty(invokeType, type, target, name, null, get, ref value, IntPtr.Zero);
			}
		}

		/// <summary>
		/// Registers (nonzero bReg) or unregisters a handler for szEventName on the object behind
		/// objectId. The native pointers vepp and userParam and the 32-bit cookie are not read
		/// here; they go to DNRuntime as IntPtr values.
		/// </summary>
		private unsafe Int32 DNRegisterEvent(Int32 bReg, LVAssembly* lvAssembly, char* typeName, long objectId, UInt32 eType, UInt32 eFlags, char* szEventName, void *vepp, UInt32 cookie, void* userParam, LStr*** errStrOut)
		{

			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				Type lvType = GetType(lvAssembly, new String(typeName));

				String eventName = new String(szEventName);
						
                IntPtr userDefinedParam = (IntPtr) userParam;
                IntPtr cookieObject = (IntPtr)cookie;

                IntPtr eventInfoInteropStruct = (IntPtr) vepp;
				ObjectId targetObjId = new ObjectId(objectId);

				Boolean isReg = bReg != 0;
								
                m_runtime.RegisterEvent (isReg, lvType, targetObjId, (Int32)eType, (Int32)eFlags, eventName, eventInfoInteropStruct, cookieObject, userDefinedParam);
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			
			return returnVal;
		}

		/// <summary>
		/// DNRuntime fills the caller's LVTypeInfo, which is later released through
		/// DNFreeLVTypeInfo.
		/// </summary>
		private unsafe Int32 DNGetTypeInfoForObject (Int64 objectId, LVTypeInfo* pTypeInfo, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				IntPtr typeInfoPtr = (IntPtr)pTypeInfo;

				ObjectId objParamId = new ObjectId(objectId);
				m_runtime.GetTypeInfoForObject(objParamId, typeInfoPtr);
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			
			return returnVal;
		}

		/// <summary>
		/// A null pointer is success; otherwise DNRuntime releases what it put into the struct.
		/// </summary>
		private unsafe Int32 DNFreeLVTypeInfo (LVTypeInfo* pTypeInfo)
		{
			if(pTypeInfo == null)
			{
				return DNConstants.kNI_NOERROR;
			}

			Int32 returnVal;
			DNError dnErr;

			returnVal = DNConstants.kNI_NOERROR;
			try
			{
				IntPtr typeInfoPtr = (IntPtr)pTypeInfo;
				m_runtime.FreeTypeInfo(typeInfoPtr);
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Returns the COM IUnknown pointer that DNRuntime produces for the object behind the
		/// handle.
		/// </summary>
		private unsafe Int32 DNGetIUnknownForObject (Int64 objectId, IUnknown** ppIUnknown, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				ObjectId objParamId = new ObjectId(objectId);
				IntPtr iUnknownVal = m_runtime.GetIUnknownForObject(objParamId);
				*ppIUnknown = (IUnknown*) iUnknownVal.ToPointer();
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Has DNRuntime map a COM IUnknown to a managed object and returns a handle for it.
		/// </summary>
		private unsafe Int32 DNGetObjectForIUnknown (IUnknown* pIUnknown, long* pObjectId, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				IntPtr iUnknownVal = (IntPtr) pIUnknown;
				ObjectId objParamId = m_runtime.GetObjectForIUnknown(iUnknownVal);
				*pObjectId = objParamId.ToNative();
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Internal overload used by the parameter and property-node paths; it converts LabVIEW
		/// data to a managed value of the given type and throws instead of returning a status.
		/// </summary>
		private unsafe void DNConvertToDNType(void* pLvData, IlvTypeDescriptor* td, Type type, ref object pDNData)
		{
			IntPtr tdPtr = (IntPtr)td;
            IntPtr pLvDataPtr = (IntPtr)pLvData;
            pDNData = m_runtime.ConvertToDNTypeNew(pLvDataPtr, tdPtr, type);
		}

		/// <summary>
		/// Entry-point overload: converts LabVIEW data and returns a handle in *pDNData. A null
		/// typeName skips the type lookup and passes a null target type to DNRuntime.
		/// </summary>
		private unsafe Int32 DNConvertToDNType(void* pLvData, IlvTypeDescriptor* td, LVAssembly* lvAssembly, char* typeName, long* pDNData, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				Type type = null;
				if(typeName != null)
				{
					type = GetType(lvAssembly, new String (typeName));
				}

				IntPtr tdPtr = (IntPtr)td;
                IntPtr pLvDataPtr = (IntPtr)pLvData;
                ObjectId returnObjId = m_runtime.ConvertToDNType(pLvDataPtr, tdPtr, type);
				*pDNData = returnObjId.ToNative();
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// A null managed value writes nothing, so the LabVIEW buffer keeps what it held.
		/// </summary>
		private unsafe void DNConvertToLVType(Object pDNDataObject, void* pLvData, IlvTypeDescriptor* td)
		{
			if(pDNDataObject != null)
			{
				IntPtr pLvDataPtr = (IntPtr)pLvData;
				IntPtr tdPtr = (IntPtr)td;
				m_runtime.ConvertToLVTypeNew(pDNDataObject, pLvDataPtr, tdPtr);
			}
		}

		/// <summary>
		/// Converts the object behind *pDNDataObject into the LabVIEW buffer. With a nonzero
		/// bFreeData the handle is freed afterwards, but only after a successful conversion, since
		/// an exception skips Free.
		/// </summary>
		private unsafe Int32 DNConvertToLVType(long* pDNDataObject, void* pLvData, IlvTypeDescriptor* td, Int32 bFreeData, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				ObjectId objId = new ObjectId(*pDNDataObject);
				DNConvertToLVType(objId.Target, pLvData, td);
				if (bFreeData != 0)
				{
					objId.Free();
				}
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// *isOK is 1 when DNRuntime reports that the object can be cast to the named type.
		/// </summary>
		private unsafe Int32 DNIsDownCastOK(long objectId, LVAssembly* lvAssembly, char* typeName, Int32* isOK, LStr*** errStrOut)
		{
			Int32 returnVal;
			DNError dnErr;
			returnVal = DNConstants.kNI_NOERROR;

			try
			{
				Type type = GetType(lvAssembly, new String(typeName));

				ObjectId objParamId = new ObjectId(objectId);
				*isOK = m_runtime.IsDownCastOK(objParamId, type) ? 1 : 0;
			}
			catch (Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}

			return returnVal;
		}

		/// <summary>
		/// Handle 0 is a successful no-op. Errors go through ExtractErrorMsg with no output string,
		/// so only the code reaches the caller.
		/// </summary>
		private unsafe Int32 DNCloseInstance(long instance, Int32 removeObjFromSyncInvokeTable)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			if(instance != 0)
			{
				try
				{
					ObjectId ptrObj = new ObjectId(instance);
					m_runtime.FreeInstance(ptrObj, removeObjFromSyncInvokeTable);
				}
				catch (Exception ex)
				{
					DNError dnErr = DNError.DNErrorFromException(ex);
					if(dnErr != null)
					{
						returnVal = DNError.ExtractErrorMsg(dnErr, null);
					}
					else
					{
						returnVal = DNConstants.kDNErrInternal;
					}
				}
			}
			return returnVal;
		}

		/// <summary>
		/// usageMode 0 gives a design-time context and any other value a runtime one. The context
		/// is held behind a new handle, which is written only when licenseContext is not null.
		/// </summary>
		private unsafe Int32 DNCreateLicenseContext(long* licenseContext, Int32 usageMode, LStr*** errStrOut)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			DNError dnErr = null;
			try
			{
				LicenseUsageMode licenseMode = LicenseUsageMode.Runtime;
				if (usageMode == 0)
				{
					licenseMode = LicenseUsageMode.Designtime;
				}

				LVLicenseContext context = new LVLicenseContext(licenseMode);
				ObjectId obj =  new ObjectId(context);
				
				if (licenseContext != null)
					*licenseContext = obj.ToNative();
			}
			catch(Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}
		/// <summary>
		/// Frees a handle from DNCreateLicenseContext; 0 is ignored.
		/// </summary>
		private unsafe Int32 DNDestroyLicenseContext(long licenseContext, LStr*** errStrOut)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			DNError dnErr = null;
			try
			{
				if (licenseContext != 0)
				{
					ObjectId obj = new ObjectId(licenseContext);
					obj.Free();
				}


			}
			catch(Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}
		/// <summary>
		/// Returns the key saved in the context for the type's full name, as a BSTR the caller
		/// owns. A zero context, a null out-pointer or a null handle target returns success and
		/// leaves *bstrLicenseKey as it was. A handle to anything other than an LVLicenseContext
		/// fails the cast, and the catch returns the mapped error.
		/// </summary>
		private unsafe Int32 DNGetSavedLicenseKey(long licenseContext, LVAssembly* lvAssembly, char* typeName, char** bstrLicenseKey,LStr*** errStrOut)
		{
			Int32 returnVal = DNConstants.kNI_NOERROR;
			DNError dnErr = null;
			try
			{
				if(licenseContext != 0 && bstrLicenseKey != null)
				{
					// Unbox the context as a LVLicenseContext object

					ObjectId instObj = new ObjectId(licenseContext);
					LVLicenseContext obj = (LVLicenseContext) instObj.Target;
					if(obj != null)
					{
						Type type = GetType(lvAssembly, new String(typeName));
						IntPtr licenseKey = DNObjUtils.ToBSTR(obj.GetSavedLicenseKey(type.FullName));
						*bstrLicenseKey = (char*)licenseKey.ToPointer();
					}
				}
				
			}
			catch(Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}
		/// <summary>
		/// Saves the key in the context for the type. The context takes the Type itself here, while
		/// the runtime-key entry points pass the full name. A zero context or a null handle target
		/// succeeds without saving.
		/// </summary>
		private unsafe Int32 DNSetSavedLicenseKey(long licenseContext, LVAssembly* lvAssembly, char* typeName,
			char* bstrLicenseKey, LStr*** errStrOut)
		{
			if(bstrLicenseKey == null)
			{
				return DNConstants.kDNErrInvalidParam;
			}


			Int32 returnVal = DNConstants.kNI_NOERROR;
			DNError dnErr = null;
			try
			{
				if (licenseContext != 0)
				{
					ObjectId instObj = new ObjectId(licenseContext);
					LVLicenseContext obj = (LVLicenseContext) instObj.Target;
					if(obj != null)
					{
						Type type = GetType(lvAssembly, new String(typeName));
						String licenseKey = Marshal.PtrToStringBSTR((IntPtr) bstrLicenseKey);
						obj.SetSavedLicenseKey(type, licenseKey);
					}
				}
			}
			catch(Exception ex)
			{
				dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = DNError.ExtractErrorMsg(dnErr, errStrOut);
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Registers each element's name/path pair with the resolver hooked in Initialize, so later
		/// failed loads of those names can use those paths. size counts elements, and 0 does
		/// nothing. A failure partway leaves the earlier pairs registered.
		/// </summary>
		private unsafe Int32 DNSetAssemblyResolvePaths(LVAssembly** lvAssemblyArray, ulong size)
		{
			if(lvAssemblyArray == null)
			{
				return DNConstants.kDNErrInvalidParam;
			}

			Int32 returnVal = DNConstants.kNI_NOERROR;
			try
			{
				for (ulong i = 0; i < size; i++)
				{
					CompInfoAssemblyResolver.RegisterAssemblyPath(new String(lvAssemblyArray[i]->asmName), new String(lvAssemblyArray[i]->asmPath));
				}
			}
			catch(Exception ex)
			{
				DNError dnErr = DNError.DNErrorFromException(ex);
				if(dnErr != null)
				{
					returnVal = dnErr.ErrorCode;
				}
				else
				{
					returnVal = DNConstants.kDNErrInternal;
				}
			}
			return returnVal;
		}

		/// <summary>
		/// Opens an IPC remoting channel so remoted objects here can be reached from outside this
		/// domain. The port name carries a fresh GUID plus the process id, e.g. prefix@guid@1234 in
		/// process 1234, so each call gets a distinct port; the channel name carries only the GUID.
		/// TypeFilterLevel.Low limits server-side deserialization to the basic remoting type set.
		/// </summary>
		private void RegisterForDotNetRemoting()
		{
			BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
			BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
			serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

			Guid guid = Guid.NewGuid();
			String uniqueStringRep = guid.ToString();
			String pid = Convert.ToString(System.Diagnostics.Process.GetCurrentProcess().Id);
			Hashtable properties = new Hashtable();
			String portNameKey = "portName";
			String nameKey = "name";
			String portName = "NationalInstruments_LabVIEW_Server_IpcChannel_portName" + "@" + uniqueStringRep + "@" + pid;
			String channelName = "NationalInstruments_LabVIEW_Server_IpcChannel_channelName" + "@" + uniqueStringRep;
			properties.Add (portNameKey, portName);
			properties.Add (nameKey, channelName);
			
			IpcChannel channel = new IpcChannel (properties, clientProvider, serverProvider);
			// Kept in a field so that the channel object stays referenced.
			m_channel = channel;

			ChannelServices.RegisterChannel (channel, false);
		}

		/// <summary>
		/// Static handler for the domain's UnhandledException event; it passes the exception's
		/// stack trace, as an ANSI string, to Module1's logger.
		/// </summary>
		private static unsafe void UnhandledAppDomainException(Object sender, UnhandledExceptionEventArgs eventArgs)
		{
			Exception e =  (Exception) eventArgs.ExceptionObject;
			if (e != null)
			{
				Module1.LogUnhandledDotNetExceptionException((char*)DNObjUtils.ToAnsiString(e.StackTrace));
			}						
		}

		/// <summary>
		/// Passes the delegate through the strncpy import; the result is the delegate's marshaled
		/// function pointer, valid only while the delegate stays alive.
		/// </summary>
		private unsafe IntPtr GetFunctionPointerForDelegate(Delegate d)
		{
        	return (IntPtr) (strncpy(d, IntPtr.Zero, 0));
		}
		
		/// <summary>
		/// Domain id from Initialize, returned by AppDomainId.
		/// </summary>
		private Int64 m_appDomain;
		private DNRuntime m_runtime;
		/// <summary>
		/// Guards both caches; created in Initialize.
		/// </summary>
		private Object m_objLock;		
		/// <summary>
		/// Holds the channel registered by RegisterForDotNetRemoting.
		/// </summary>
		private Object m_channel;
		/// <summary>
		/// Assembly name to loaded Assembly.
		/// </summary>
		private Hashtable m_AssemblyHandles;
		/// <summary>
		/// Assembly name plus type name to Type.
		/// </summary>
		private Hashtable m_Types;
		/// <summary>
		/// These delegates back the function pointers in the caller's table and must live as long
		/// as that table is used.
		/// </summary>
		private dGetCLRVersion m_dGetCLRVersion;
		private dFreeCLRVersion m_dFreeCLRVersion;
		private dListAssembliesInGAC m_dListAssembliesInGAC;
		private dListAllLoadedAssemblies m_dListAllLoadedAssemblies;
		private dGetReferencedAssemblies m_dGetReferencedAssemblies;
		private dFreeAssemblyList m_dFreeAssemblyList;
		private dFreeAssemblyInfoForDisplayList m_dFreeAssemblyInfoForDisplayList;
		private dDiscoverAssembly m_dDiscoverAssembly;
		private dFreeAssembly m_dFreeAssembly;
		private dLookupAssemblyName m_dLookupAssemblyName;
		private dListClassesInAssembly m_dListClassesInAssembly;
		private dFreeNamespaceArray m_dFreeNamespaceArray;
		private dGetClassInfo m_dGetClassInfo;
		private dFreeLVClassInfo m_dFreeLVClassInfo;
		private dListMethodsInClass m_dListMethodsInClass;
		private dFreeLVMethList m_dFreeLVMethList;
		private dListPropsInClass m_dListPropsInClass;
		private dFreeLVPropList m_dFreeLVPropList;
		private dListEventsInClass m_dListEventsInClass;
		private dFreeLVEventList m_dFreeLVEventList;
		private dClassInheritsFrom m_dClassInheritsFrom;
		private dGetIconForType m_dGetIconForType;
		private dGetRuntimeLicenseKey m_dGetRuntimeLicenseKey;
		private dSetRuntimeLicenseKey m_dSetRuntimeLicenseKey;
		private dCreateInstanceInDomain m_dCreateInstanceInDomain;
		private dCreateInstanceInDomainNew m_dCreateInstanceInDomainNew;
		private dInvokeMethod m_dInvokeMethod;
		private dPropNodeSetGet m_dPropNodeSetGet;
		private dRegisterEvent m_dRegisterEvent;
		private dGetTypeInfoForObject m_dGetTypeInfoForObject;
		private dFreeLVTypeInfo m_dFreeLVTypeInfo;
		private dGetIUnknownForObject m_dGetIUnknownForObject;
		private dGetObjectForIUnknown m_dGetObjectForIUnknown;
		private dConvertToDNType m_dConvertToDNType;
		private dConvertToLVType m_dConvertToLVType;
		private dIsDownCastOK m_dIsDownCastOK;
		private dCloseInstance m_dCloseInstance;
		private dCreateLicenseContext m_dCreateLicenseContext;
		private dDestroyLicenseContext m_dDestroyLicenseContext;
		private dGetSavedLicenseKey m_dGetSavedLicenseKey;
		private dSetSavedLicenseKey m_dSetSavedLicenseKey;
		private dSetAssemblyResolvePaths m_dSetAssemblyResolvePaths;
		/// <summary>
		/// Set by Initialize and read through Instance.
		/// </summary>
		private static CrossDomainServer m_instance = null;
	}//class CrossDomainServer 
}//namespace NationalInstruments.LabVIEW
