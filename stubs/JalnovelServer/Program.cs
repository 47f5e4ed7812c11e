// Starts the stand-in for the Jalnovel identity server and Web API (see StandInServer).
using System;
using System.IO;

namespace JalnovelServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: JalnovelServer.exe PORT [DATA FILE]; the data file defaults to data.json beside
        /// the exe. Runs until Enter is pressed or the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            using (var server = new StandInServer(port, dataFile))
            {
                server.Start();
                Console.WriteLine($"Jalnovel stand-in server on http://localhost:{port}/ with {dataFile}");
                if (Console.In.ReadLine() == null)
                {
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                }
            }
        }
    }
}
