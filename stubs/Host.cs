// Stand-in for the game's script host: loads the mod assembly, creates every Script class once,
// runs frames in real time and takes the player's commands (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GTA
{
    // A MarshalByRefObject, so that a test can run each game in an AppDomain of its own.
    public class Host : MarshalByRefObject
    {
        public const int FrameMs = 25;
        public readonly List<Script> Scripts = new List<Script>();
        public Action<string> Echo;
        readonly StringBuilder shown = new StringBuilder();
        Graphics last = new Graphics();
        List<Entity> listed = new List<Entity>();

        public Host(string folder)
        {
            Directory.CreateDirectory(folder);
            Sim.Reset(Path.GetFullPath(folder));
            Sim.Said = s => Output("Msg: " + s);
        }

        // Creates every public class deriving from Script, as the game's host does.
        void Output(string text) { shown.AppendLine(text); Echo?.Invoke(text); }

        // What was shown since the last call.
        public string Shown() { string s = shown.ToString(); shown.Clear(); return s; }

        public int Load(string assemblyPath)
        {
            Assembly asm = Assembly.LoadFrom(assemblyPath);
            foreach (Type t in asm.GetTypes().Where(t => t.IsPublic && !t.IsAbstract && typeof(Script).IsAssignableFrom(t)))
            {
                try { Scripts.Add((Script)Activator.CreateInstance(t)); }
                catch (Exception ex) { Output("[host] " + t.Name + " failed to start: " + (ex.InnerException ?? ex).Message); }
            }
            return Scripts.Count;
        }

        void Each(Action<Script> a)
        {
            foreach (Script s in Scripts)
            {
                try { a(s); }
                catch (Exception ex) { Output("[host] " + s.GetType().Name + ": " + ex.GetType().Name + ": " + ex.Message); }
            }
        }

        public void Frame()
        {
            Sim.Step(FrameMs);
            int now = Environment.TickCount;
            Each(s => { if (now - s.nextTick >= 0) { s.nextTick = now + Math.Max(0, s.Interval); s.RaiseTick(); } });
            Graphics g = new Graphics();
            Each(s => s.RaiseDraw(new GraphicsEventArgs(g)));
            last = g;
        }

        // Lets ms milliseconds of frames run in real time.
        public void Run(int ms)
        {
            int end = Environment.TickCount + ms;
            do { int start = Environment.TickCount; Frame(); Thread.Sleep(Math.Max(1, FrameMs - (Environment.TickCount - start))); }
            while (end - Environment.TickCount > 0);
        }

        public void Press(Keys key)
        {
            Each(s => s.RaiseKey(new KeyEventArgs(key)));
            Frame();
        }

        // The text that the last frame drew, top to bottom.
        public string Screen()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var t in last.Texts.OrderBy(t => Math.Round(t.Key.Y)).ThenBy(t => t.Key.X)) sb.AppendLine(t.Value);
            return sb.ToString().TrimEnd();
        }

        Ped Me { get { return Sim.Player.Character; } }

        // One line of the player's side of the game; gives back what it showed.
        public string Command(string line)
        {
            Act(line);
            return Shown();
        }

        void Act(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            int n = w.Length > 1 && int.TryParse(w[1], out int v) ? v : -1;
            Entity item = n > 0 && n <= listed.Count ? listed[n - 1] : null;
            switch (w[0])
            {
                case "wait": Run(Math.Max(0, n)); return;
                case "screen": Output(Screen()); return;
                case "dial": { string num = string.Join(" ", w.Skip(1)); Each(s => s.RaiseDial(new PhoneDialEventArgs(num))); Frame(); return; }
                case "goto":
                    {
                        Vector3 to = new Vector3(float.Parse(w[1]), float.Parse(w[2]), w.Length > 3 ? float.Parse(w[3]) : Map.GroundZ);
                        Vector3 d = to - Me.Position;
                        if (d.Length() > 0.1f) Me.Heading = (float)(Math.Atan2(-d.X, d.Y) * 180 / Math.PI + 360) % 360;   // he faces the way he went
                        if (Me.CurrentVehicle != null) { Me.CurrentVehicle.Position = to; Me.CurrentVehicle.Heading = Me.Heading; }
                        Me.Position = to; Me.goalSpeed = 0;
                        Frame(); Output("[at " + to + " in " + Map.ZoneAt(to).Name + "]"); return;
                    }
                case "spawn":
                    {
                        Vector3 at = Me.Position + new Vector3(1.5f + (float)Sim.Rng.NextDouble(), 0.5f, 0);
                        Entity made = w[1] == "car" ? (Entity)World.CreateVehicle(new Model(w[2]), at) : World.CreatePed(new Model(w[2]), at);
                        made.held = false;   // a passer-by of the street, not a script's
                        Frame(); Output("[spawned " + w[2] + "]"); return;
                    }
                case "list":
                    {
                        listed = Sim.Peds.Where(p => p.alive && p != Me).Cast<Entity>().Concat(Sim.Vehicles.Where(x => x.alive))
                            .Where(e => e.Position.DistanceTo(Me.Position) < (Sim.Blips.Any(b => b.Owner == e) ? 1000f : 150f)).OrderBy(e => e.Position.DistanceTo(Me.Position)).ToList();
                        Output("you: $" + Sim.Player.Money + ", wanted " + Sim.Player.WantedLevel + ", health " + Me.Health + ", " + (Me.CurrentVehicle != null ? "in " + Me.CurrentVehicle.Model.Name : "on foot") + " at " + Me.Position + " in " + Map.ZoneAt(Me.Position).Name);
                        for (int i = 0; i < listed.Count; i++)
                        {
                            Entity e = listed[i];
                            Blip b = Sim.Blips.FirstOrDefault(x => x.Owner == e);
                            int hp = e is Ped p ? p.Health : ((Vehicle)e).Health;
                            Output((i + 1) + ". " + (e is Ped ? "ped " : "car ") + e.Model.Name + "  " + e.Position.DistanceTo(Me.Position).ToString("0") + " m  health " + hp + "  at " + (int)e.Position.X + " " + (int)e.Position.Y
                                + (b != null ? "  blip " + b.Color + (b.Name.Length > 0 ? " \"" + b.Name + "\"" : "") : ""));
                        }
                        if (listed.Count == 0) Output("[nothing near]");
                        // The map's blips that the scripts placed, as the player sees them on the radar, and the GPS route's end however far.
                        foreach (Blip b in Sim.Blips.Where(b => b.Owner == null && b.Type == BlipType.Coordinate && (b.Position.DistanceTo(Me.Position) < 1000f || b.RouteActive)))
                            Output("   blip " + b.Color + (b.Name.Length > 0 ? " \"" + b.Name + "\"" : "") + " at " + b.Position + (b.RouteActive ? " (route)" : ""));
                        return;
                    }
                case "enter": if (item is Vehicle car) { car.Seat(Me, VehicleSeat.Driver); Frame(); Output("[in " + car.Model.Name + "]"); } return;
                case "leave": Me.Task.LeaveVehicle(); Frame(); Output("[on foot]"); return;
                case "aim": Sim.Player.aimingAt = item as Ped; Frame(); return;
                case "shoot":
                    if (item is Ped target)
                    {
                        Weapon wp = Me.Weapons.CurrentType;
                        if (Me.Weapons.Current.Ammo > 0) Me.Weapons.Current.Ammo--;
                        Sim.ShotAt = Environment.TickCount;
                        target.Hurt(Me, wp, 1000); Frame(); Output("[" + target.Model.Name + " is dead]");
                    }
                    return;
                case "hurt": if (item is Ped hurt) { hurt.Hurt(null, Weapon.Handgun_Glock, int.Parse(w[2])); Frame(); Output("[" + hurt.Model.Name + " health " + hurt.Health + "]"); } return;
                case "crook": if (item is Ped crook) { crook.AttachBlip(); Frame(); Output("[" + crook.Model.Name + " is marked wanted]"); } return;
                case "arrest": if (item is Ped cuffed) { cuffed.DropBlips(); Frame(); Output("[" + cuffed.Model.Name + " is arrested]"); } return;
                case "money": Sim.Player.Money = n; Frame(); return;
                case "wanted": Sim.Player.WantedLevel = n; Frame(); return;
                case "freshsave": foreach (Blip b in Sim.Blips.Where(b => b.Icon == BlipIcon.Building_Safehouse).ToList()) b.Delete(); Frame(); return;
            }
            Keys key;
            if (TryKey(line.Trim(), out key)) { Press(key); return; }
            Output("[unknown command: " + line.Trim() + "]");
        }

        public static bool TryKey(string text, out Keys key)
        {
            key = Keys.None;
            foreach (string part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out Keys k)) return false;
                key |= k == Keys.Shift || k == Keys.ShiftKey ? Keys.Shift : k == Keys.Control || k == Keys.ControlKey ? Keys.Control : k == Keys.Alt ? Keys.Alt : k;
            }
            return key != Keys.None;
        }
    }
}
