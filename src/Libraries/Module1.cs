using System.Threading;

public static class Module1
{
    public static void Sleep(uint milliseconds)
    {
        Thread.Sleep((int)milliseconds);
    }
}
