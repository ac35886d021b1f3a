/*
 * Checks event registration through entry 28. A managed delegate, turned into a function pointer,
 * stands in for the native callback and records the cookie, the user value and the event-args hash
 * of each call in the static calls list. Each test clears that list first because it is shared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Shapes;
using Xunit;

public unsafe class EventTests
{
    static readonly List<string> calls = new List<string>();
    /// <summary>
    /// Held in a static field so the delegate stays reachable while native code holds its function
    /// pointer.
    /// </summary>
    static readonly Delegate callback = new LVEventCallback(OnEvent);

    static void OnEvent(IntPtr cookie, IntPtr user, long args) => calls.Add(cookie + " " + user + " " + new ObjectId(args).Target.GetHashCode());

    static int Register(int reg, long obj, string eventName, void* err = null)
    {
        LVAssembly asm = Host.Asm(typeof(Square));
        // reg 1 registers and 0 unregisters; the cookie 7 and user pointer 9 come back as the
        // callback's first two arguments.
        return ((delegate* unmanaged[Stdcall]<int, LVAssembly*, char*, long, uint, uint, char*, void*, uint, void*, LStr***, int>)Host.Table[28])
            (reg, &asm, Host.Str("Shapes.Square"), obj, 0, 0, Host.Str(eventName), (void*)Marshal.GetFunctionPointerForDelegate(callback), 7, (void*)9, (LStr***)err);
    }

    [Fact]
    public void RegisteredHandlerCallsLabVIEWUntilUnregistered()
    {
        calls.Clear();
        var square = new Square();
        long id = new ObjectId(square).ToNative();
        EventArgs first = new EventArgs(), second = new EventArgs();
        Assert.Equal(0, Register(1, id, "Changed"));
        square.OnChanged(first);
        square.OnChanged(second);
        // Each raise gives one call, and the hash code shows it carried the same EventArgs
        // instance.
        Assert.Equal(new[] { "7 9 " + first.GetHashCode(), "7 9 " + second.GetHashCode() }, calls);
        Assert.Equal(0, Register(0, id, "Changed"));
        square.OnChanged(first);
        // After unregistering, raising again adds no call.
        Assert.Equal(2, calls.Count);
    }

    [Fact]
    public void CloseInstanceWithTheFlagRemovesTheHandler()
    {
        calls.Clear();
        var square = new Square();
        long id = new ObjectId(square).ToNative();
        Register(1, id, "Changed");
        // Closing the ObjectId through entry 36 with flag 1 also removes its event handlers.
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<long, int, int>)Host.Table[36])(id, 1));
        square.OnChanged(EventArgs.Empty);
        Assert.Empty(calls);
    }

    [Fact]
    public void EventThatDoesNotExist()
    {
        LStr** err = null;
        Assert.Equal(DNConstants.kDNErrMemberNotFound, Register(1, new ObjectId(new Square()).ToNative(), "Moved", &err));
        Assert.Equal("no event Moved in Shapes.Square", Host.Text(err));
    }
}
