/*
 * Checks licensing of Shapes.Licensed, whose constructor validates through LicFileLicenseProvider.
 * Create makes an instance through entry 24, either in design-time mode or within a given licence
 * context. Key_ reads or sets the licence key through entries 22 and 23, or through 39 and 40 for
 * a context obtained from entry 37. Keys pass as BSTRs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Shapes;
using Xunit;

public unsafe class LicenceTests
{
    const string Key = "Shapes.Licensed is a licensed component.";

    // CreateInstanceInDomain of Shapes.Licensed: in the host's licence context, or as isDesigntime says.
    static int Create(int isDesigntime, long context, void* err = null)
    {
        LVAssembly asm = Host.Asm(typeof(Licensed));
        long instance;
        return ((delegate* unmanaged[Stdcall]<int, LVAssembly*, char*, int, int*, long*, long*, long, LStr***, int>)Host.Table[24])(isDesigntime, &asm, Host.Str("Shapes.Licensed"), 0, null, null, &instance, context, (LStr***)err);
    }

    // Get (get) or set the key of Shapes.Licensed: the runtime's with context 0, else the context's.
    static string Key_(bool get, long context, string key = null)
    {
        LVAssembly asm = Host.Asm(typeof(Licensed));
        // bstr is the input for a set and the output for a get; a null key gives a null BSTR.
        char* type = Host.Str("Shapes.Licensed"), bstr = (char*)Marshal.StringToBSTR(key);
        if (context == 0)
            Assert.Equal(0, get ? ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, char**, LStr***, int>)Host.Table[22])(&asm, type, &bstr, null)
                : ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, char*, LStr***, int>)Host.Table[23])(&asm, type, bstr, null));
        else
            Assert.Equal(0, get ? ((delegate* unmanaged[Stdcall]<long, LVAssembly*, char*, char**, LStr***, int>)Host.Table[39])(context, &asm, type, &bstr, null)
                : ((delegate* unmanaged[Stdcall]<long, LVAssembly*, char*, char*, LStr***, int>)Host.Table[40])(context, &asm, type, bstr, null));
        return Marshal.PtrToStringBSTR((IntPtr)bstr);
    }

    [Fact]
    public void DesignTimeCreationIsGrantedTheKeyOfTheLicFile()
    {
        string lic = Path.Combine(Path.GetDirectoryName(typeof(Licensed).Assembly.Location), "Shapes.Licensed.lic");
        // The .lic file sits next to the assembly only while the instance is created, and it holds
        // exactly the key text.
        File.WriteAllText(lic, Key);
        try
        {
            Assert.Equal(0, Create(1, 0));
        }
        finally
        {
            File.Delete(lic);
        }
        // After design-time creation the granted key is readable as the runtime key, even though
        // the file is gone.
        Assert.Equal(Key, Key_(true, 0));
    }

    [Fact]
    public void RunTimeCreationNeedsTheKeySetThroughSetRuntimeLicenseKey()
    {
        LStr** err = null;
        // Without a key, runtime creation fails with 1172 and the licence exception's message.
        Assert.Equal(1172, Create(0, 0, &err));
        Assert.Contains("valid license could not be granted", Host.Text(err));
        Key_(false, 0, Key);
        Assert.Equal(0, Create(0, 0));
    }

    [Fact]
    public void KeySavedInTheHostsContextAndAWrongKey()
    {
        long context;
        // Entry 37 makes a context that holds its own key; a wrong key fails like a missing one,
        // and entry 38 releases the context at the end.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long*, int, LStr***, int>)Host.Table[37])(&context, 1, null));
        Key_(false, context, "wrong");
        Assert.Equal(1172, Create(0, context));
        Key_(false, context, Key);
        Assert.Equal(0, Create(0, context));
        Assert.Equal(Key, Key_(true, context));
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long, LStr***, int>)Host.Table[38])(context, null));
    }
}
