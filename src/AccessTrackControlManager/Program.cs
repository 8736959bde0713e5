/*
 * Sets up log4net's basic console logging, starts a DeviceManager over the database named by the
 * first argument or AccessTrack.db, then parks the main thread forever.
 */
using AccessLogic;
using log4net.Config;
using System;
using System.Threading;

namespace AccessTrackControlManager
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Program).Assembly));

            DeviceManager manager = new DeviceManager(new AccessTrack(args.Length > 0 ? args[0] : "AccessTrack.db"));

            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(manager);
        }
    }
}
