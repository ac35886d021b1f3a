/*
 * Checks creating objects, invoking methods, reading and writing members, casting, and COM round
 * trips through the table. Objects travel as ObjectId longs. Typed values travel as parallel
 * arrays of data pointers and IlvTypeDescriptor pointers, with type triples naming the .NET type
 * of each slot. For Invoke the first triple is the target type and the rest are parameter types,
 * and the data slot after the parameters receives the return value.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Shapes;
using Xunit;

public unsafe class ObjectTests
{
    /// <summary>
    /// Flag values passed to Invoke and to the property node to select instance or static members.
    /// </summary>
    const int Instance = 20, Static = 24;
    static long NewSquare() => new ObjectId(new Square(3)).ToNative();

    // Type triples (type name, assembly name, assembly path): Shapes from the tests, the rest from mscorlib.
    static char** Triples(params string[] types)
    {
        // One block of 3 * n pointers, with triple i at 3i, 3i+1 and 3i+2; mscorlib types get an
        // empty path.
        char** triples = (char**)Marshal.AllocHGlobal(3 * types.Length * IntPtr.Size);
        for (int i = 0; i < types.Length; i++)
        {
            bool shape = types[i].StartsWith("Shapes.");
            triples[3 * i] = Host.Str(types[i]);
            triples[3 * i + 1] = Host.Str(shape ? typeof(Square).Assembly.FullName : "mscorlib");
            triples[3 * i + 2] = Host.Str(shape ? typeof(Square).Assembly.Location : "");
        }
        return triples;
    }

    /// <summary>
    /// byRef holds one int per parameter, 1 to write the changed value back; nProps, props and
    /// isField name a chain of fields or properties walked from obj before the method is called on
    /// the result.
    /// </summary>
    static int Invoke(int flags, long obj, string method, char** triples, int numParams, void** data, void** tds, int* byRef = null, int nProps = 0, char** props = null, int* isField = null, void* err = null) =>
        ((delegate* unmanaged[Stdcall]<int, long, char*, int, int*, byte**, int, char**, int*, char**, IlvTypeDescriptor**, LStr***, int>)Host.Table[26])
            (flags, obj, Host.Str(method), numParams, byRef, (byte**)data, nProps, props, isField, triples, (IlvTypeDescriptor**)tds, (LStr***)err);

    [Fact]
    public void CreateInstanceFromObjectIdsOrLabVIEWData()
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        long side = new ObjectId(2.0).ToNative(), created, createdNew;
        int byVal = 0;
        // Entry 24 takes constructor arguments as ObjectIds, and a single double side of 2 selects
        // Square(double).
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<int, LVAssembly*, char*, int, int*, long*, long*, long, LStr***, int>)Host.Table[24])(0, &asm, Host.Str("Shapes.Square"), 1, &byVal, &side, &created, 0, null));
        Assert.Equal(2.0, ((Square)new ObjectId(created).Target).Side);

        var td = new IlvTypeDescriptor { typeCode = 0x0A };
        double lvSide = 5;
        void* data = &lvSide, tds = &td;
        // Entry 25 takes constructor arguments as LabVIEW data with type triples, the first triple
        // naming the type to create; the new object is then closed through entry 36 with flag 0.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<int, int, int*, long*, long, byte**, char**, IlvTypeDescriptor**, LStr***, int>)Host.Table[25])(0, 1, &byVal, &createdNew, 0, (byte**)&data, Triples("Shapes.Square", "System.Double"), (IlvTypeDescriptor**)&tds, null));
        Assert.Equal(5.0, ((Square)new ObjectId(createdNew).Target).Side);
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long, int, int>)Host.Table[36])(createdNew, 0));
    }

    [Fact]
    public void InvokeOverloadsStaticByRefAndAfterWalkingMembers()
    {
        var fd = new IlvTypeDescriptor { typeCode = 0x0A };
        var refnum = new IlvTypeDescriptor { typeCode = 0x70 };
        var str = new IlvTypeDescriptor { typeCode = 0x30 };
        long square = NewSquare();
        double scale = 2, area = 0;
        int byVal = 0, byRef = 1;
        void** data = stackalloc void*[] { &scale, &area };
        void** tds = stackalloc void*[] { &fd, &fd };
        // Area(2) on a square of side 3 gives 3 * 3 * 2 = 18, written into the second data slot.
        Assert.Equal(0, Invoke(Instance, square, "Area", Triples("Shapes.Square", "System.Double"), 1, data, tds, &byVal));
        Assert.Equal(18.0, area);

        // Starting at data + 1 makes area, now 18, the ref argument: Swap sets Side to 18 and
        // writes the old side 3 back into area.
        Assert.Equal(0, Invoke(Instance, square, "Swap", Triples("Shapes.Square", "System.Double"), 1, data + 1, tds, &byRef));
        Assert.Equal((3.0, 18.0), (area, ((Square)new ObjectId(square).Target).Side));

        long unit = 0;
        tds[0] = &refnum;
        data[0] = &unit;
        // A static call passes obj 0 and only the type triple, and the returned Square arrives as
        // a refnum in data[0].
        Assert.Equal(0, Invoke(Static, 0, "Unit", Triples("Shapes.Square"), 0, data, tds));
        Assert.Equal(1.0, ((Square)new ObjectId(unit).Target).Side);

        LStr** upper = null;
        tds[0] = &str;
        data[0] = &upper;
        int isField = 1;
        char* name = Host.Str("Name");
        // The Name field is read first and ToUpper runs on its value "square", so the result comes
        // back as a LabVIEW string.
        Assert.Equal(0, Invoke(Instance, square, "ToUpper", Triples("Shapes.Square"), 0, data, tds, null, 1, &name, &isField));
        Assert.Equal("SQUARE", Host.Text(upper));
    }

    [Fact]
    public void PropertyNodeReadsAndWritesRowsOfPropertiesAndFields()
    {
        var fd = new IlvTypeDescriptor { typeCode = 0x0A };
        var il = new IlvTypeDescriptor { typeCode = 0x03 };
        long obj = new ObjectId(new Square()).ToNative();
        double newSide = 4, side = 0;
        int length = 0;
        void** data = stackalloc void*[] { &newSide, &side, &length };
        void** tds = stackalloc void*[] { &fd, &fd, &il };
        // The triples block doubles as a string pool: names takes the whole Shapes.Square triple,
        // then Side, Side, Name and Length from the first slot of each later triple.
        char** triples = Triples("Shapes.Square", "Side", "Side", "Name", "Length");
        char** names = stackalloc char*[] { triples[0], triples[1], triples[2], triples[3], triples[6], triples[9], triples[12] };
        // Three rows: write Side from newSide, read Side into side, then read field Name and its
        // Length; counts gives the names per row and isField holds one flag per name.
        int* isRead = stackalloc int[] { 0, 1, 1 }, isField = stackalloc int[] { 0, 0, 1, 0 }, counts = stackalloc int[] { 1, 1, 2 };
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long, int, byte**, int*, int*, int, int*, char**, IlvTypeDescriptor**, LStr***, int>)Host.Table[27])(obj, Instance, (byte**)data, isRead, isField, 3, counts, names, (IlvTypeDescriptor**)tds, null));
        // Rows run in order, so the read sees the 4 just written, and "square" has Length 6.
        Assert.Equal((4.0, 4.0, 6), (((Square)new ObjectId(obj).Target).Side, side, length));

        LStr** err = null;
        // Putting Width in the first row and passing only one row makes the lookup fail with a
        // message naming the missing property.
        names[3] = Host.Str("Width");
        Assert.Equal(DNConstants.kDNErrMemberNotFound, ((delegate* unmanaged[Stdcall]<long, int, byte**, int*, int*, int, int*, char**, IlvTypeDescriptor**, LStr***, int>)Host.Table[27])(obj, Instance, (byte**)data, isRead, isField, 1, counts, names, (IlvTypeDescriptor**)tds, &err));
        Assert.Equal("no property Width in Shapes.Square", Host.Text(err));
    }

    [Fact]
    public void CastsAndIUnknown()
    {
        long square = NewSquare();
        LVAssembly asm = Host.Asm(typeof(Square));
        int isOK;
        // isOK reports whether the object can be cast to the named type: Square to Shape gives 1,
        // a plain object to Square gives 0.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long, LVAssembly*, char*, int*, LStr***, int>)Host.Table[35])(square, &asm, Host.Str("Shapes.Shape"), &isOK, null));
        Assert.Equal(1, isOK);
        ((delegate* unmanaged[Stdcall]<long, LVAssembly*, char*, int*, LStr***, int>)Host.Table[35])(new ObjectId(new object()).ToNative(), &asm, Host.Str("Shapes.Square"), &isOK, null);
        Assert.Equal(0, isOK);

        IUnknown* unknown;
        long back;
        // Entry 31 gives an IUnknown for the object, and entry 32 turns it back into a new
        // ObjectId for the same object.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long, IUnknown**, LStr***, int>)Host.Table[31])(square, &unknown, null));
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<IUnknown*, long*, LStr***, int>)Host.Table[32])(unknown, &back, null));
        Assert.Same(new ObjectId(square).Target, new ObjectId(back).Target);
    }

    [Fact]
    public void ThrowingMissingAndTargetlessMethods()
    {
        long square = NewSquare();
        LStr** err = null;
        // An exception thrown by the method yields 1172 and a message containing its text.
        Assert.Equal(1172, Invoke(Instance, square, "Fail", Triples("Shapes.Square"), 0, null, null, null, 0, null, null, &err));
        Assert.Contains("square failed", Host.Text(err));
        Assert.Equal(DNConstants.kDNErrMemberNotFound, Invoke(Instance, square, "Missing", Triples("Shapes.Square"), 0, null, null, null, 0, null, null, &err));
        Assert.Equal("no method Missing in Shapes.Square", Host.Text(err));
        // Calling an instance method with obj 0 also fails with 1172.
        Assert.Equal(1172, Invoke(Instance, 0, "Fail", Triples("Shapes.Square"), 0, null, null, null, 0, null, null, &err));
    }
}
