/*
 * Worker loop for one device, started with its 1-based number: it holds that device's lock, waits
 * until a request or stop flag is set, answers the request, and on stop records its exit status
 * and returns.
 */
using System.Threading;

public partial class ThreadControl
{
    private static void ThreadProc(object data)
    {
        int index = (int)data;
        object lock_local = ThreadControl.instance.locks[index - 1];

        lock (lock_local)
        {
            while (true)
            {
                // Monitor.Wait releases the lock while sleeping and retakes it before returning;
                // the loop rechecks both flags after each wake-up.
                while (!ThreadControl.instance.requests[index - 1] && !ThreadControl.instance.stops[index - 1])
                {
                    Monitor.Wait(lock_local);
                }

                if (ThreadControl.instance.requests[index - 1])
                {
                    ThreadControl.FuncCall fc = ThreadControl.instance.funcData[index - 1];
                    if (fc.funcId == 1 || fc.funcId == 2)
                    {
                        fc.result = tc_reply.Ret_TC_Ok;
                    }

                    ThreadControl.instance.requests[index - 1] = false;
                }

                // Requests are handled before this check, so one posted together with a stop is
                // still answered.
                if (ThreadControl.instance.stops[index - 1])
                {
                    ThreadControl.instance.exitStatus[index - 1] = true;
                    return;
                }
            }
        }
    }
}
