/*
 * Manages up to MAX_DEVICES worker-thread slots through a request handshake on one monitor object
 * per slot. To run a request, a caller fills the slot's FuncCall with a function id, sets the
 * slot's request flag, pulses and releases the slot lock, and polls every 10 ms until another
 * thread clears the flag or a timeout passes. It then takes the lock again to read the result.
 * Initialize and DeInitialize sweep slots from 1 upward under globalLock, opening with function id
 * 1 or closing with id 2. A timed-out open or close aborts the thread, replaces the slot lock and
 * resets the flags, and all state lives in one lazily created static instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

public partial class ThreadControl : IDisposable
{
    /// <summary>
    /// Serialises Initialize and DeInitialize, and is exposed through GlobalTryLockAcquire and
    /// GlobalLockRelease so outside callers can take the same lock.
    /// </summary>
    private object globalLock;
    /// <summary>
    /// Guards cancel_flag, through the graceful-cancel getter and setter and the
    /// CancelTryLockAcquire/CancelLockRelease pair.
    /// </summary>
    private object cancelLock;
    /// <summary>
    /// One monitor per slot. The open, close and reopen paths Pulse it while holding it, and a
    /// forced close or reopen swaps in a fresh object through CreateNewLockObject, so later calls
    /// use a new monitor.
    /// </summary>
    private object[] locks;
    /// <summary>
    /// Raised when a close is requested or when an open reports a failure, and reset to false after
    /// a successful close or any forced reset.
    /// </summary>
    private bool[] stops;
    /// <summary>
    /// Handshake flag per slot: the caller sets it true after filling funcData, then waits for it
    /// to turn false before reading the result.
    /// </summary>
    private bool[] requests;
    /// <summary>
    /// enabled and init both become true only after a successful open and are cleared together on
    /// close. Local_OpenInstance refuses a slot where either one is set, and Local_CloseInstance
    /// acts only on slots with init set.
    /// </summary>
    private bool[] enabled;
    private bool[] init;
    /// <summary>
    /// Thread started for each slot. It is replaced on every open, and the close paths read it to
    /// check IsAlive or to abort it.
    /// </summary>
    private Thread[] threads;
    /// <summary>
    /// Cleared before a slot thread starts. Local_CloseInstance treats a close as finished only
    /// once this reads true and the thread is no longer alive.
    /// </summary>
    private bool[] exitStatus;
    /// <summary>
    /// Besides its accessors, the close and reset paths only ever set this back to false.
    /// </summary>
    private bool[] printStringResult;
    /// <summary>
    /// -1 until Initialize opens something, after which it becomes SEL_ALL_DEVICES (0).
    /// </summary>
    private int dev_index;
    private bool cancel_flag;

    /// <summary>
    /// Filled with Ret_TC_NotSet for every slot by the constructor; no close or reset path here
    /// writes to it.
    /// </summary>
    public tc_reply[] fn_replies;

    /// <summary>
    /// Set to 0 by the static constructor. Initialize stores it in dev_index once at least one slot
    /// has opened.
    /// </summary>
    public static int SEL_ALL_DEVICES;
    /// <summary>
    /// Set to 8 by the static constructor and used as the length of every per-slot array, so valid
    /// device numbers are 1 through 8.
    /// </summary>
    public static int MAX_DEVICES;

    /// <summary>
    /// True from the instance constructor until ReleaseResources or FreeMembers runs.
    /// Local_OpenInstance and GetMaxDevices answer Ret_TC_NoInstance while it is false.
    /// </summary>
    public static bool datastructures_initialized;
    /// <summary>
    /// True once Initialize has opened at least one slot. DeInitialize and nolock_DeInitialize
    /// close slots only while it is set, then clear it.
    /// </summary>
    public static bool instances_initialized;

    public static int global_debug_mode;

    /// <summary>
    /// TC_INIT_TIMEOUT_MS bounds the globalLock wait in Initialize and DeInitialize,
    /// TC_REQUEST_LOCK_TIMEOUT_MS bounds the cancelLock wait, and TC_OPEN_LOCK_TIMEOUT_MS bounds
    /// the slot-lock waits around an open.
    /// </summary>
    public static int TC_INIT_TIMEOUT_MS;
    public static int TC_REQUEST_LOCK_TIMEOUT_MS;
    public static int TC_FN_ENTER_TIMEOUT_MS;
    public static int TC_OPEN_LOCK_TIMEOUT_MS;
    /// <summary>
    /// Seconds that an open or forced reopen keeps polling for the request flag to clear before it
    /// gives up (10 by default).
    /// </summary>
    public static int TC_OPEN_THREAD_SETUP_TIMEOUT_S;

    public static int TC_FN_CALL_ACQUIRE_TIMEOUT_S;
    /// <summary>
    /// Multiplied by 1000 to give the slot-lock wait in Local_CloseInstance, so the default of 10
    /// becomes 10000 ms.
    /// </summary>
    public static int TC_CLOSE_SETUP_TIMEOUT_S;
    /// <summary>
    /// Upper bound in seconds that a forced reopen waits for the aborted thread's IsAlive to turn
    /// false. After 2 s it carries on regardless.
    /// </summary>
    public static int TC_REOPEN_THREAD_DIE_TIMEOUT_S;

    /// <summary>
    /// Mailbox for one pending request on a slot. The caller writes funcId, the five raw pointer
    /// parameters and a Ret_TC_NotSet result, then reads result back after the request flag clears.
    /// The open and reopen paths here use funcId 1 and 2 and set every parameter to null.
    /// </summary>
    public class FuncCall
    {
        public int funcId;

        public unsafe void* param1;
        public unsafe void* param2;
        public unsafe void* param3;
        public unsafe void* param4;
        public unsafe void* param5;

        public tc_reply result;

        /// <summary>
        /// Starts with funcId -1, no parameters and Ret_TC_NotSet, so an untouched slot does not
        /// look like a request for function 1 or 2.
        /// </summary>
        public unsafe FuncCall()
        {
            this.funcId = -1;
            this.param5 = null;
            this.param4 = null;
            this.param3 = null;
            this.param2 = null;
            this.param1 = null;
            this.result = tc_reply.Ret_TC_NotSet;
        }
    }

    /// <summary>
    /// Singleton created on first GetInstance. Initialize, DeInitialize and the Local_ paths all
    /// reach slot state through this static reference rather than through this.
    /// </summary>
    private static ThreadControl instance;
    /// <summary>
    /// One FuncCall per slot, reused for every request to that slot rather than replaced.
    /// </summary>
    private ThreadControl.FuncCall[] funcData;

    /// <summary>
    /// Highest device number whose open succeeded in the last Initialize; the DeInitialize loops
    /// close devices 1 through this value.
    /// </summary>
    public static int global_max_devices;

    /// <summary>
    /// Private, so instances come only from GetInstance. It reads MAX_DEVICES, which the static
    /// constructor has already set to 8 before any instance member runs, and leaves every slot
    /// disabled, uninitialised and without a thread.
    /// </summary>
    private ThreadControl()
    {
        this.globalLock = new object();
        this.cancelLock = new object();
        this.locks = new object[ThreadControl.MAX_DEVICES];
        this.requests = new bool[ThreadControl.MAX_DEVICES];
        this.stops = new bool[ThreadControl.MAX_DEVICES];
        this.enabled = new bool[ThreadControl.MAX_DEVICES];
        this.init = new bool[ThreadControl.MAX_DEVICES];
        this.threads = new Thread[ThreadControl.MAX_DEVICES];
        this.exitStatus = new bool[ThreadControl.MAX_DEVICES];
        this.funcData = new ThreadControl.FuncCall[ThreadControl.MAX_DEVICES];
        this.printStringResult = new bool[ThreadControl.MAX_DEVICES];
        this.fn_replies = new tc_reply[ThreadControl.MAX_DEVICES];
        this.dev_index = -1;

        int i;
        // Each slot gets its own lock object and an idle FuncCall; the threads array stays all
        // null until a slot is opened.
        for (i = 0; i < ThreadControl.MAX_DEVICES; i++)
        {
            this.locks[i] = new object();
            this.requests[i] = false;
            this.stops[i] = false;
            this.enabled[i] = false;

            this.init[i] = false;
            this.exitStatus[i] = false;
            this.funcData[i] = new ThreadControl.FuncCall();
            this.printStringResult[i] = false;

            this.fn_replies[i] = tc_reply.Ret_TC_NotSet;
        }
    
        // Marks the arrays usable. instances_initialized is cleared because no slot of this new
        // object has been opened yet.
        ThreadControl.datastructures_initialized = true;
        ThreadControl.instances_initialized = false;
        this.cancel_flag = false;
    }

    /// <summary>
    /// Drops every per-slot array and both shared locks, then clears datastructures_initialized so
    /// a second call does nothing. No slot accessor or open/close path may run on this object
    /// afterwards, since they index these arrays.
    /// </summary>
    private void ReleaseResources()
    {
        if (ThreadControl.datastructures_initialized)
        {
            int i;

            (this.globalLock as IDisposable)?.Dispose();
            this.globalLock = null;
            (this.cancelLock as IDisposable)?.Dispose();
            this.cancelLock = null;

            for (i = 0; i < ThreadControl.MAX_DEVICES; i++)
            {
                (this.locks[i] as IDisposable)?.Dispose();
                this.locks[i] = null;

                (this.funcData[i] as IDisposable)?.Dispose();
                this.funcData[i] = null;
            }
    
            this.threads = null;
            this.locks = null;
            this.requests = null;
            this.stops = null;
            this.enabled = null;
            this.init = null;
            this.funcData = null;
            this.exitStatus = null;
            this.printStringResult = null;

            ThreadControl.datastructures_initialized = false;
        }
    }

    /// <summary>
    /// Creates the singleton on first use and hands it back through retVal; the reply is always
    /// Ret_TC_Ok.
    /// </summary>
    public static tc_reply GetInstance(ref ThreadControl retVal)
    {
        if (ThreadControl.instance == null)
        {
            ThreadControl.instance = new ThreadControl();
        }

        retVal = ThreadControl.instance;
        return tc_reply.Ret_TC_Ok;
    }

    /// <summary>
    /// Opens slots 1 through maxDevices while holding globalLock, first tearing down any earlier
    /// session with nolock_DeInitialize, which aborts threads instead of sending close requests.
    /// Each open's own reply is discarded. Example: with maxDevices 3 and slot 2 failing,
    /// opened_count is 2, global_max_devices is 3 and dev_index is 0. If every open fails,
    /// instances_initialized is false, yet the method still answers Ret_TC_Ok.
    /// </summary>
    public static tc_reply Initialize(int maxDevices)
    {
        int i, opened_count;

        // Passing the static field by ref stores the singleton into itself, so this step only
        // makes sure the instance exists.
        if (ThreadControl.GetInstance(ref ThreadControl.instance) != tc_reply.Ret_TC_Ok)
        {
            return tc_reply.Ret_TC_NoInstance;
        }

        // Waits at most TC_INIT_TIMEOUT_MS (1000 ms) for globalLock; on timeout nothing is
        // changed.
        if (!Monitor.TryEnter(ThreadControl.instance.globalLock, ThreadControl.TC_INIT_TIMEOUT_MS))
        {
            return tc_reply.Ret_TC_GlobalLockTimeout;
        }

        // Only counts from 1 to MAX_DEVICES are accepted. For example, 0 or 9 answers
        // Ret_TC_InvaldDevNum after the lock is released.
        if (1 <= maxDevices && maxDevices <= ThreadControl.MAX_DEVICES)
        {
            if (ThreadControl.instances_initialized)
            {
                ThreadControl.nolock_DeInitialize();
            }

            opened_count = 0;
            for (i = 1; i <= maxDevices; i++)
            {
                if (instance.Local_OpenInstance(i) == tc_reply.Ret_TC_Ok)
                {
                    if (1 <= i && i <= ThreadControl.MAX_DEVICES)
                    {
                        ThreadControl.instance.dev_index = i;
                    }

                    opened_count++;
                    // Set on each success, so it ends as the highest opened device number rather
                    // than the count. Gaps left by failed opens are skipped later by the close
                    // loops, because those slots answer Ret_TC_InstanceNotRegistered.
                    global_max_devices = i;
                    ThreadControl.instances_initialized = true;
                }
            }

            // With at least one open slot, dev_index becomes SEL_ALL_DEVICES; otherwise the
            // session is marked as not initialised.
            if (opened_count > 0)
            {
                ThreadControl.instance.dev_index = ThreadControl.SEL_ALL_DEVICES;
            }
            else
            {
                ThreadControl.instances_initialized = false;
            }

            Monitor.Exit(ThreadControl.instance.globalLock);
            return tc_reply.Ret_TC_Ok;
        }
        else
        {
            Monitor.Exit(ThreadControl.instance.globalLock);
            return tc_reply.Ret_TC_InvaldDevNum;
        }
    }

    /// <summary>
    /// Sends a close request to each slot from 1 to global_max_devices while holding globalLock,
    /// ignoring each close reply, then marks the session closed. A missing singleton counts as
    /// already closed and answers Ret_TC_Ok.
    /// </summary>
    public static tc_reply DeInitialize()
    {
        if (ThreadControl.instance == null)
        {
            return tc_reply.Ret_TC_Ok;
        }

        int index;

        if (!Monitor.TryEnter(ThreadControl.instance.globalLock, ThreadControl.TC_INIT_TIMEOUT_MS))
        {
            return tc_reply.Ret_TC_DeInitGlobalLockTimeout;
        }

        if (ThreadControl.instances_initialized)
        {
            // Slots that never opened return Ret_TC_InstanceNotRegistered at once. A slot whose
            // thread does not finish can hold this loop for the 60 s poll limit plus the slot-lock
            // wait.
            for (index = 1; index <= ThreadControl.global_max_devices; index++)
            {
                ThreadControl.instance.Local_CloseInstance(index);
            }
        }

        // Cleared even when it was already false, so a repeated call changes nothing further.
        ThreadControl.instances_initialized = false;
        Monitor.Exit(ThreadControl.instance.globalLock);
        return tc_reply.Ret_TC_Ok;
    }

    /// <summary>
    /// Performs the same sweep as DeInitialize but takes no lock and resets each slot through
    /// nolock_Local_CloseInstance, which aborts the thread instead of asking it to close.
    /// Initialize calls it while already holding globalLock.
    /// </summary>
    public static tc_reply nolock_DeInitialize()
    {
        if (ThreadControl.instances_initialized)
        {
            for (int index = 1; index <= ThreadControl.global_max_devices; index++)
            {
                ThreadControl.instance.nolock_Local_CloseInstance(index);
            }
        }

        ThreadControl.instances_initialized = false;
        return tc_reply.Ret_TC_Ok;
    }

    /// <summary>
    /// Writes 0 first, so the caller sees 0 on either failure. On success the value is the highest
    /// device number opened by Initialize.
    /// </summary>
    public unsafe tc_reply GetMaxDevices(int* maxDevices)
    {
        *maxDevices = 0;

        if (!ThreadControl.datastructures_initialized)
        {
            return tc_reply.Ret_TC_NoInstance;
        }

        if (!ThreadControl.instances_initialized)
        {
            return tc_reply.Ret_TC_NoInstance;
        }

        *maxDevices = ThreadControl.global_max_devices;
        return tc_reply.Ret_TC_Ok;
    }

    /// <summary>
    /// Takes cancelLock for at most TC_REQUEST_LOCK_TIMEOUT_MS (1000 ms); on timeout the flag is
    /// left unchanged and Ret_TC_CancelLockTimeout is returned.
    /// </summary>
    public tc_reply SetGracefulCancelFlag([MarshalAs(UnmanagedType.U1)] bool value)
    {
        if (!Monitor.TryEnter(this.cancelLock, ThreadControl.TC_REQUEST_LOCK_TIMEOUT_MS))
        {
            return tc_reply.Ret_TC_CancelLockTimeout;
        }

        this.cancel_flag = value;
        Monitor.Exit(this.cancelLock);
        return tc_reply.Ret_TC_Ok;
    }

    /// <summary>
    /// On a lock timeout *value is not written, so callers must check the reply before using it.
    /// </summary>
    public unsafe tc_reply GetGracefulCancelFlag(bool* value)
    {
        if (!Monitor.TryEnter(this.cancelLock, ThreadControl.TC_REQUEST_LOCK_TIMEOUT_MS))
        {
            return tc_reply.Ret_TC_CancelLockTimeout;
        }

        *value = this.cancel_flag;
        Monitor.Exit(this.cancelLock);
        return tc_reply.Ret_TC_Ok;
    }

    /// <summary>
    /// Returns whether globalLock was taken within the given milliseconds. A true result must be
    /// paired with GlobalLockRelease on the same thread, because Monitor.Exit from a thread that
    /// does not own the lock throws SynchronizationLockException.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool GlobalTryLockAcquire(int milliseconds)
    {
        return Monitor.TryEnter(this.globalLock, milliseconds);
    }

    public void GlobalLockRelease()
    {
        Monitor.Exit(this.globalLock);
    }

    /// <summary>
    /// Follows the same contract as GlobalTryLockAcquire, but for cancelLock, which guards
    /// cancel_flag.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool CancelTryLockAcquire(int milliseconds)
    {
        return Monitor.TryEnter(this.cancelLock, milliseconds);
    }

    public void CancelLockRelease()
    {
        Monitor.Exit(this.cancelLock);
    }

    /// <summary>
    /// Device numbers are one-based: index 1 maps to locks[0] and index 8 to locks[7], while 0 or 9
    /// gives Ret_TC_OutOfBounds and leaves retVal unchanged. The same mapping and bounds apply to
    /// every slot accessor below.
    /// </summary>
    public tc_reply GetLockRef(int index, ref object retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            retVal = this.locks[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Replaces the slot's monitor. Anyone who fetched the old object through GetLockRef must fetch
    /// it again, since the two objects are separate monitors.
    /// </summary>
    public tc_reply CreateNewLockObject(int index)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            this.locks[index] = new object();
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Writes through the raw pointer only when the index is valid; on Ret_TC_OutOfBounds *retVal
    /// keeps its previous contents. The other pointer getters behave the same way.
    /// </summary>
    public unsafe tc_reply GetStop(int index, bool* retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            *retVal = this.stops[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// These setters write without taking the slot lock, and the open and close paths write the
    /// same arrays, some of them outside the lock.
    /// </summary>
    public tc_reply SetStop(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            this.stops[index] = val;
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Reads the handshake flag that the open and close paths set to true and then poll until it
    /// turns false.
    /// </summary>
    public unsafe tc_reply GetRequest(int index, bool* retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            *retVal = this.requests[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    public tc_reply SetRequest(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            this.requests[index] = val;
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    public unsafe tc_reply GetExitStatus(int index, bool* retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            *retVal = this.exitStatus[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Local_CloseInstance waits for this to read true for the slot, together with the slot thread
    /// no longer being alive.
    /// </summary>
    public tc_reply SetExitStatus(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            this.exitStatus[index] = val;
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Returns the slot's FuncCall object itself, so writes through it land in the same mailbox the
    /// open and close paths use.
    /// </summary>
    public tc_reply GetFuncData(int index, ref ThreadControl.FuncCall retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            retVal = this.funcData[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    public unsafe tc_reply GetEnabled(int index, bool* retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            *retVal = this.enabled[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Setting enabled or init by hand changes what Local_OpenInstance accepts, since it refuses a
    /// slot where either is true.
    /// </summary>
    public tc_reply SetEnabled(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            this.enabled[index] = val;
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    public unsafe tc_reply GetInit(int index, bool* retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            *retVal = this.init[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    public tc_reply SetInit(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            this.init[index] = val;
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// A null thread is rejected with Ret_TC_InvalidThread only after the bounds check, so an
    /// out-of-range index with a null thread answers Ret_TC_OutOfBounds.
    /// </summary>
    public tc_reply SetThread(int index, Thread tr)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            if (tr == null)
            {
                return tc_reply.Ret_TC_InvalidThread;
            }

            this.threads[index] = tr;
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Hands back null for a slot that has never been opened.
    /// </summary>
    public tc_reply GetThread(int index, ref Thread retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            retVal = this.threads[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    public unsafe tc_reply GetPrintStringResult(int index, bool* retVal)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            *retVal = this.printStringResult[index];
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    public tc_reply SetPrintStringResult(int index, [MarshalAs(UnmanagedType.U1)] bool val)
    {
        index -= 1;

        if (0 <= index && index <= ThreadControl.MAX_DEVICES - 1)
        {
            this.printStringResult[index] = val;
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Returns -1 before any successful Initialize or after FreeMembers, and 0 (SEL_ALL_DEVICES)
    /// after one.
    /// </summary>
    public int GetDeviceIndex()
    {
        return this.dev_index;
    }

    /// <summary>
    /// Unlike the slot accessors there is no one-based shift: 0 through MAX_DEVICES (8) are
    /// accepted, so SEL_ALL_DEVICES is a valid value, while -1 is refused.
    /// </summary>
    public tc_reply SetDevIndex(int index)
    {
        if (0 <= index && index <= ThreadControl.MAX_DEVICES)
        {
            this.dev_index = index;
            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Clears only the per-slot locks and FuncCall entries, leaves the flag and thread arrays in
    /// place, and marks the data structures uninitialised. From then on Local_OpenInstance answers
    /// Ret_TC_NoInstance. A second call does nothing.
    /// </summary>
    public void FreeMembers()
    {
        if (ThreadControl.datastructures_initialized)
        {
            for (int i = 0; i < ThreadControl.MAX_DEVICES; i++)
            {
                (this.locks[i] as IDisposable)?.Dispose();
                this.locks[i] = null;

                (this.funcData[i] as IDisposable)?.Dispose();
                this.funcData[i] = null;
            }

            ThreadControl.datastructures_initialized = false;
            this.dev_index = -1;
        }
    }

    /// <summary>
    /// Opens one slot. Under the slot lock it starts a fresh thread with the device number as its
    /// argument, posts a funcId 1 request and pulses, then polls the request flag every 10 ms for
    /// up to TC_OPEN_THREAD_SETUP_TIMEOUT_S seconds. If the flag clears, fc.result decides whether
    /// the slot becomes init and enabled or is flagged to stop. If it does not clear in time,
    /// Local_ForcedReopenInstance rebuilds the slot and its reply is returned instead.
    /// </summary>
    protected unsafe tc_reply Local_OpenInstance(int index)
    {
        if (1 <= index && index <= ThreadControl.MAX_DEVICES)
        {
            if (!ThreadControl.datastructures_initialized)
            {
                return tc_reply.Ret_TC_NoInstance;
            }

            bool enabled_local = false;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                enabled_local = ThreadControl.instance.enabled[index - 1];
            }
            
            bool init_local = false;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                init_local = ThreadControl.instance.init[index - 1];
            }

            // A slot counts as free only when both enabled and init are false; otherwise the reply
            // is Ret_TC_InstanceAlreadyRegistered.
            if (!enabled_local && !init_local)
            {
                object lock_local = null;
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    lock_local = ThreadControl.instance.locks[index - 1];
                }
                // Waits up to TC_OPEN_LOCK_TIMEOUT_MS (3000 ms) for the slot lock; on timeout no
                // thread has been created.
                if (!Monitor.TryEnter(lock_local, ThreadControl.TC_OPEN_LOCK_TIMEOUT_MS))
                {
                    return tc_reply.Ret_TC_InstanceLockTimeout;
                }

                // The new thread is started while this method still holds the slot lock, so the
                // FuncCall and request writes below all happen before the lock is released.
                Thread thread_local = new Thread(new ParameterizedThreadStart(ThreadProc));
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    if (thread_local != null)
                    {
                        ThreadControl.instance.threads[index - 1] = thread_local;
                    }
                }
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    // stops and exitStatus are reset so the new thread begins with neither flag
                    // raised from an earlier session.
                    ThreadControl.instance.stops[index - 1] = false;
                }
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    ThreadControl.instance.exitStatus[index - 1] = false;
                }
                thread_local.Start(index);

                ThreadControl.FuncCall fc = null;
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    fc = ThreadControl.instance.funcData[index - 1];
                }
                // Request 1 carries no parameters, and the result is reset to Ret_TC_NotSet before
                // the request flag is raised.
                fc.funcId = 1;

                fc.param1 = null;
                fc.param2 = null;
                fc.param3 = null;
                fc.param4 = null;
                fc.param5 = null;

                fc.result = tc_reply.Ret_TC_NotSet;
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    ThreadControl.instance.requests[index - 1] = true;
                }

                // Monitor.Pulse must be called while the lock is held, which is why it comes
                // before Exit. It wakes one thread waiting on this monitor, if there is one.
                Monitor.Pulse(lock_local);
                Monitor.Exit(lock_local);

                DateTime startTime = DateTime.Now;
                DateTime endTime;
                TimeSpan timeElapsed;
                // Each pass reads the request flag. The loop exits normally once the flag is
                // false, or with time_exceeded when 10 s have passed and the flag is still true.
                // Example: if the flag clears after 250 ms, the loop ends after about 25 sleeps of
                // 10 ms.
                bool request_local = false;
                bool time_exceeded = false;
                do
                {
                    if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                    {
                        request_local = ThreadControl.instance.requests[index - 1];
                    }

                    endTime = DateTime.Now;
                    timeElapsed = endTime.Subtract(startTime);

                    if (timeElapsed.TotalSeconds >= ThreadControl.TC_OPEN_THREAD_SETUP_TIMEOUT_S && request_local)
                    {
                        time_exceeded = true;
                        break;
                    }
                    Thread.Sleep(10);
                }
                while (request_local);

                // The result is read under the slot lock. A second lock timeout here returns
                // without touching any flag.
                if (!time_exceeded)
                {
                    if (!Monitor.TryEnter(lock_local, ThreadControl.TC_OPEN_LOCK_TIMEOUT_MS))
                    {
                        return tc_reply.Ret_TC_InstanceLockTimeout;
                    }

                    tc_reply ret = fc.result;
                    // Success marks the slot init and enabled, which makes later opens answer
                    // Ret_TC_InstanceAlreadyRegistered and lets Local_CloseInstance act on the
                    // slot.
                    if (ret == tc_reply.Ret_TC_Ok)
                    {
                        if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                        {
                            ThreadControl.instance.init[index - 1] = true;
                        }

                        if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                        {
                            ThreadControl.instance.enabled[index - 1] = true;
                        }
                    }
                    else
                    {
                        // On a failed open the slot is flagged to stop and pulsed again, while
                        // init and enabled stay false so the slot can be opened again.
                        if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                        {
                            ThreadControl.instance.stops[index - 1] = true;
                        }
                        Monitor.Pulse(lock_local);
                    }

                    Monitor.Exit(lock_local);
                    return ret;
                }

                // Reached only when the request flag did not clear in time.
                return this.Local_ForcedReopenInstance(index);
            }

            return tc_reply.Ret_TC_InstanceAlreadyRegistered;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Closes one opened slot by posting funcId 2, raising both requests and stops, and pulsing,
    /// then waits up to 60 s for the request flag to clear, the thread to end and exitStatus to
    /// read true. If that happens in time, fc.result is read under the lock, and the slot flags are
    /// cleared only if it is Ret_TC_Ok. On timeout the thread is aborted, a new lock object is
    /// installed, every flag is cleared and the reply is Ret_TC_ForcedExit.
    /// </summary>
    protected unsafe tc_reply Local_CloseInstance(int index)
    {
        if (1 <= index && index <= ThreadControl.MAX_DEVICES)
        {
            bool init_local = false; 
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                init_local = ThreadControl.instance.init[index - 1];
            }

            // Only slots marked init by a successful open are closed; others answer
            // Ret_TC_InstanceNotRegistered without locking.
            if (!init_local)
            {
                return tc_reply.Ret_TC_InstanceNotRegistered;
            }

            object lock_local = null;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                lock_local = ThreadControl.instance.locks[index - 1];
            }
            // TC_CLOSE_SETUP_TIMEOUT_S is in seconds, so 10 becomes a 10000 ms wait.
            if (!Monitor.TryEnter(lock_local, ThreadControl.TC_CLOSE_SETUP_TIMEOUT_S * 1000))
            {
                return tc_reply.Ret_TC_InstanceCloseLockTimeout;
            }

            ThreadControl.FuncCall fc = null;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                fc = ThreadControl.instance.funcData[index - 1];
            }
            fc.funcId = 2;

            fc.param1 = null;
            fc.param2 = null;
            fc.param3 = null;
            fc.param4 = null;
            fc.param5 = null;

            fc.result = tc_reply.Ret_TC_NotSet;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.requests[index - 1] = true;
            }

            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                // stops is raised together with the request, so the slot carries both a pending
                // close request and a stop flag when it is pulsed.
                ThreadControl.instance.stops[index - 1] = true;
            }

            Monitor.Pulse(lock_local);
            Monitor.Exit(lock_local);

            DateTime startTime = DateTime.Now;
            DateTime endTime;
            TimeSpan timeElapsed;

            Thread thread_local = null;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                thread_local = ThreadControl.instance.threads[index - 1];
            }

            bool request_local = true;
            bool alive_local = true;
            bool exit_status_local = true;
            bool time_exceeded = false;

            // Polling continues while a request is pending, the thread is alive, or exitStatus is
            // false. Example: with requests false and the thread dead but exitStatus still false,
            // it keeps polling. The limit here is a fixed 60 s rather than one of the static
            // timeouts.
            do
            {
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    request_local = ThreadControl.instance.requests[index - 1];
                }

                alive_local = thread_local.IsAlive;

                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    exit_status_local = ThreadControl.instance.exitStatus[index - 1];
                }

                endTime = DateTime.Now;
                timeElapsed = endTime.Subtract(startTime);

                if (timeElapsed.TotalSeconds >= 60.0 && (request_local || alive_local || !exit_status_local))
                {
                    time_exceeded = true;
                    break;
                }
                Thread.Sleep(10);
            }
            while (request_local || (alive_local || !exit_status_local));

            // A non-Ok close result leaves init, enabled and stops as they were, so the slot still
            // counts as registered.
            if (!time_exceeded)
            {
                if (!Monitor.TryEnter(lock_local, ThreadControl.TC_CLOSE_SETUP_TIMEOUT_S * 1000))
                {
                    return tc_reply.Ret_TC_InstanceCloseLockTimeout;
                }

                tc_reply funcResult = fc.result;

                if (funcResult == tc_reply.Ret_TC_Ok)
                {
                    if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                    {
                        ThreadControl.instance.stops[index - 1] = false;
                    }

                    if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                    {
                        ThreadControl.instance.enabled[index - 1] = false;
                    }

                    if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                    {
                        ThreadControl.instance.init[index - 1] = false;
                    }

                    if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                    {
                        ThreadControl.instance.exitStatus[index - 1] = false;
                    }

                    if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                    {
                        ThreadControl.instance.printStringResult[index - 1] = false;
                    }
                }

                Monitor.Exit(lock_local);
                return funcResult;
            }

            // The thread is aborted and the slot lock replaced before the flags are cleared, which
            // leaves the slot free for a later open.
            thread_local.Abort();
            (lock_local as IDisposable)?.Dispose();
            ThreadControl.instance.CreateNewLockObject(index);

            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.requests[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.stops[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.enabled[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.init[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.exitStatus[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.printStringResult[index - 1] = false;
            }
            // Ret_TC_ForcedExit means the slot was reset without a reply to the close request.
            return tc_reply.Ret_TC_ForcedExit;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Resets an opened slot without taking its lock, sending a request or waiting. It aborts the
    /// stored thread, clears every flag and answers Ret_TC_Ok, while unopened slots answer
    /// Ret_TC_InstanceNotRegistered. The slot lock object is kept, unlike on the forced paths.
    /// </summary>
    protected tc_reply nolock_Local_CloseInstance(int index)
    {
        if (1 <= index && index <= ThreadControl.MAX_DEVICES)
        {
            bool init_local = false; 
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                init_local = ThreadControl.instance.init[index - 1];
            }

            if (!init_local)
            {
                return tc_reply.Ret_TC_InstanceNotRegistered;
            }

            Thread thread_local = null;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                thread_local = ThreadControl.instance.threads[index - 1];
            }

            thread_local.Abort();
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.requests[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.stops[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.enabled[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.init[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.exitStatus[index - 1] = false;
            }
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.printStringResult[index - 1] = false;
            }

            return tc_reply.Ret_TC_Ok;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Rebuilds a slot whose open did not answer. It aborts the old thread, waits up to
    /// TC_REOPEN_THREAD_DIE_TIMEOUT_S for it to end, installs a new lock and clears the flags. It
    /// then starts a new thread and runs two requests in order, funcId 2 then funcId 1, each with
    /// its own wait of up to TC_OPEN_THREAD_SETUP_TIMEOUT_S. The second request's reply decides the
    /// final state, as in Local_OpenInstance.
    /// </summary>
    protected unsafe tc_reply Local_ForcedReopenInstance(int index)
    {
        if (1 <= index && index <= ThreadControl.MAX_DEVICES)
        {
            Thread thread_local = null;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                thread_local = ThreadControl.instance.threads[index - 1];
            }

            // With no thread stored there is nothing to abort, so the reopen fails at once with
            // Ret_TC_OpenForceFailure.
            if (thread_local == null)
            {
                return tc_reply.Ret_TC_OpenForceFailure;
            }

            thread_local.Abort();
            DateTime startTime = DateTime.Now;
            DateTime endTime;
            TimeSpan timeElapsed;

            // Polls IsAlive every 10 ms. After 2 s the reopen goes on even if the old thread is
            // still running.
            if (thread_local.IsAlive)
            {
                do
                {
                    endTime = DateTime.Now;
                    timeElapsed = endTime.Subtract(startTime);

                    if (timeElapsed.TotalSeconds >= ThreadControl.TC_REOPEN_THREAD_DIE_TIMEOUT_S)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
                while (thread_local.IsAlive);
            }

            // The new lock is installed before lock_local is fetched below, so every lock use from
            // here on is on the new object.
            ThreadControl.instance.CreateNewLockObject(index);

            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.requests[index - 1] = false;
            }

            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.stops[index - 1] = false;
            }

            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.enabled[index - 1] = false;
            }

            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.init[index - 1] = false;
            }

            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.exitStatus[index - 1] = false;
            }

            object lock_local = null;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                lock_local = ThreadControl.instance.locks[index - 1];
            }

            if (!Monitor.TryEnter(lock_local, ThreadControl.TC_OPEN_THREAD_SETUP_TIMEOUT_S))
            {
                return tc_reply.Ret_TC_OpenForceLockTimeout;
            }

            // A fresh thread replaces the aborted one in the slot, again started while the lock is
            // held.
            thread_local = new Thread(new ParameterizedThreadStart(ThreadProc));
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                if (thread_local != null)
                {
                    ThreadControl.instance.threads[index - 1] = thread_local;
                }
            }
            thread_local.Start(index);

            ThreadControl.FuncCall fc = null;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                fc = ThreadControl.instance.funcData[index - 1];
            }
            // The first request on the new thread is funcId 2, the same id the close path uses,
            // ahead of the funcId 1 request below.
            fc.funcId = 2;
            fc.param1 = null;
            fc.param2 = null;
            fc.param3 = null;
            fc.param4 = null;
            fc.param5 = null;
            fc.result = tc_reply.Ret_TC_NotSet;

            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.requests[index - 1] = true;
            }
            Monitor.Pulse(lock_local);
            Monitor.Exit(lock_local);

            bool request_local = false;
            bool time_exceeded = false;
            startTime = DateTime.Now;
            do
            {
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    request_local = ThreadControl.instance.requests[index - 1];
                }

                endTime = DateTime.Now;

                timeElapsed = endTime.Subtract(startTime);
                if (timeElapsed.TotalSeconds >= ThreadControl.TC_OPEN_THREAD_SETUP_TIMEOUT_S && request_local)
                {
                    time_exceeded = true;
                    break;
                }

                Thread.Sleep(10);
            }
            while (request_local);

            // If the first request never clears, the reopen gives up with Ret_TC_OpenForceTimeout,
            // and the new thread and cleared flags stay as they are.
            if (time_exceeded)
            {
                return tc_reply.Ret_TC_OpenForceTimeout;
            }

            if (!Monitor.TryEnter(lock_local, ThreadControl.TC_OPEN_LOCK_TIMEOUT_MS))
            {
                return tc_reply.Ret_TC_OpenForceLockTimeout;
            }

            // Re-reading funcData gives the same FuncCall object, which is now overwritten with
            // funcId 1 and a fresh Ret_TC_NotSet.
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                fc = ThreadControl.instance.funcData[index - 1];
            }
            fc.funcId = 1;
            fc.param1 = null;
            fc.param2 = null;
            fc.param3 = null;
            fc.param4 = null;
            fc.param5 = null;
            fc.result = tc_reply.Ret_TC_NotSet;
            if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
            {
                ThreadControl.instance.requests[index - 1] = true;
            }
            Monitor.Pulse(lock_local);
            Monitor.Exit(lock_local);

            time_exceeded = false;
            startTime = DateTime.Now;
            do
            {
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    request_local = ThreadControl.instance.requests[index - 1];
                }

                endTime = DateTime.Now;
                timeElapsed = endTime.Subtract(startTime);
                if (timeElapsed.TotalSeconds >= ThreadControl.TC_OPEN_THREAD_SETUP_TIMEOUT_S && request_local)
                {
                    time_exceeded = true;
                    break;
                }
                Thread.Sleep(10);
            }
            while (request_local);

            tc_reply retVal = fc.result;

            // A timed-out second request also answers Ret_TC_OpenForceTimeout, with init and
            // enabled still false.
            if (time_exceeded)
            {
                return tc_reply.Ret_TC_OpenForceTimeout;
            }

            if (!Monitor.TryEnter(lock_local, ThreadControl.TC_OPEN_LOCK_TIMEOUT_MS))
            {
                return tc_reply.Ret_TC_OpenForceLockTimeout;
            }

            // On success the slot becomes init and enabled. Otherwise it is flagged to stop, its
            // new thread is aborted and the lock is pulsed, leaving init and enabled false.
            if (retVal == tc_reply.Ret_TC_Ok)
            {
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    ThreadControl.instance.init[index - 1] = true;
                }
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    ThreadControl.instance.enabled[index - 1] = true;
                }
            }
            else
            {
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    ThreadControl.instance.stops[index - 1] = true;
                }

                Thread thread_temp = null;
                if (ThreadControl.instance != null && (0 <= index - 1 && index - 1 <= ThreadControl.MAX_DEVICES - 1))
                {
                    thread_temp = ThreadControl.instance.threads[index - 1];
                }

                if (thread_temp != null)
                {
                    thread_temp.Abort();
                }
                Monitor.Pulse(lock_local);
            }
            Monitor.Exit(lock_local);
            return retVal;
        }

        return tc_reply.Ret_TC_OutOfBounds;
    }

    /// <summary>
    /// Only the disposing path releases anything; a false argument does nothing.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            this.ReleaseResources();
        }
    }

    /// <summary>
    /// Releases the instance arrays through ReleaseResources. The static instance reference and
    /// static settings such as global_max_devices are left as they are.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Sets every static setting before the class is first used, so MAX_DEVICES is 8 when the
    /// private constructor sizes its arrays. A later change to MAX_DEVICES applies only to an
    /// instance built after that change.
    /// </summary>
    static ThreadControl()
    {
        ThreadControl.MAX_DEVICES = 8;
        ThreadControl.SEL_ALL_DEVICES = 0;
        ThreadControl.datastructures_initialized = false;
        ThreadControl.instances_initialized = false;
        ThreadControl.global_debug_mode = 0;
        ThreadControl.TC_INIT_TIMEOUT_MS = 1000;
        ThreadControl.TC_REQUEST_LOCK_TIMEOUT_MS = 1000;
        ThreadControl.TC_FN_ENTER_TIMEOUT_MS = 10000;
        ThreadControl.TC_OPEN_LOCK_TIMEOUT_MS = 3000;
        ThreadControl.TC_OPEN_THREAD_SETUP_TIMEOUT_S = 10;
        ThreadControl.TC_FN_CALL_ACQUIRE_TIMEOUT_S = 1;
        ThreadControl.TC_CLOSE_SETUP_TIMEOUT_S = 10;
        ThreadControl.TC_REOPEN_THREAD_DIE_TIMEOUT_S = 2;
        ThreadControl.instance = null;
        ThreadControl.global_max_devices = 0;
    }
}
