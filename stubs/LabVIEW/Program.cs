// Stand-in for LabVIEW, the host program, which can't be had here: it starts the
// .NET side through Source with the folder of the wrapper, and calls the function table.
using System;
using System.ComponentModel;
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

    static Delegate callback;

    // LabVIEW's callback for the .NET event it registered for.
    static void OnEvent(IntPtr cookie, IntPtr userParam, long eventArgs)
    {
        LVTypeInfo typeInfo;
        ((delegate* unmanaged[Stdcall]<long, LVTypeInfo*, LStr***, int>)table[29])(eventArgs, &typeInfo, null);
        Console.WriteLine("  event callback: cookie {0}, event args a {1}", cookie, new string(typeInfo.typeName));
        ((delegate* unmanaged[Stdcall]<LVTypeInfo*, int>)table[30])(&typeInfo);
        ((delegate* unmanaged[Stdcall]<long, int, int>)table[36])(eventArgs, 0);
    }

    static char* S(string s) => (char*)Marshal.StringToHGlobalUni(s);

    static string Text(LStr** handle) => Marshal.PtrToStringAnsi((IntPtr)(*handle)->str, (*handle)->cnt);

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

        LVAssemblyInfo wrapper = new LVAssemblyInfo();
        fixed (char* name = "NationalInstruments.LabVIEW260", path = wrapperPath)
        {
            wrapper.assembly = new LVAssembly { asmName = name, asmPath = path };
            ((delegate* unmanaged[Stdcall]<LVAssemblyInfo*, int, int>)table[10])(&wrapper, 1);
        }
        Console.WriteLine("ListClassesInAssembly of the wrapper, the classes that can be created:");
        for (int i = 0; i < wrapper.numNamespaces; i++)
            for (int j = 0; j < wrapper.namespaces[i].numClasses; j++)
                Console.WriteLine("  {0}.{1}", new string(wrapper.namespaces[i].name), new string(wrapper.namespaces[i].classes[j]));
        ((delegate* unmanaged[Stdcall]<LVNamespaceInfo**, int, int>)table[11])(&wrapper.namespaces, wrapper.numNamespaces);

        fixed (char* name = "mscorlib", path = "", builder = "System.Text.StringBuilder", domain = "System.AppDomain", obj = "System.Object")
        {
            LVAssembly mscorlib = new LVAssembly { asmName = name, asmPath = path };
            LVClassInfo classInfo;
            ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVClassInfo*, int>)table[12])(&mscorlib, builder, &classInfo);
            Console.Write("GetClassInfo: {0} in {1}, based on", new string(classInfo.type.typeName), new string(classInfo.type.assembly.asmName));
            for (int i = 0; i < classInfo.numBaseTypes; i++)
                Console.Write(" " + new string(classInfo.baseTypes[i].typeName));
            Console.WriteLine();
            ((delegate* unmanaged[Stdcall]<LVClassInfo*, int>)table[13])(&classInfo);

            LVMethList* methods;
            ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVMethList**, int, int>)table[14])(&mscorlib, builder, &methods, 0);
            Console.WriteLine("ListMethodsInClass, the constructors of StringBuilder:");
            for (int i = 0; i < methods->numMethods; i++)
            {
                Console.Write("  " + new string(methods->methods[i].name) + "(");
                for (int j = 0; j < methods->methods[i].numParams; j++)
                    Console.Write((j > 0 ? ", " : "") + new string(methods->methods[i].paramTypes[j]));
                Console.WriteLine(")");
            }
            ((delegate* unmanaged[Stdcall]<LVMethList*, int>)table[15])(methods);

            LVPropList* props;
            ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVPropList**, int>)table[16])(&mscorlib, builder, &props);
            Console.WriteLine("ListPropsInClass of StringBuilder:");
            for (int i = 0; i < props->numProps; i++)
                Console.WriteLine("  {0} {1} read {2} write {3}", new string(props->props[i].propType), new string(props->props[i].name), props->props[i].canRead, props->props[i].canWrite);
            ((delegate* unmanaged[Stdcall]<LVPropList*, int>)table[17])(props);

            LVEventList* events;
            ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVEventList**, int>)table[18])(&mscorlib, domain, &events);
            Console.Write("ListEventsInClass of AppDomain:");
            for (int i = 0; i < events->numEvents; i++)
                Console.Write(" " + new string(events->events[i].name));
            Console.WriteLine();
            ((delegate* unmanaged[Stdcall]<LVEventList*, int>)table[19])(events);

            int inherits;
            ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVAssembly*, char*, int*, int>)table[20])(&mscorlib, builder, &mscorlib, obj, &inherits);
            Console.WriteLine("ClassInheritsFrom StringBuilder System.Object: " + inherits);
        }

        fixed (char* name = "System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", path = "", button = "System.Windows.Forms.Button")
        {
            LVAssembly forms = new LVAssembly { asmName = name, asmPath = path };
            HICON__* icon;
            int err = ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, HICON__**, LStr***, int>)table[21])(&forms, button, &icon, null);
            Console.WriteLine("GetIconForType Button: error {0}, icon 0x{1:x}", err, (long)icon);
        }

        // LabVIEW data: a 1-D array of iL in a handle (Int32 dimSize, then the elements).
        IlvTypeDescriptor element = new IlvTypeDescriptor { typeCode = 0x03 };
        IlvTypeDescriptor array = new IlvTypeDescriptor { typeCode = 0x40, numDims = 1, elementType = &element };
        int** numbers = (int**)Marshal.AllocHGlobal(IntPtr.Size);
        *numbers = (int*)Marshal.AllocHGlobal(4 * sizeof(int));
        (*numbers)[0] = 3;
        (*numbers)[1] = 10; (*numbers)[2] = 20; (*numbers)[3] = 30;
        long id;
        ((delegate* unmanaged[Stdcall]<void*, IlvTypeDescriptor*, LVAssembly*, char*, long*, LStr***, int>)table[33])(&numbers, &array, null, null, &id, null);
        LVTypeInfo typeInfo;
        ((delegate* unmanaged[Stdcall]<long, LVTypeInfo*, LStr***, int>)table[29])(id, &typeInfo, null);
        Console.WriteLine("ConvertToDNType [10, 20, 30]: a {0} of {1}", new string(typeInfo.typeName), new string(typeInfo.assembly.asmName));
        ((delegate* unmanaged[Stdcall]<LVTypeInfo*, int>)table[30])(&typeInfo);
        int** copy = null;
        ((delegate* unmanaged[Stdcall]<long*, void*, IlvTypeDescriptor*, int, LStr***, int>)table[34])(&id, &copy, &array, 1, null);
        Console.WriteLine("ConvertToLVType back: {0} elements, {1} {2} {3}", (*copy)[0], (*copy)[1], (*copy)[2], (*copy)[3]);

        // A StringBuilder through LabVIEW's constructor, invoke and property nodes.
        IlvTypeDescriptor stringTd = new IlvTypeDescriptor { typeCode = 0x30 }, refTd = new IlvTypeDescriptor { typeCode = 0x70 }, intTd = new IlvTypeDescriptor { typeCode = 0x03 };
        char*[] triples = { S("System.Text.StringBuilder"), S("mscorlib"), S(""), S("System.String"), S("mscorlib"), S("") };
        LStr** text = (LStr**)Marshal.AllocHGlobal(IntPtr.Size);
        *text = (LStr*)Marshal.AllocHGlobal(4 + 5);
        (*text)->cnt = 5;
        Marshal.Copy(new[] { (byte)'H', (byte)'e', (byte)'l', (byte)'l', (byte)'o' }, 0, (IntPtr)(*text)->str, 5);
        long sb, result;
        int byVal = 0, length = 0, newLength = 5, isOK;
        LStr** errStr = null;
        int code;
        fixed (char** wcharArr = triples)
        {
            byte** data = stackalloc byte*[] { (byte*)&text, (byte*)&result };
            IlvTypeDescriptor** tds = stackalloc IlvTypeDescriptor*[] { &stringTd, &refTd };
            code = ((delegate* unmanaged[Stdcall]<int, int, int*, long*, long, byte**, char**, IlvTypeDescriptor**, LStr***, int>)table[25])(0, 1, &byVal, &sb, 0, data, wcharArr, tds, &errStr);
            Console.WriteLine("CreateInstanceInDomainNew StringBuilder(\"{0}\"): error {1}", Text(text), code);
            code = ((delegate* unmanaged[Stdcall]<int, long, char*, int, int*, byte**, int, char**, int*, char**, IlvTypeDescriptor**, LStr***, int>)table[26])(20, sb, S("Append"), 1, &byVal, data, 0, null, null, wcharArr, tds, &errStr);
            Console.WriteLine("InvokeMethod Append(\"{0}\"): error {1}, returned the same object: {2}", Text(text), code, new ObjectId(result).Target == new ObjectId(sb).Target);
            ((delegate* unmanaged[Stdcall]<long, int, int>)table[36])(result, 0);

            data[0] = (byte*)&length;
            data[1] = (byte*)&newLength;
            tds[0] = tds[1] = &intTd;
            char** names = stackalloc char*[] { wcharArr[0], wcharArr[1], wcharArr[2], S("Length"), S("Length") };
            int* isRead = stackalloc int[] { 1, 0 }, isField = stackalloc int[] { 0, 0 }, counts = stackalloc int[] { 1, 1 };
            code = ((delegate* unmanaged[Stdcall]<long, int, byte**, int*, int*, int, int*, char**, IlvTypeDescriptor**, LStr***, int>)table[27])(sb, 20, data, isRead, isField, 2, counts, names, tds, &errStr);
            Console.WriteLine("PropNodeSetGet: error {0}, Length was {1}, set to {2}", code, length, newLength);

            data[0] = (byte*)&text;
            tds[0] = &stringTd;
            code = ((delegate* unmanaged[Stdcall]<int, long, char*, int, int*, byte**, int, char**, int*, char**, IlvTypeDescriptor**, LStr***, int>)table[26])(20, sb, S("ToString"), 0, null, data, 0, null, null, wcharArr, tds, &errStr);
            Console.WriteLine("InvokeMethod ToString(): error {0}, \"{1}\"", code, Text(text));

            LVAssembly mscorlib = new LVAssembly { asmName = wcharArr[1], asmPath = wcharArr[2] };
            ((delegate* unmanaged[Stdcall]<long, LVAssembly*, char*, int*, LStr***, int>)table[35])(sb, &mscorlib, S("System.Object"), &isOK, &errStr);
            Console.WriteLine("IsDownCastOK StringBuilder to System.Object: " + isOK);

            long other, textId;
            ((delegate* unmanaged[Stdcall]<void*, IlvTypeDescriptor*, LVAssembly*, char*, long*, LStr***, int>)table[33])(&text, &stringTd, null, null, &textId, null);
            code = ((delegate* unmanaged[Stdcall]<int, LVAssembly*, char*, int, int*, long*, long*, long, LStr***, int>)table[24])(0, &mscorlib, wcharArr[0], 1, &byVal, &textId, &other, 0, &errStr);
            ((delegate* unmanaged[Stdcall]<long, LVTypeInfo*, LStr***, int>)table[29])(other, &typeInfo, null);
            Console.WriteLine("CreateInstanceInDomain {0} from the ObjectId of \"{1}\": error {2}", new string(typeInfo.typeName), Text(text), code);
            ((delegate* unmanaged[Stdcall]<long, int, int>)table[36])(other, 0);

            // .NET events call LabVIEW back: the domain's AssemblyLoad, fired by a load through the table.
            long domain = 0;
            data[0] = (byte*)&domain;
            tds[0] = &refTd;
            char** domainNames = stackalloc char*[] { S("System.AppDomain"), wcharArr[1], wcharArr[2], S("CurrentDomain") };
            ((delegate* unmanaged[Stdcall]<long, int, byte**, int*, int*, int, int*, char**, IlvTypeDescriptor**, LStr***, int>)table[27])(0, 24, data, isRead, isField, 1, counts, domainNames, tds, &errStr);
            callback = new LVEventCallback(OnEvent);
            void* vepp = (void*)Marshal.GetFunctionPointerForDelegate(callback);
            code = ((delegate* unmanaged[Stdcall]<int, LVAssembly*, char*, long, uint, uint, char*, void*, uint, void*, LStr***, int>)table[28])(1, &mscorlib, domainNames[0], domain, 0, 0, S("AssemblyLoad"), vepp, 1, null, &errStr);
            Console.WriteLine("RegisterEvent AppDomain.AssemblyLoad: error " + code);
            LVAssembly xml = new LVAssembly { asmName = S("System.Xml.Linq, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"), asmPath = wcharArr[2] }, xmlOut;
            int isDifferent;
            ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssembly*, int*, int>)table[7])(&xml, &xmlOut, &isDifferent);
            ((delegate* unmanaged[Stdcall]<int, LVAssembly*, char*, long, uint, uint, char*, void*, uint, void*, LStr***, int>)table[28])(0, &mscorlib, domainNames[0], domain, 0, 0, S("AssemblyLoad"), vepp, 1, null, &errStr);
            xml.asmName = S("System.Numerics, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssembly*, int*, int>)table[7])(&xml, &xmlOut, &isDifferent);
            Console.WriteLine("RegisterEvent unregistered, then {0} loaded: no callback", new string(xmlOut.asmName));
        }
        // Licences: a component that LicFileLicenseProvider guards, with no .lic file and no key here.
        fixed (char* name = "LabVIEW", path = typeof(LicensedComponent).Assembly.Location, type = "LicensedComponent")
        {
            LVAssembly self = new LVAssembly { asmName = name, asmPath = path };
            long context, instance;
            char* key = null;
            var create = (delegate* unmanaged[Stdcall]<int, LVAssembly*, char*, int, int*, long*, long*, long, LStr***, int>)table[24];
            code = create(1, &self, type, 0, null, null, &instance, 0, &errStr);
            Console.WriteLine("CreateInstanceInDomain at design time: error {0}, {1}", code, Text(errStr));
            code = ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, char**, LStr***, int>)table[22])(&self, type, &key, &errStr);
            Console.WriteLine("GetRuntimeLicenseKey: error {0}, {1}", code, key == null ? "no key granted" : Marshal.PtrToStringBSTR((IntPtr)key));
            code = ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, char*, LStr***, int>)table[23])(&self, type, (char*)Marshal.StringToBSTR("a made-up key"), &errStr);
            Console.WriteLine("SetRuntimeLicenseKey \"a made-up key\": error {0}, then CreateInstanceInDomain at run time: error {1}", code, create(0, &self, type, 0, null, null, &instance, 0, &errStr));

            ((delegate* unmanaged[Stdcall]<long*, int, LStr***, int>)table[37])(&context, 1, &errStr);
            ((delegate* unmanaged[Stdcall]<long, LVAssembly*, char*, char*, LStr***, int>)table[40])(context, &self, type, (char*)Marshal.StringToBSTR("another made-up key"), &errStr);
            ((delegate* unmanaged[Stdcall]<long, LVAssembly*, char*, char**, LStr***, int>)table[39])(context, &self, type, &key, &errStr);
            code = create(0, &self, type, 0, null, null, &instance, context, &errStr);
            Console.WriteLine("CreateLicenseContext (run time), SetSavedLicenseKey, GetSavedLicenseKey \"{0}\", CreateInstanceInDomain in it: error {1}", Marshal.PtrToStringBSTR((IntPtr)key), code);
            Console.WriteLine("DestroyLicenseContext: error " + ((delegate* unmanaged[Stdcall]<long, LStr***, int>)table[38])(context, &errStr));
        }

        IUnknown* unknown;
        code = ((delegate* unmanaged[Stdcall]<long, IUnknown**, LStr***, int>)table[31])(sb, &unknown, &errStr);
        Console.WriteLine("GetIUnknownForObject: error {0}{1}", code, code != 0 ? " " + Text(errStr) : "");
        ((delegate* unmanaged[Stdcall]<IUnknown*, long*, LStr***, int>)table[32])(unknown, &result, &errStr);
        Console.WriteLine("GetObjectForIUnknown: the same object: {0}", new ObjectId(result).Target == new ObjectId(sb).Target);
        Console.WriteLine("CloseInstance: error " + ((delegate* unmanaged[Stdcall]<long, int, int>)table[36])(sb, 0));

        CrossDomainServer.Instance.ShutdownDispatcher();
        Console.WriteLine("ShutdownDispatcher: done");
    }
}

// A component that LicFileLicenseProvider guards, as a user's .NET assembly would hold.
[LicenseProvider(typeof(LicFileLicenseProvider))]
public class LicensedComponent
{
    public LicensedComponent()
    {
        LicenseManager.Validate(typeof(LicensedComponent), this).Dispose();
    }
}
