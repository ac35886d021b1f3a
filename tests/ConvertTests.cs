/*
 * Checks conversion between LabVIEW data, described by an IlvTypeDescriptor, and .NET objects held
 * as ObjectIds. ToDN calls entry 33 to build an object, optionally of a named mscorlib type, and
 * ToLV calls entry 34 to write an object back into LabVIEW memory and free its ObjectId. The tests
 * build the LabVIEW side by hand, including handles allocated with Marshal.AllocHGlobal, and
 * inspect the result through ObjectId.Target.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Xunit;

public unsafe class ConvertTests
{
    // LabVIEW data (td: its IlvTypeDescriptor) to an ObjectId, with the .NET type wanted from mscorlib when named.
    static long ToDN(void* data, void* td, string typeName = null)
    {
        LVAssembly mscorlib = Host.Asm("mscorlib", "");
        long id;
        // A null typeName leaves the choice of .NET type to the descriptor alone; the error handle
        // pointer is null, so a failure shows only as a nonzero code.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<void*, IlvTypeDescriptor*, LVAssembly*, char*, long*, LStr***, int>)Host.Table[33])(data, (IlvTypeDescriptor*)td, &mscorlib, typeName == null ? null : Host.Str(typeName), &id, null));
        return id;
    }

    // The object back into LabVIEW data; its ObjectId is freed.
    static void ToLV(long id, void* data, void* td) =>
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long*, void*, IlvTypeDescriptor*, int, LStr***, int>)Host.Table[34])(&id, data, (IlvTypeDescriptor*)td, 1, null));

    /// <summary>
    /// Looks up the object behind an ObjectId without freeing it.
    /// </summary>
    static object Target(long id) => new ObjectId(id).Target;

    [Fact]
    public void NumbersWithTheCharDecimalAndEnumCases()
    {
        var td = new IlvTypeDescriptor { typeCode = 0x03 };
        int i = 5, back = 0;
        long id = ToDN(&i, &td);
        Assert.Equal(5, Target(id));
        ToLV(id, &back, &td);
        Assert.Equal(5, back);
        // Naming an enum type turns the same int into that enum, so 5 becomes DayOfWeek.Friday,
        // and converting back yields 5 again.
        id = ToDN(&i, &td, "System.DayOfWeek");
        Assert.Equal(DayOfWeek.Friday, Target(id));
        ToLV(id, &back, &td);
        Assert.Equal(5, back);

        td.typeCode = 0x06;
        // The character arrives as a 16-bit value, and naming System.Char turns it into 'A'.
        ushort c = 'A';
        Assert.Equal('A', Target(ToDN(&c, &td, "System.Char")));
        td.typeCode = 0x0A;
        double d = 2.5;
        // A double becomes a decimal when System.Decimal is named, so 2.5 gives 2.5m.
        Assert.Equal(2.5m, Target(ToDN(&d, &td, "System.Decimal")));
    }

    [Fact]
    public void BooleanStringAndRefnum()
    {
        var td = new IlvTypeDescriptor { typeCode = 0x21 };
        byte b = 1, back = 0;
        long id = ToDN(&b, &td);
        Assert.Equal(true, Target(id));
        ToLV(id, &back, &td);
        Assert.Equal(1, back);

        td.typeCode = 0x30;
        // str starts null, so ToLV has to allocate the string handle; the round trip keeps the
        // non-ASCII characters.
        LStr** str = null;
        ToLV(new ObjectId("grüß").ToNative(), &str, &td);
        Assert.Equal("grüß", Target(ToDN(&str, &td)));

        td.typeCode = 0x70;
        var obj = new object();
        // A refnum value is itself an ObjectId, so conversion hands back the very same object.
        long refnum = new ObjectId(obj).ToNative();
        Assert.Same(obj, Target(ToDN(&refnum, &td)));
    }

    [Fact]
    public void PathIn()
    {
        var td = new IlvTypeDescriptor { typeCode = 0x32 };
        // Sixteen bytes hold the count and the six path bytes; setting cnt to -1 afterwards is
        // read as an empty path.
        LStr* path = (LStr*)Marshal.AllocHGlobal(16);
        path->cnt = 6;
        Marshal.Copy(new[] { (byte)'/', (byte)'t', (byte)'m', (byte)'p', (byte)'/', (byte)'x' }, 0, (IntPtr)path->str, 6);
        Assert.Equal("/tmp/x", Target(ToDN(&path, &td)));
        path->cnt = -1;
        Assert.Equal("", Target(ToDN(&path, &td)));
    }

    [Fact]
    public void TwoDimensionalAndEmptyArrays()
    {
        var element = new IlvTypeDescriptor { typeCode = 0x0A };
        var td = new IlvTypeDescriptor { typeCode = 0x40, numDims = 2, elementType = &element };
        // The handle points to a block of dimension sizes followed by the elements: sizes 2 and 3,
        // then six doubles 0 to 5 in row-major order, giving {{0,1,2},{3,4,5}}.
        int** handle = (int**)Marshal.AllocHGlobal(IntPtr.Size);
        *handle = (int*)Marshal.AllocHGlobal(8 + 6 * 8);
        (*handle)[0] = 2;
        (*handle)[1] = 3;
        for (int i = 0; i < 6; i++)
            ((double*)(*handle + 2))[i] = i;
        long id = ToDN(&handle, &td);
        Assert.Equal(new double[,] { { 0, 1, 2 }, { 3, 4, 5 } }, Target(id));
        int** back = null;
        // back starts null, so the conversion allocates a new handle whose header repeats the
        // sizes 2 and 3 and whose last element is 5.
        ToLV(id, &back, &td);
        Assert.Equal(new[] { 2, 3 }, new[] { (*back)[0], (*back)[1] });
        Assert.Equal(5.0, ((double*)(*back + 2))[5]);

        td.numDims = 1;
        element.typeCode = 0x07;
        (*handle)[0] = 1;
        Assert.Equal(new uint[] { 3 }, Target(ToDN(&handle, &td)));
        element.typeCode = 0x03;
        // A null handle converts to an empty array, and converting that back allocates a handle
        // whose count is 0.
        int** empty = null;
        id = ToDN(&empty, &td);
        Assert.Equal(new int[0], Target(id));
        ToLV(id, &empty, &td);
        Assert.Equal(0, (*empty)[0]);
    }

    [Fact]
    public void TypeCodeNotConvertedAndNullData()
    {
        var td = new IlvTypeDescriptor { typeCode = 0x50 };
        LVAssembly mscorlib = Host.Asm("mscorlib", "");
        LStr** err = null;
        long id = 1, data = 0;
        // This type code is rejected with kDNErrUnsupportedType and a message that names the code.
        Assert.Equal(DNConstants.kDNErrUnsupportedType, ((delegate* unmanaged[Stdcall]<void*, IlvTypeDescriptor*, LVAssembly*, char*, long*, LStr***, int>)Host.Table[33])(&data, &td, &mscorlib, null, &id, &err));
        Assert.Equal("LabVIEW type code 0x50 is not converted", Host.Text(err));
        // Null data is not an error: the conversion succeeds and gives ObjectId 0.
        Assert.Equal(0, ToDN(null, &td));
    }
}
