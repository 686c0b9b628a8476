/*
 * xUnit tests for the ThreadControl singleton: device thread setup and teardown, forced reopening
 * of a device whose lock is held, lock timeouts, bounds checks on device numbers, and the state
 * left after Dispose or FreeMembers. Each test gets the shared instance in the constructor and
 * runs DeInitialize afterwards, so tests start with no devices set up. Helpers wrap the pointer
 * and ref getters and assert an Ok reply at the call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ThreadControlTests : IDisposable
{
    private ThreadControl tc;

    public ThreadControlTests()
    {
        ThreadControl.GetInstance(ref this.tc);
    }

    public void Dispose()
    {
        ThreadControl.DeInitialize();
    }

    /// <summary>
    /// Returns the count even when the reply is not Ok, so a caller can check only the reply.
    /// </summary>
    private unsafe int MaxDevices(out tc_reply reply)
    {
        int max_devices;
        reply = this.tc.GetMaxDevices(&max_devices);
        return max_devices;
    }

    private unsafe bool Init(int index)
    {
        bool init_local;
        Assert.Equal(tc_reply.Ret_TC_Ok, this.tc.GetInit(index, &init_local));
        return init_local;
    }

    private Thread DeviceThread(int index)
    {
        Thread thread_local = null;
        Assert.Equal(tc_reply.Ret_TC_Ok, this.tc.GetThread(index, ref thread_local));
        return thread_local;
    }

    /// <summary>
    /// Runs acquire on a separate thread and keeps the lock held there while while_held runs here.
    /// The held event makes the checks start only after acquire returns; the finally signals done
    /// and joins, so release runs on the acquiring thread even if an assertion throws. The result
    /// of acquire is not checked.
    /// </summary>
    private static void HoldOnOtherThread(Func<bool> acquire, Action release, Action while_held)
    {
        ManualResetEvent held = new ManualResetEvent(false);
        ManualResetEvent done = new ManualResetEvent(false);
        Thread holder = new Thread(() =>
        {
            acquire();
            held.Set();
            done.WaitOne();
            release();
        });
        holder.Start();
        held.WaitOne();
        try
        {
            while_held();
        }
        finally
        {
            done.Set();
            holder.Join();
        }
    }

    [Fact]
    public void InitializeOpensEachDevice()
    {
        tc_reply reply;
        Assert.Equal(tc_reply.Ret_TC_Ok, ThreadControl.Initialize(3));
        Assert.Equal(3, this.MaxDevices(out reply));
        Assert.Equal(tc_reply.Ret_TC_Ok, reply);
        Assert.Equal(ThreadControl.SEL_ALL_DEVICES, this.tc.GetDeviceIndex());
        Assert.True(this.Init(3));
        Assert.True(this.DeviceThread(3).IsAlive);

        // 0 and 9 sit just outside 1 through 8, and both are refused.
        Assert.Equal(tc_reply.Ret_TC_InvaldDevNum, ThreadControl.Initialize(0));
        Assert.Equal(tc_reply.Ret_TC_InvaldDevNum, ThreadControl.Initialize(9));
    }

    [Fact]
    public void InitializeAgainEndsTheRunningThreads()
    {
        tc_reply reply;
        Assert.Equal(tc_reply.Ret_TC_Ok, ThreadControl.Initialize(3));
        Thread thread_old = this.DeviceThread(3);

        Assert.Equal(tc_reply.Ret_TC_Ok, ThreadControl.Initialize(2));
        Assert.Equal(2, this.MaxDevices(out reply));
        // The old device 3 thread must end within 5000 ms once the count drops to 2.
        Assert.True(thread_old.Join(5000));
        Assert.False(this.Init(3));
    }

    [Fact]
    public void HungDeviceIsForceReopened()
    {
        // Device 1's lock is held on this thread during Initialize; with the timeout lowered to 1,
        // Initialize must still return Ok and the device must end up with a different lock object.
        object lock_old = null;
        Assert.Equal(tc_reply.Ret_TC_Ok, this.tc.GetLockRef(1, ref lock_old));
        int timeout = ThreadControl.TC_OPEN_THREAD_SETUP_TIMEOUT_S;
        ThreadControl.TC_OPEN_THREAD_SETUP_TIMEOUT_S = 1;
        Monitor.Enter(lock_old);
        try
        {
            Assert.Equal(tc_reply.Ret_TC_Ok, ThreadControl.Initialize(1));
        }
        finally
        {
            Monitor.Exit(lock_old);
            // The timeout is static, so it is restored for later tests even if Initialize fails.
            ThreadControl.TC_OPEN_THREAD_SETUP_TIMEOUT_S = timeout;
        }

        object lock_new = null;
        this.tc.GetLockRef(1, ref lock_new);
        Assert.NotSame(lock_old, lock_new);
        Assert.True(this.Init(1));
        Assert.True(this.DeviceThread(1).IsAlive);
    }

    [Fact]
    public void DeInitializeClosesEachDevice()
    {
        tc_reply reply;
        Assert.Equal(tc_reply.Ret_TC_Ok, ThreadControl.Initialize(2));
        Thread thread_1 = this.DeviceThread(1);
        Thread thread_2 = this.DeviceThread(2);
        object lock_1 = null;
        this.tc.GetLockRef(1, ref lock_1);
        // A helper thread holds device 1's lock for 200 ms while DeInitialize runs, which must
        // still finish in under 10 seconds.
        ManualResetEvent held = new ManualResetEvent(false);
        new Thread(() =>
        {
            lock (lock_1)
            {
                held.Set();
                Thread.Sleep(200);
            }
        }).Start();
        held.WaitOne();

        Stopwatch stopwatch = Stopwatch.StartNew();
        Assert.Equal(tc_reply.Ret_TC_Ok, ThreadControl.DeInitialize());
        Assert.True(stopwatch.Elapsed.TotalSeconds < 10);
        Assert.False(thread_1.IsAlive);
        Assert.False(thread_2.IsAlive);
        Assert.False(this.Init(1));
        Assert.False(this.Init(2));
        this.MaxDevices(out reply);
        Assert.Equal(tc_reply.Ret_TC_NoInstance, reply);
        // A second DeInitialize with nothing set up still returns Ok.
        Assert.Equal(tc_reply.Ret_TC_Ok, ThreadControl.DeInitialize());
    }

    [Fact]
    public unsafe void LocksHeldElsewhereTimeOut()
    {
        // While another thread holds the global lock, a zero-wait try fails and Initialize and
        // DeInitialize each give their own lock-timeout reply.
        ThreadControlTests.HoldOnOtherThread(() => this.tc.GlobalTryLockAcquire(1000), this.tc.GlobalLockRelease, () =>
        {
            Assert.False(this.tc.GlobalTryLockAcquire(0));
            Assert.Equal(tc_reply.Ret_TC_GlobalLockTimeout, ThreadControl.Initialize(1));
            Assert.Equal(tc_reply.Ret_TC_DeInitGlobalLockTimeout, ThreadControl.DeInitialize());
        });

        ThreadControlTests.HoldOnOtherThread(() => this.tc.CancelTryLockAcquire(1000), this.tc.CancelLockRelease, () =>
        {
            Assert.Equal(tc_reply.Ret_TC_CancelLockTimeout, this.tc.SetGracefulCancelFlag(true));
        });

        // With both locks free the flag round-trips; it is set back to false so later tests do not
        // see it set.
        bool value = false;
        Assert.Equal(tc_reply.Ret_TC_Ok, this.tc.SetGracefulCancelFlag(true));
        Assert.Equal(tc_reply.Ret_TC_Ok, this.tc.GetGracefulCancelFlag(&value));
        Assert.True(value);
        this.tc.SetGracefulCancelFlag(false);
    }

    [Fact]
    public unsafe void DeviceNumbersOutsideOneToEightAreRefused()
    {
        bool value;
        object lock_local = null;
        Thread thread_local = null;
        ThreadControl.FuncCall fc = null;
        // 0 and 9 are the nearest values on each side of 1 through 8, so each per-device call is
        // checked at both bounds.
        foreach (int index in new[] { 0, 9 })
        {
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetStop(index, &value));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.SetStop(index, true));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetRequest(index, &value));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.SetRequest(index, true));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetExitStatus(index, &value));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.SetExitStatus(index, true));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetEnabled(index, &value));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.SetEnabled(index, true));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetInit(index, &value));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.SetInit(index, true));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetPrintStringResult(index, &value));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.SetPrintStringResult(index, true));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetFuncData(index, ref fc));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetLockRef(index, ref lock_local));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.CreateNewLockObject(index));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.GetThread(index, ref thread_local));
            Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.SetThread(index, Thread.CurrentThread));
        }

        // A valid index with a null thread is refused by a separate check.
        Assert.Equal(tc_reply.Ret_TC_InvalidThread, this.tc.SetThread(1, null));
        Assert.Equal(tc_reply.Ret_TC_OutOfBounds, this.tc.SetDevIndex(9));
    }

    [Fact]
    public void ReleaseLeavesNoInstance()
    {
        // Each release path runs in its own AppDomain, giving it fresh static state that unloading
        // discards; the base directory lets the domain load this assembly.
        foreach (string release in new[] { "Dispose", "FreeMembers" })
        {
            AppDomain domain = AppDomain.CreateDomain(release, null, Path.GetDirectoryName(typeof(ThreadControlTests).Assembly.Location), null, false);
            try
            {
                // DoCallBack takes a static method with no arguments, so the path name and the
                // results pass through domain data.
                domain.SetData("release", release);
                domain.DoCallBack(ThreadControlTests.ReleaseInDomain);
                Assert.Equal(tc_reply.Ret_TC_NoInstance, (tc_reply)domain.GetData("max_devices_reply"));
                if (release == "FreeMembers")
                {
                    Assert.Equal(-1, (int)domain.GetData("dev_index"));
                }
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }

    private static unsafe void ReleaseInDomain()
    {
        ThreadControl tc = null;
        int max_devices;
        ThreadControl.GetInstance(ref tc);
        ThreadControl.Initialize(2);
        ThreadControl.DeInitialize();
        if ((string)AppDomain.CurrentDomain.GetData("release") == "Dispose")
        {
            tc.Dispose();
        }
        else
        {
            tc.FreeMembers();
        }

        // Both calls run on the released instance; the parent domain checks the stored replies.
        AppDomain.CurrentDomain.SetData("max_devices_reply", tc.GetMaxDevices(&max_devices));
        AppDomain.CurrentDomain.SetData("dev_index", tc.GetDeviceIndex());
    }
}
