/*
 * Checks start-up and shared plumbing. Host's module initializer has filled the 42-entry table
 * before any test runs, and the wrapper assembly loads from the directory given at start. A
 * failing entry returns a code and a message, DNError survives binary serialization, and
 * ShutdownDispatcher stops the calling thread's dispatcher.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Threading;
using NationalInstruments.LabVIEW;
using Xunit;

public unsafe class StartTests
{
    [Fact]
    public void StartFillsTheTableAndGetCLRVersionAnswers()
    {
        // Every one of the 42 slots must be set, matching the block Host allocates.
        for (int i = 0; i < 42; i++)
            Assert.NotEqual(IntPtr.Zero, Host.Table[i]);
        char* version;
        Assert.Equal(0, ((delegate* unmanaged[Stdcall]<char**, int>)Host.Table[0])(&version));
        Assert.Equal(Environment.Version.ToString(), new string(version));
        ((delegate* unmanaged[Stdcall]<char**, int>)Host.Table[1])(&version);
        Assert.True(version == null);
    }

    [Fact]
    public void WrapperIsLoadedFromThePathGivenAtStart()
    {
        // The wrapper is absent from the test directory, so a successful load shows it was
        // resolved through WrapperDir.
        Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NationalInstruments.LabVIEW260.dll")));
        Assembly wrapper = Assembly.Load("NationalInstruments.LabVIEW260");
        Assert.Equal(Path.GetFullPath(Path.Combine(Host.WrapperDir, "NationalInstruments.LabVIEW260.dll")), Path.GetFullPath(wrapper.Location));
    }

    [Fact]
    public void FailingEntryPointReturnsItsCodeAndMessage()
    {
        LStr** err = null;
        char* name = null;
        int code;
        fixed (char* path = "/no/such/assembly.dll")
            code = ((delegate* unmanaged[Stdcall]<char*, char**, LStr***, int>)Host.Table[9])(path, &name, &err);
        Assert.Equal(1172, code);
        Assert.Contains("FileNotFoundException", Host.Text(err));
    }

    [Fact]
    public void DNErrorKeepsCodeMessageAndInnerExceptionThroughSerialization()
    {
        var stream = new MemoryStream();
        // The binary round trip must keep the error code, the message and the inner exception.
        new BinaryFormatter().Serialize(stream, new DNError(DNConstants.kDNErrLoadingType, "no type", new InvalidOperationException("inner")));
        stream.Position = 0;
        var copy = (DNError)new BinaryFormatter().Deserialize(stream);
        Assert.Equal(DNConstants.kDNErrLoadingType, copy.ErrorCode);
        Assert.Equal("no type", copy.Message);
        Assert.Equal("inner", copy.InnerException.Message);
    }

    [Fact]
    public void ShutdownDispatcherShutsTheCallingThreadsDispatcherDown()
    {
        Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        // The call runs on the test thread, so that thread's dispatcher is the one that starts
        // shutting down.
        CrossDomainServer.Instance.ShutdownDispatcher();
        Assert.True(dispatcher.HasShutdownStarted);
    }
}
