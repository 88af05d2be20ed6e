// Stand-in for the NordaDex lap-time service, run by hand: NordaDexApi [PORT] [DATA_FILE]
using System;
using System.IO;
using System.Threading;

namespace NordaDex.Stubs.Api
{
    public static class Program
    {
        private const int DefaultPort = 5080;

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            var dataPath = args.Length > 1
                ? args[1]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nordadex-data.json");
            var server = new ApiServer(ApiServer.LoadData(dataPath));
            server.Start(port);
            Console.WriteLine("NordaDex lap-time service stand-in listening on " + server.BaseUrl + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
