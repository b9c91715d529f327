// Stands in for Business Central's direct print queue (see PrintQueueServer): runs it on
// 127.0.0.1 with the jobs in the given JSON files queued.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace BusinessCentral
{
    static class Program
    {
        /// <summary>
        /// BusinessCentral.exe port securityKey [job.json ...]
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: BusinessCentral.exe <port> <security key> [job.json ...]");
                return 1;
            }
            using (var server = new PrintQueueServer(int.Parse(args[0]), args[1]) { Log = Console.Out })
            {
                for (var i = 2; i < args.Length; i++)
                {
                    var job = server.Enqueue(JsonConvert.DeserializeObject<PrintQueueServer.Job>(File.ReadAllText(args[i])));
                    Console.WriteLine("Queued job {0} for {1}: {2}", job.Id, job.ServiceName, job.DocumentName);
                }
                Console.WriteLine("Print queue at " + server.ODataV4Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
