// Stand-in for the game's script host: the console start. Argument: the game folder.
using System;
using System.IO;

namespace GTA
{
    static class Program
    {
        static int Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : "game";
            string mod = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTA4Overhaul.dll");
            Host host = new Host(folder) { Echo = Console.WriteLine };
            Console.WriteLine("[host] " + host.Load(mod) + " scripts loaded from " + Path.GetFileName(mod) + "; game folder " + Game.InstallFolder);
            string line;
            while ((line = Console.ReadLine()) != null) host.Command(line);
            return 0;
        }
    }
}
