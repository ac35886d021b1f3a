/*
 * Compiles two small assemblies into a fresh temp folder: LibA, and LibB, which references it. The
 * tests then call the assembly entries of the function table through Stdcall function pointers and
 * check the results. They cover listing, referenced assemblies, discovery, name lookup, resolve
 * paths and error codes. Each listing call is paired with its release entry, which the tests
 * expect to null the caller's pointer.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Collections.Generic;
using Microsoft.CSharp;
using NationalInstruments.LabVIEW;
using Xunit;

public unsafe class AssemblyTests
{
    // LibA and LibB (which references LibA), built outside the test's folder.
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    /// <summary>
    /// Static initializers run in textual order. Dir is created before Build writes into it, and
    /// PathA is set before PathB passes it as a reference, so reordering these fields breaks the
    /// build.
    /// </summary>
    static readonly string PathA = Build("LibA", "namespace LibA { public class Item { } }");
    static readonly string PathB = Build("LibB", "namespace LibB { public class User { public LibA.Item Item; } }", PathA);
    const string NameA = "LibA, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
    const string NameB = "LibB, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";

    static string Build(string name, string source, params string[] references)
    {
        var parameters = new CompilerParameters(references, Path.Combine(Dir, name + ".dll"));
        // CodeDOM's Errors collection also holds warnings, so a warning fails the build as well.
        Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source).Errors);
        return parameters.OutputAssembly;
    }

    [Fact]
    public void ListAssembliesInGAC()
    {
        LVAssemblyList* list;
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssemblyList**, int>)Host.Table[2])(&list));
        var names = new List<string>();
        for (int i = 0; i < list->numAssemblies; i++)
            names.Add(new string(list->assemblies[i].asmName));
        // The GAC listing is expected to give full display names, not simple names.
        Assert.Contains("System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", names);
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssemblyList**, int>)Host.Table[5])(&list));
        Assert.True(list == null);
    }

    [Fact]
    public void ListAllLoadedAssemblies()
    {
        LVAssemblyInfoForDisplayList* list;
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssemblyInfoForDisplayList**, int>)Host.Table[3])(&list));
        int w = 0;
        // Finds the wrapper's entry by its simple name among all loaded assemblies.
        while (new string(list->assemblies[w].name) != "NationalInstruments.LabVIEW260")
            w++;
        LVAssemblyInfoForDisplay wrapper = list->assemblies[w];
        // When there is no public key token, the wrapper is expected to write the text "null".
        Assert.Equal("1.0.0.0 neutral null", new string(wrapper.version) + " " + new string(wrapper.culture) + " " + new string(wrapper.publicKeyToken));
        Assert.EndsWith("NationalInstruments.LabVIEW260.dll", new string(wrapper.path));
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssemblyInfoForDisplayList**, int>)Host.Table[6])(&list));
        Assert.True(list == null);
    }

    [Fact]
    public void GetReferencedAssemblies()
    {
        LVAssembly asm = Host.Asm(NameB, PathB);
        LVAssemblyList* list;
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssemblyList**, int>)Host.Table[4])(&asm, &list));
        // LibB's references are LibA and the core library it was compiled against, hence 2. Their
        // order is not fixed, so either slot may hold LibA.
        Assert.Equal(2, list->numAssemblies);
        Assert.Contains(NameA, new[] { new string(list->assemblies[0].asmName), new string(list->assemblies[1].asmName) });
        ((delegate* unmanaged[Stdcall]<LVAssemblyList**, int>)Host.Table[5])(&list);
    }

    [Fact]
    public void DiscoverAssemblyTellsWhatLoadedAndWhetherItIsDifferent()
    {
        LVAssembly asked = Host.Asm(NameB, PathB), found;
        int isDifferent;
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssembly*, int*, int>)Host.Table[7])(&asked, &found, &isDifferent));
        Assert.Equal((NameB, PathB, 0), (new string(found.asmName), new string(found.asmPath), isDifferent));
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, int>)Host.Table[8])(&found));
        Assert.True(found.asmName == null && found.asmPath == null);

        asked = Host.Asm("NationalInstruments.LabVIEW, Version=1.0.0.0", "");
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssembly*, int*, int>)Host.Table[7])(&asked, &found, &isDifferent));
        Assert.StartsWith("NationalInstruments.LabVIEW260,", new string(found.asmName));
        Assert.Equal(1, isDifferent);
    }

    [Fact]
    public void LookupAssemblyName()
    {
        char* name;
        // A file path goes in and the full display name comes out. The error string pointer may be
        // null.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<char*, char**, LStr***, int>)Host.Table[9])(Host.Str(PathA), &name, null));
        Assert.Equal(NameA, new string(name));
    }

    [Fact]
    public void SetAssemblyResolvePathsLetsALoadByNameFindTheFile()
    {
        LVAssembly asm = Host.Asm(NameA, PathA);
        LVAssembly* array = &asm;
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly**, ulong, int>)Host.Table[41])(&array, 1));
        // LibA's folder is not one the runtime probes, so this load by name succeeds only through
        // the path registered above. Passing true makes a failed load throw.
        Assert.Equal(PathA, Type.GetType("LibA.Item, " + NameA, true).Assembly.Location);
    }

    [Fact]
    public void ErrorPaths()
    {
        LVAssembly missing = Host.Asm("NoSuchAssembly", "/no/such/NoSuchAssembly.dll"), found;
        LStr** err = null;
        HICON__* icon;
        Assert.Equal(DNConstants.kDNErrLoadingAssembly, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, HICON__**, LStr***, int>)Host.Table[21])(&missing, Host.Str("T"), &icon, &err));
        Assert.Equal("loading the assembly from path /no/such/NoSuchAssembly.dll", Host.Text(err));

        // Seeded with a non-null value so the test can see the failing call reset it to null.
        LVAssemblyList* list = (LVAssemblyList*)1;
        Assert.Equal(DNConstants.kDNErrLoadingAssembly, ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssemblyList**, int>)Host.Table[4])(&missing, &list));
        Assert.True(list == null);

        int isDifferent;
        // A null pointer argument gives kDNErrInvalidParam for these entries instead of a load
        // attempt.
        Assert.Equal(DNConstants.kDNErrInvalidParam, ((delegate* unmanaged[Stdcall]<LVAssembly*, LVAssembly*, int*, int>)Host.Table[7])(null, &found, &isDifferent));
        Assert.Equal(DNConstants.kDNErrInvalidParam, ((delegate* unmanaged[Stdcall]<LVAssemblyList**, int>)Host.Table[2])(null));
        Assert.Equal(DNConstants.kDNErrInvalidParam, ((delegate* unmanaged[Stdcall]<LVAssembly**, ulong, int>)Host.Table[41])(null, 1));
    }
}
