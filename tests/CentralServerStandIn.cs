using System.Net.Sockets;
using System.Threading;

namespace ObnoDex.Tests
{
    // The central server stand-in on its default port (localhost:3063), where the MiddleTier's update handler asks
    // for update-log ids: started once in this process, unless a stand-in already listens there.
    public static class CentralServerStandIn
    {
        private static Thread FThread;

        public static void EnsureStarted()
        {
            lock (typeof(CentralServerStandIn))
                if (FThread == null)
                {
                    FThread = new Thread(() =>
                    {
                        try { ObnoDex.CentralServer.Program.Main(new string[0]); }
                        catch (SocketException) { }
                    }) { IsBackground = true };
                    FThread.Start();
                    Thread.Sleep(300);
                }
        }
    }
}
