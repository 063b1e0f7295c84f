// Stand-in for the game and its script host: the world state in memory and what a frame does
// to it (clock, movement of peds and cars that have a task, attached objects).
using System;
using System.Collections.Generic;
using System.Linq;

namespace GTA
{
    public static class Sim
    {
        public static string Folder = ".";
        public static Player Player;
        public static readonly List<Ped> Peds = new List<Ped>();
        public static readonly List<Vehicle> Vehicles = new List<Vehicle>();
        public static readonly List<Object> Objects = new List<Object>();
        public static readonly List<Blip> Blips = new List<Blip>();
        public static readonly List<string> Natives = new List<string>();
        internal static readonly Dictionary<int, string> ModelNames = new Dictionary<int, string>();
        public static readonly Random Rng = new Random();
        internal static int NextHandle, ShotAt = -100000;
        public static double GameMinutes = 9 * 60;
        public static float TimeScale = 1f;
        public static Action<string> Said = s => { };

        internal static void Say(string text) { Said(text); }

        // A fresh world: the player at the start of the first zone, the map's own blips.
        public static void Reset(string folder)
        {
            Folder = folder;
            Peds.Clear(); Vehicles.Clear(); Objects.Clear(); Blips.Clear(); Natives.Clear();
            GameMinutes = 9 * 60; TimeScale = 1f;
            Ped me = new Ped(new Model("PLAYER"), new Vector3(200f, 200f, Map.GroundZ)) { PedType = PedType.Player, RelationshipGroup = RelationshipGroup.Player, MaxHealth = 200, Health = 200 };
            me.Weapons.Glock.Ammo = 60; me.Weapons.Glock.Select();
            Peds.Add(me);
            Player = new Player(me) { Money = 5000 };
            foreach (var pl in Map.Places) Blip.Add(new Vector3(pl.Item2, pl.Item3, Map.GroundZ), null).Setup(pl.Item1, pl.Item4);
        }

        // One frame of ms milliseconds: the game clock (2 real seconds a game minute) and movement;
        // a car drives by its task only while a living driver other than the player sits in it.
        public static void Step(int ms)
        {
            GameMinutes = (GameMinutes + ms * TimeScale / 2000.0) % 1440;
            float sec = ms * TimeScale / 1000f;
            foreach (Vehicle v in Vehicles.Where(v => v.alive && v.goalSpeed > 0).ToList())
            {
                Ped driver = v.GetPedOnSeat(VehicleSeat.Driver);
                if (driver == null || !driver.isAlive || driver == Player.Character) { v.Speed = 0; continue; }
                if (v.follow != null && v.follow.alive) v.goal = v.follow.Position;
                v.Position = Toward(v.Position, v.goal, v.goalSpeed * sec, v.follow != null ? 6f : 0f);
                v.Speed = v.Position.DistanceTo(v.goal) < 1f ? 0 : v.goalSpeed;
                foreach (Ped p in v.seats.Values) p.Position = v.Position;
            }
            foreach (Ped p in Peds.Where(p => p.alive && p.goalSpeed > 0 && p.vehicle == null && p.isAlive).ToList())
            {
                if (p.follow != null && p.follow.alive) p.goal = p.follow.Position;
                p.Position = Toward(p.Position, p.goal, p.goalSpeed * sec, p.follow != null ? 1.5f : 0f);
            }
            foreach (Object o in Objects.Where(o => o.alive && o.attachedTo != null)) o.Position = o.attachedTo.Position;
        }

        static Vector3 Toward(Vector3 from, Vector3 to, float step, float stopAt)
        {
            Vector3 d = to - from; float len = d.Length();
            if (len <= stopAt) return from;
            if (len - stopAt <= step) return from + d * ((len - stopAt) / len);
            return from + d * (step / len);
        }
    }
}
