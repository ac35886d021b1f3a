/*
 * Checks the class-browsing entries of the function table against the Shapes test classes. Each
 * test builds an LVAssembly for the Shapes assembly through Host, calls a table entry through an
 * unmanaged stdcall function pointer, reads the native struct or list it fills, and then hands the
 * result to the paired entry that releases it. Native strings come back as null-terminated UTF-16
 * pointers and are read with the string(char*) constructor. Apart from the deliberate failures in
 * the last test, every call is expected to return 0.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.LabVIEW;
using Shapes;
using Xunit;

public unsafe class ClassTests
{
    /// <summary>
    /// Copies count null-terminated UTF-16 strings from a native pointer array into a list, in
    /// array order; a count of 0 gives an empty list without reading array.
    /// </summary>
    static List<string> Strings(char** array, int count)
    {
        var strings = new List<string>();
        for (int i = 0; i < count; i++)
            strings.Add(new string(array[i]));
        return strings;
    }

    [Fact]
    public void ListClassesInAssemblyByNamespaceAllOrCreatable()
    {
        // One LVAssemblyInfo is reused for both flag values, so its namespace list is released
        // through entry 11 at the end of each pass before the next call fills it again.
        var info = new LVAssemblyInfo { assembly = Host.Asm(typeof(Square)) };
        foreach (int flags in new[] { 0, 1 })
        {
            // Flags 0 lists every class and flags 1 leaves out the abstract Shape, which is why
            // classes.Remove("Shape") is expected to succeed only on the flags 0 pass.
            Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssemblyInfo*, int, int>)Host.Table[10])(&info, flags));
            int n = 0;
            // Scans for the Shapes namespace rather than assuming its index; the assertions that
            // follow rely on it being listed.
            while (new string(info.namespaces[n].name) != "Shapes")
                n++;
            var classes = Strings(info.namespaces[n].classes, info.namespaces[n].numClasses);
            Assert.Equal(flags == 0, classes.Remove("Shape"));
            // Nested types are listed under the runtime's plus-separated name, Square+Corner, and
            // sorting makes the comparison independent of list order.
            classes.Sort();
            Assert.Equal(new[] { "Licensed", "Square", "Square+Corner" }, classes.ToArray());
            // Passing the address of the namespaces field lets entry 11 null it, which the next
            // line checks, so the second pass starts from an empty field.
            Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVNamespaceInfo**, int, int>)Host.Table[11])(&info.namespaces, info.numNamespaces));
            Assert.True(info.namespaces == null);
        }
    }

    [Fact]
    public void GetClassInfoWithBaseClassesAndInterfaces()
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        LVClassInfo info;
        // Class info is written into a caller-owned struct, and its type's asmPath is the full
        // file location of the Shapes assembly.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVClassInfo*, int>)Host.Table[12])(&asm, Host.Str("Shapes.Square"), &info));
        Assert.Equal("Shapes.Square", new string(info.type.typeName));
        Assert.Equal(typeof(Square).Assembly.Location, new string(info.type.assembly.asmPath));
        var bases = new List<string>();
        for (int i = 0; i < info.numBaseTypes; i++)
            bases.Add(new string(info.baseTypes[i].typeName));
        // Base types come as the class chain first, nearest base Shape and then System.Object,
        // followed by the implemented interface IComparable.
        Assert.Equal(new[] { "Shapes.Shape", "System.Object", "System.IComparable" }, bases.ToArray());
        // The filled struct goes back to entry 13, the same pairing of filling entry and releasing
        // entry used throughout.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVClassInfo*, int>)Host.Table[13])(&info));
    }

    [Fact]
    public void ListMethodsOrConstructors()
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        LVMethList* list;
        var found = new List<string>();
        // loadMeths 1 lists methods and 0 lists constructors; both passes feed one found list, and
        // each native list is released before the next call reuses the pointer.
        foreach (int loadMeths in new[] { 1, 0 })
        {
            Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVMethList**, int, int>)Host.Table[14])(&asm, Host.Str("Shapes.Square"), &list, loadMeths));
            for (int i = 0; i < list->numMethods; i++)
            {
                LVMethInfo m = list->methods[i];
                // Each entry becomes "name isStatic returnType params", so Area(double) gives
                // "Area 0 System.Double System.Double"; a parameterless member ends in a space
                // because the joined parameter list is empty.
                found.Add(string.Join(" ", new string(m.name), m.isStatic, new string(m.returnType), string.Join(",", Strings(m.paramTypes, m.numParams))));
            }
            Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVMethList*, int>)Host.Table[15])(list));
        }
        // Subset allows entries beyond the ones checked; constructors report the declaring type,
        // Shapes.Square, as their return type.
        Assert.Subset(new HashSet<string>(found), new HashSet<string> { "Area 0 System.Double ", "Area 0 System.Double System.Double",
            "Unit 1 Shapes.Square ", ".ctor 0 Shapes.Square ", ".ctor 0 Shapes.Square System.Double" });
        // Property accessors such as get_Side must not appear among the listed methods.
        Assert.DoesNotContain(found, m => m.StartsWith("get_"));
    }

    [Fact]
    public void ListPropertiesAndFields()
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        LVPropList* list;
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVPropList**, int>)Host.Table[16])(&asm, Host.Str("Shapes.Square"), &list));
        var found = new List<string>();
        for (int i = 0; i < list->numProps; i++)
        {
            LVPropInfo p = list->props[i];
            // Each flag is 0 or 1, so Side gives "Side System.Double 0 0 1 1": a property,
            // instance, readable and writable.
            found.Add(string.Join(" ", new string(p.name), new string(p.propType), p.isField, p.isStatic, p.canRead, p.canWrite));
        }
        found.Sort();
        // Count is the static public field, Name the readonly instance field, and the get-only Id
        // cannot be written.
        Assert.Equal(new[] { "Count System.Int32 1 1 1 1", "Id System.Int32 0 0 1 0", "Name System.String 1 0 1 0", "Side System.Double 0 0 1 1" }, found);
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVPropList*, int>)Host.Table[17])(list));
    }

    [Fact]
    public void ListEvents()
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        LVEventList* list;
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVEventList**, int>)Host.Table[18])(&asm, Host.Str("Shapes.Square"), &list));
        // Exactly two events are expected, instance Changed then static Created; only the first
        // entry's handler type is checked.
        Assert.Equal(2, list->numEvents);
        Assert.Equal("Changed System.EventHandler 0", new string(list->events[0].name) + " " + new string(list->events[0].handlerType) + " " + list->events[0].isStatic);
        Assert.Equal("Created 1", new string(list->events[1].name) + " " + list->events[1].isStatic);
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVEventList*, int>)Host.Table[19])(list));
    }

    [Fact]
    public void ClassInheritsFrom()
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        int inherits;
        // The same LVAssembly serves both sides because both types live in the Shapes assembly,
        // and inherits receives 1 or 0.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVAssembly*, char*, int*, int>)Host.Table[20])(&asm, Host.Str("Shapes.Square"), &asm, Host.Str("Shapes.Shape"), &inherits));
        Assert.Equal(1, inherits);
        ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVAssembly*, char*, int*, int>)Host.Table[20])(&asm, Host.Str("Shapes.Shape"), &asm, Host.Str("Shapes.Square"), &inherits);
        Assert.Equal(0, inherits);
    }

    [Fact]
    public void GetIconForTypeFromToolboxBitmapElseTheFallback()
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        HICON__* icon;
        // The error pointer may be null; Square carries a ToolboxBitmap attribute, so an icon
        // handle comes back.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, HICON__**, LStr***, int>)Host.Table[21])(&asm, Host.Str("Shapes.Square"), &icon, null));
        Assert.True(icon != null);
        // Mono's Windows Forms has no DefaultControl.bmp to fall back to.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, HICON__**, LStr***, int>)Host.Table[21])(&asm, Host.Str("Shapes.Shape"), &icon, null));
        // The call for Shape still succeeds but leaves icon null.
        Assert.True(icon == null);
    }

    [Fact]
    public void GetTypeInfoForObject()
    {
        LVTypeInfo info;
        // The object travels as the long from ObjectId.ToNative, and the reply names its runtime
        // type together with its assembly's full name.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long, LVTypeInfo*, LStr***, int>)Host.Table[29])(new ObjectId(new Square.Corner()).ToNative(), &info, null));
        Assert.Equal("Shapes.Square+Corner " + typeof(Square).Assembly.FullName, new string(info.typeName) + " " + new string(info.assembly.asmName));
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<LVTypeInfo*, int>)Host.Table[30])(&info));
        // Releasing through entry 30 nulls typeName in the caller's struct.
        Assert.True(info.typeName == null);
    }

    [Fact]
    public void UnknownTypeNameFailsAndLeavesTheListNull()
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        LVClassInfo info;
        // An unknown type name makes the class-info entry fail with kDNErrLoadingType.
        Assert.Equal(DNConstants.kDNErrLoadingType, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVClassInfo*, int>)Host.Table[12])(&asm, Host.Str("Shapes.Circle"), &info));
        // The list pointer is seeded with a non-null dummy value so that the assertion after the
        // call shows the failing entry wrote null into it.
        LVMethList* list = (LVMethList*)1;
        Assert.Equal(DNConstants.kDNErrListingMethods, ((delegate* unmanaged[Stdcall]<LVAssembly*, char*, LVMethList**, int, int>)Host.Table[14])(&asm, Host.Str("Shapes.Circle"), &list, 1));
        Assert.True(list == null);
    }
}
