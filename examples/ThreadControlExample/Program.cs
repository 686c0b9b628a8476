/*
 * Sets up a chosen number of devices, prints each device's init, enabled and thread state, sets
 * and reads back the graceful-cancel flag, then deinitializes and prints the same state again
 * before disposing. PrintDevices runs on both sides of DeInitialize so the two printouts can be
 * compared, and the instance from GetInstance is still queried after DeInitialize, up to Dispose.
 */
using System;
using System.Threading;

public static class Program
{
    public static unsafe int Main(string[] args)
    {
        // A non-numeric first argument makes int.Parse throw; with no arguments the count defaults
        // to 3.
        int device_count = args.Length > 0 ? int.Parse(args[0]) : 3;

        tc_reply reply = ThreadControl.Initialize(device_count);
        Console.WriteLine("Initialize(" + device_count + "): " + reply);
        // Exit code 1 reports a failed setup, and the instance is never fetched in that case.
        if (reply != tc_reply.Ret_TC_Ok)
        {
            return 1;
        }

        ThreadControl tc = null;
        Console.WriteLine("GetInstance: " + ThreadControl.GetInstance(ref tc));
        Program.PrintDevices(tc, device_count);

        bool cancel_flag = false;
        Console.WriteLine("SetGracefulCancelFlag(true): " + tc.SetGracefulCancelFlag(true));
        reply = tc.GetGracefulCancelFlag(&cancel_flag);
        Console.WriteLine("GetGracefulCancelFlag: " + reply + ", " + cancel_flag);

        Console.WriteLine("DeInitialize: " + ThreadControl.DeInitialize());
        Program.PrintDevices(tc, device_count);

        tc.Dispose();
        Console.WriteLine("Dispose: done");
        return 0;
    }

    private static unsafe void PrintDevices(ThreadControl tc, int device_count)
    {
        int max_devices;
        tc_reply reply = tc.GetMaxDevices(&max_devices);
        Console.WriteLine("GetMaxDevices: " + reply + ", " + max_devices);

        // Device indexes are 1-based, so the loop runs from 1 through device_count inclusive.
        for (int index = 1; index <= device_count; index++)
        {
            bool init_local;
            bool enabled_local;
            // Starts as null so the alive check below stays false if GetThread leaves it unset.
            Thread thread_local = null;
            tc_reply init_reply = tc.GetInit(index, &init_local);
            tc_reply enabled_reply = tc.GetEnabled(index, &enabled_local);
            tc_reply thread_reply = tc.GetThread(index, ref thread_local);
            Console.WriteLine("device " + index + ": GetInit " + init_reply + ", " + init_local
                + "; GetEnabled " + enabled_reply + ", " + enabled_local
                + "; GetThread " + thread_reply + ", alive " + (thread_local != null && thread_local.IsAlive));
        }
    }
}
