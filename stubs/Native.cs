// Stand-in for the game and its script host: GTA.Native. Natives that read or change the
// stand-in's world use it; every other native does nothing and returns the default of its type.
using System;
using System.Linq;

namespace GTA.Native
{
    public class Parameter
    {
        internal readonly object Value;
        Parameter(object v) { Value = v; }
        public static implicit operator Parameter(int v) { return new Parameter(v); }
        public static implicit operator Parameter(float v) { return new Parameter(v); }
        public static implicit operator Parameter(double v) { return new Parameter((float)v); }
        public static implicit operator Parameter(bool v) { return new Parameter(v); }
        public static implicit operator Parameter(string v) { return new Parameter(v); }
        public static implicit operator Parameter(Ped v) { return new Parameter(v); }
        public static implicit operator Parameter(Vehicle v) { return new Parameter(v); }
        public static implicit operator Parameter(Player v) { return new Parameter(v); }
        public static implicit operator Parameter(Object v) { return new Parameter(v); }
        public static implicit operator Parameter(Pointer v) { return new Parameter(v); }
        internal int Int { get { return Value is float f ? (int)f : Value is bool b ? (b ? 1 : 0) : Convert.ToInt32(Value); } }
        internal float Float { get { return Convert.ToSingle(Value); } }
    }

    public class Pointer
    {
        internal object Value;
        public Pointer(Type t) { Value = t.IsValueType ? Activator.CreateInstance(t) : null; }
        public static explicit operator int(Pointer p) { return Convert.ToInt32(p.Value); }
    }

    public static class Function
    {
        public static void Call(string name, params Parameter[] args) { Run(name, args); }
        public static T Call<T>(string name, params Parameter[] args)
        {
            object r = Run(name, args);
            if (r == null) return default(T);
            return (T)Convert.ChangeType(r, typeof(T));
        }

        static Ped P(Parameter a) { return a.Value as Ped ?? (a.Value as Player)?.Character; }
        static int[] Clothes(Ped p, int slot) { if (!p.clothes.TryGetValue(slot, out int[] c)) p.clothes[slot] = c = new int[2]; return c; }

        static object Run(string name, Parameter[] a)
        {
            Sim.Natives.Add(name);
            switch (name)
            {
                case "IS_CHAR_DEAD": return !P(a[0]).isAlive;
                case "IS_CAR_DEAD": return ((Vehicle)a[0].Value).Health <= 0;
                case "IS_CHAR_IN_CAR": return P(a[0]).CurrentVehicle == (Vehicle)a[1].Value;
                case "IS_CHAR_IN_ANY_POLICE_VEHICLE": { Vehicle v = P(a[0]).CurrentVehicle; return v != null && v.Model.Name.ToLowerInvariant().Contains("police"); }
                case "IS_CAR_PASSENGER_SEAT_FREE": return ((Vehicle)a[0].Value).isSeatFree((VehicleSeat)a[1].Int);
                case "IS_PLAYER_FREE_AIMING_AT_CHAR":
                case "IS_PLAYER_TARGETTING_CHAR": return ((Player)a[0].Value).aimingAt == P(a[1]);
                case "IS_PLAYER_TARGETTING_ANYTHING": return ((Player)a[0].Value).aimingAt != null;
                case "HAS_CHAR_BEEN_DAMAGED_BY_CHAR": return P(a[0]).damagedBy.Contains(P(a[1]).Handle);
                // In this stub a ped has spotted another whenever they are under 40 m apart,
                // whatever lies between or wherever it faces, unlike the game, where the check
                // depends on what the ped can see.
                case "HAS_CHAR_SPOTTED_CHAR": return P(a[0]).Position.DistanceTo(P(a[1]).Position) < 40f;
                case "GET_CHAR_MODEL": return P(a[0]).Model.Hash;
                // True only for the player, and only within 300 ms of the host's shoot command;
                // other peds never count as shooting here, unlike the game, where any firing ped
                // does.
                case "IS_CHAR_SHOOTING": return P(a[0]) == Sim.Player.Character && Environment.TickCount - Sim.ShotAt < 300;
                case "GET_CHAR_DRAWABLE_VARIATION": return Clothes(P(a[0]), a[1].Int)[0];
                case "GET_CHAR_TEXTURE_VARIATION": return Clothes(P(a[0]), a[1].Int)[1];
                case "SET_CHAR_COMPONENT_VARIATION": { int[] c = Clothes(P(a[0]), a[1].Int); c[0] = a[2].Int; c[1] = a[3].Int; return null; }
                // Fixed counts whatever the model (4 drawables below component 9, then 0, and 3
                // textures), where the game's counts vary by model.
                case "GET_NUMBER_OF_CHAR_DRAWABLE_VARIATIONS": return a[1].Int < 9 ? 4 : 0;
                case "GET_NUMBER_OF_CHAR_TEXTURE_VARIATIONS": return 3;
                case "SET_CHAR_PROP_INDEX": P(a[0]).props[a[1].Int] = a[2].Int; return null;
                case "CLEAR_CHAR_PROP": P(a[0]).props.Remove(a[1].Int); return null;
                case "GET_CHAR_PROP_INDEX": ((Pointer)a[2].Value).Value = P(a[0]).props.TryGetValue(a[1].Int, out int pr) ? pr : -1; return null;
                case "REMOVE_ALL_CHAR_WEAPONS": P(a[0]).Weapons.RemoveAll(); return null;
                case "SET_CURRENT_CHAR_WEAPON": P(a[0]).Weapons.Select((Weapon)a[1].Int); return null;
                case "CLEAR_CHAR_TASKS_IMMEDIATELY": P(a[0]).Task.ClearAll(); return null;
                case "TASK_FOLLOW_NAV_MESH_TO_COORD": P(a[0]).Task.GoTo(new Vector3(a[1].Float, a[2].Float, a[3].Float)); return null;
                case "SET_CHAR_VISIBLE": P(a[0]).Visible = a[1].Int != 0; return null;
                case "SET_TIME_OF_DAY": Sim.GameMinutes = a[0].Int * 60 + a[1].Int; return null;
                case "SET_TIME_SCALE": Sim.TimeScale = a[0].Float; return null;
                case "GET_MAP_AREA_FROM_COORDS": return Map.ZoneAt(new Vector3(a[0].Float, a[1].Float, a[2].Float)).Area;
                case "GET_STRING_FROM_TEXT_FILE": return Map.Text((string)a[0].Value);
                case "FIRE_SINGLE_BULLET":
                    {
                        Vector3 at = new Vector3(a[3].Float, a[4].Float, a[5].Float);
                        Ped hit = Sim.Peds.Where(p => p.alive && p.isAlive && p.Position.DistanceTo(at) < 1.5f).OrderBy(p => p.Position.DistanceTo(at)).FirstOrDefault();
                        if (hit != null) hit.Hurt(null, Weapon.Handgun_Glock, a[6].Int);
                        return null;
                    }
                case "CLEAR_AREA_OF_COPS":
                    {
                        Vector3 c = new Vector3(a[0].Float, a[1].Float, a[2].Float);
                        foreach (Ped p in Sim.Peds.Where(p => p.alive && p.PedType == PedType.Cop && !p.held && p.Position.DistanceTo(c) <= a[3].Float).ToList()) p.Delete();
                        return null;
                    }
                default: return null;
            }
        }
    }
}
