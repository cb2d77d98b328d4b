// Runs the plain stand-in for the game's servers on its own: dotnet run --project stubs/GameServer [-- port]
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Server server = Server.Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine("Game server stand-in on " + server.Url);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }
    }
}
