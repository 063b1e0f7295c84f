using System;
using System.IO;
using GTA;

namespace GTA4Overhaul.Tests
{
    // A fresh game: a new game folder and the stand-in host in an AppDomain of its own, so that
    // the scripts' static state starts anew, as it does when the game loads them.
    public sealed class Play : IDisposable
    {
        // Saved-game texts the tests start from.
        public const string Turf = "z=Hove Beach;1;500;1;0;200;200;10;0;0;0;0;0;100\n";
        public const string TwoMen = "m=Ivan;3;1;1;1;0;-1;0;0;L2;0\nm=Boris;3;1;1;1;0;-1;0;0;L2;0\n";
        public const string NoGrace = "[Tuning]\nGraceMinutes=0\n";

        readonly AppDomain domain;
        public readonly Host Host;
        public readonly string Folder;
        public readonly int Started;

        // files: name, text, name, text... put in the game folder before the scripts load.
        public Play(params string[] files)
        {
            Folder = Path.Combine(Path.GetTempPath(), "gta4test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            for (int i = 0; i + 1 < files.Length; i += 2) System.IO.File.WriteAllText(Path.Combine(Folder, files[i]), files[i + 1]);
            string dir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
            domain = AppDomain.CreateDomain(Folder, null, new AppDomainSetup { ApplicationBase = dir });
            Host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName, false, 0, null, new object[] { Folder }, null, null);
            Started = Host.Load(Path.Combine(dir, "GTA4Overhaul.dll"));
        }

        // Runs the commands one by one and gives back all that they showed.
        public string Do(params string[] commands)
        {
            string shown = "";
            foreach (string c in commands) shown += Host.Command(c);
            return shown;
        }

        // The number that list gives the first thing whose line holds text.
        public string Number(string text)
        {
            foreach (string line in Host.Command("list").Split('\n'))
                if (line.Contains(text) && char.IsDigit(line[0])) return line.Substring(0, line.IndexOf('.'));
            throw new InvalidOperationException("nothing near like " + text);
        }

        // Walks up to (x, y) from the south and stops `stop` metres short, facing it.
        public string WalkUpTo(int x, int y, int stop)
        {
            return Do("goto " + x + " " + (y - 12) + " 10", "goto " + x + " " + (y - stop) + " 10");
        }

        public string Screen() { return Host.Command("screen"); }

        // Moves the open menu's cursor to the first row that holds text, then confirms it.
        public string Pick(string text)
        {
            for (int i = 0; i < 80; i++)
            {
                foreach (string line in Screen().Split('\n'))
                    if (line.StartsWith("> ") && line.Contains(text)) return Do("NumPad5");
                Host.Command("NumPad2");
            }
            throw new InvalidOperationException("no menu row " + text + " in\n" + Screen());
        }

        // The last pager message, replayed with the pager key.
        public string Pager() { Do("Delete", "wait 1500"); return Screen(); }

        // Brings the timer field of a script to now (or sets it to the value given): its timed job
        // starts on the next tick.
        public void Due(string script, string field, object value = null) { InGame().Due(Host, script, field, value); }

        // The models of the props on the player's ped.
        public string OnPlayer() { return InGame().OnPlayer(); }

        Inside InGame() { return (Inside)domain.CreateInstanceAndUnwrap(typeof(Inside).Assembly.FullName, typeof(Inside).FullName); }

        public string File(string name) { string p = Path.Combine(Folder, name); return System.IO.File.Exists(p) ? System.IO.File.ReadAllText(p) : null; }

        public void Dispose()
        {
            AppDomain.Unload(domain);
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
