// Runs the plain stand-in for the game's servers on its own: dotnet run --project stubs/GameServer [-- port [state file]]
// (the state file defaults to gameserver.json beside the server).
using System;
using System.IO;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string stateFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "gameserver.json");
            using (Server server = Server.Start(args.Length > 0 ? int.Parse(args[0]) : 0, stateFile))
            {
                Console.WriteLine("Game server stand-in on " + server.Url + ", state in " + stateFile);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }
    }
}
