using System;
using System.Linq;
using System.Reflection;
using GTA;

namespace GTA4Overhaul.Tests
{
    // Runs in the game's AppDomain: brings a script's timer to now (or to the value given), so that
    // the timed job starts on the script's next tick through its own timer.
    public sealed class Inside : MarshalByRefObject
    {
        public void Due(Host host, string script, string field, object value)
        {
            Script s = host.Scripts.First(x => x.GetType().Name == script);
            FieldInfo f = s.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            f.SetValue(s, value ?? Environment.TickCount);
        }

        // Models of the live objects held on the player's ped.
        public string OnPlayer()
        {
            FieldInfo held = typeof(GTA.Object).GetField("attachedTo", BindingFlags.Instance | BindingFlags.NonPublic);
            return string.Join(",", Sim.Objects.Where(o => o.Exists() && Equals(held.GetValue(o), Sim.Player.Character)).Select(o => o.Model.Name));
        }
    }
}
