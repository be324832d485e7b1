/*
 * Starts the SQL and tracking servers from files beside the executable.
 */
using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static void Main()
        {
            Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, tracking API stand-in on http://127.0.0.1:8080/oracle/android_api/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            SqlServer.Start(Path.Combine(folder, "OBSATOR.sql"), Path.Combine(folder, "seed.sql"));
            TrackingApi.Start(Path.Combine(folder, "consignments.json"));
        }
    }
}
