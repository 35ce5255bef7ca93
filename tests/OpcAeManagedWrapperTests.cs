/*
 * Unit tests that drive OpcAeManagedWrapper against the stub server container and check the
 * results in the stub's own fields, reaching the wrapper's private native pointers through Field.
 * Each test builds and disposes its own wrapper, and frees the memory it allocated only after
 * Dispose, except the retired condition, which is left to the wrapper.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using QuataTro;
using QuataTro.Alarms.Common;
using Xunit;

public unsafe class OpcAeManagedWrapperTests
{
    /// <summary>
    /// GetValue boxes a pointer field as System.Reflection.Pointer, and Pointer.Unbox turns it back
    /// into the raw address; a wrong field name makes GetField return null and the test fail with a
    /// null reference.
    /// </summary>
    private static void* Field(OpcAeManagedWrapper wrapper, string name)
    {
        return Pointer.Unbox(typeof(OpcAeManagedWrapper).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wrapper));
    }

    [Fact]
    public void PrimaryAndAlternateLanguagesAreKeptApart()
    {
        var wrapper = new OpcAeManagedWrapper();
        wrapper.SetPrimaryLanguage(1033);
        wrapper.SetAlternateLanguage(1031);
        Assert.Equal(1033u, wrapper.GetPrimaryLanguage());
        Assert.Equal(1031u, wrapper.GetAlternateLanguage());
        wrapper.Dispose();
    }

    [Fact]
    public void SetVersionWrapsEachPartAt65536()
    {
        var wrapper = new OpcAeManagedWrapper();
        wrapper.SetVersion(65536, 65537, 2);
        CEventServerContainer* container = (CEventServerContainer*)Field(wrapper, "m_pEventServerContainer");
        // Each part ends up in a ushort field, so 65536 becomes 0, 65537 becomes 1 and 2 stays 2.
        Assert.Equal((0, 1, 2), (container->m_MajorVersion, container->m_MinorVersion, container->m_BuildNumber));
        wrapper.Dispose();
    }

    [Fact]
    public void StateTracingQueueSizeAndTuningReachTheServer()
    {
        var wrapper = new OpcAeManagedWrapper();
        wrapper.SetServerState(2);
        wrapper.SetTraceLevel(3);
        wrapper.SetClientQueueSize(500);
        wrapper.SetPerformanceTuning(true);
        CEventServerContainer* container = (CEventServerContainer*)Field(wrapper, "m_pEventServerContainer");
        Assert.Equal((2, 3, 500, true), (container->m_ServerState, container->m_TraceLevel, container->m_ClientQueueSize, container->m_bPerformanceTuning));
        wrapper.Dispose();
    }

    [Fact]
    public void AfterShutdownCallsDoNothingAndDisposeStillWorks()
    {
        var wrapper = new OpcAeManagedWrapper();
        Assert.True(wrapper.StartServer());
        wrapper.Shutdown();
        // The test passes if nothing throws, so a second Shutdown and a second Dispose must both
        // be tolerated.
        wrapper.Shutdown();
        wrapper.SetVersion(1, 2, 3);
        wrapper.SetServerState(1);
        wrapper.Dispose();
        wrapper.Dispose();
    }

    [Fact]
    public void EventSourcesReachTheServerAndOutliveTheProcessAreaNodes()
    {
        var wrapper = new OpcAeManagedWrapper();
        // One byte per source is enough because the stub event source is a single bool written at
        // offset zero.
        IntPtr[] sources = { Marshal.AllocHGlobal(1), Marshal.AllocHGlobal(1) };
        foreach (IntPtr source in sources)
        {
            wrapper.AddEventSourceToOpcAeSymbolMap(new OpcAeSymbolMap { UnmanagedPtr = source });
        }
        Assert.Equal((2, 2), (wrapper.EventSourceQty(), wrapper.SourceQty()));
        foreach (bool good in new[] { false, true })
        {
            wrapper.UpdateAlarmEventSourceQuality(good);
            Assert.All(sources, source => Assert.Equal(good, ((COpcAlarmEventSource*)source)->m_bGoodQuality));
        }
        // Only the process-area list is cleared, so EventSourceQty stays 2 while SourceQty drops
        // to 0.
        wrapper.DeleteProcessAreaNodes();
        Assert.Equal((2, 0), (wrapper.EventSourceQty(), wrapper.SourceQty()));
        wrapper.Dispose();
        // The sources are freed only after Dispose, since the server lists hold their addresses
        // until then.
        Array.ForEach(sources, Marshal.FreeHGlobal);
    }

    [Fact]
    public void UnlockLetsAnotherThreadLockAndShutdownRefusesTheLock()
    {
        var wrapper = new OpcAeManagedWrapper();
        Assert.True(wrapper.LockAlarmEventServerSource());
        wrapper.UnlockAlarmEventServerSource();
        bool locked = false;
        // The other thread can take the lock only if the unlock above released it; the one-second
        // Join keeps a failure from hanging the test.
        var other = new Thread(() => { locked = wrapper.LockAlarmEventServerSource(); wrapper.UnlockAlarmEventServerSource(); }) { IsBackground = true };
        other.Start();
        Assert.True(other.Join(1000) && locked);
        wrapper.Shutdown();
        Assert.False(wrapper.LockAlarmEventServerSource());
        wrapper.Dispose();
    }

    [Fact]
    public void SendEventChangedListSendsEachChangeOnceAndDeletesRetiredOnce()
    {
        var wrapper = new OpcAeManagedWrapper();
        IntPtr changed = Marshal.AllocHGlobal(1), retired = Marshal.AllocHGlobal(1);
        wrapper.AddChangedCondition(changed);
        wrapper.AddChangedCondition(retired);
        wrapper.RetireCondition(retired);
        wrapper.RetireCondition(IntPtr.Zero);
        // Both RetireCondition calls land in the delete list, IntPtr.Zero included, which gives
        // its size of 2.
        Assert.Equal(2, ((CPtrArray*)Field(wrapper, "m_pArrayConToBeDeleted"))->GetSize());
        wrapper.SendEventChangedList();
        wrapper.SendEventChangedList();
        // Two changed conditions go out on the first send and none on the second, so the stub's
        // counter totals 2.
        Assert.Equal(2, ((CEventServerContainer*)Field(wrapper, "m_pEventServerContainer"))->m_SentConditions);
        wrapper.Dispose();
        // Only changed is freed here; retired was handed to the wrapper's delete list.
        Marshal.FreeHGlobal(changed);
    }
}
