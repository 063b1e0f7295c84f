using System;
using System.IO;
using GTA;

namespace GTA4Overhaul.Tests
{
    // A fresh game: a new game folder and the stand-in host in an AppDomain of its own, so that
    // the scripts' static state starts anew, as it does when the game loads them.
    public sealed class Play : IDisposable
    {
        readonly AppDomain domain;
        public readonly Host Host;
        public readonly string Folder;
        public readonly int Started;

        public Play()
        {
            Folder = Path.Combine(Path.GetTempPath(), "gta4test-" + Guid.NewGuid().ToString("N"));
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

        public string File(string name) { string p = Path.Combine(Folder, name); return System.IO.File.Exists(p) ? System.IO.File.ReadAllText(p) : null; }

        public void Dispose()
        {
            AppDomain.Unload(domain);
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
