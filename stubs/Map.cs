// Stand-in for the game and its script host: a small flat map of rectangular zones, with the
// zone label, display name, street and map area that the game's natives would give, streets on a
// 50 m grid, and a few map blips (the game's own icons). The README lists the zones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GTA
{
    public sealed class Zone
    {
        public string Label, Name, Street;
        public int Area;
        public float X0, Y0, X1, Y1;
        public bool Contains(Vector3 p) { return p.X >= X0 && p.X < X1 && p.Y >= Y0 && p.Y < Y1; }
        public float Gap(Vector3 p) { return Math.Max(0, Math.Max(X0 - p.X, p.X - X1)) + Math.Max(0, Math.Max(Y0 - p.Y, p.Y - Y1)); }
        public Vector3 Center { get { return new Vector3((X0 + X1) / 2, (Y0 + Y1) / 2, Map.GroundZ); } }
    }

    public static class Map
    {
        public const float GroundZ = 10f;
        const float Block = 50f;

        public static readonly Zone[] Zones =
        {
            new Zone { Label = "HOVEB", Name = "Hove Beach", Street = "Mohawk Ave", Area = 0, X0 = 0, Y0 = 0, X1 = 600, Y1 = 600 },
            new Zone { Label = "FIREP", Name = "Firefly Projects", Street = "Hardtack Ave", Area = 0, X0 = 600, Y0 = 0, X1 = 1200, Y1 = 600 },
            new Zone { Label = "SOHAN", Name = "South Bohan", Street = "Grummer Rd", Area = 1, X0 = 0, Y0 = 600, X1 = 600, Y1 = 1200 },
            new Zone { Label = "LITAL", Name = "Little Italy", Street = "Mohanet Ave", Area = 2, X0 = 600, Y0 = 600, X1 = 1200, Y1 = 1200 },
            new Zone { Label = "CHITO", Name = "Chinatown", Street = "Columbus Ave", Area = 2, X0 = 1200, Y0 = 600, X1 = 1800, Y1 = 1200 },
            new Zone { Label = "MIDPE", Name = "Middle Park East", Street = "Bismarck Ave", Area = 2, X0 = 1200, Y0 = 0, X1 = 1800, Y1 = 600 },
            new Zone { Label = "ALDCI", Name = "Alderney City", Street = "Exeter Ave", Area = 3, X0 = 1800, Y0 = 0, X1 = 2400, Y1 = 600 },
            new Zone { Label = "LEFTW", Name = "Leftwood", Street = "Sacramento Ave", Area = 3, X0 = 1800, Y0 = 600, X1 = 2400, Y1 = 1200 },
        };

        // The game's own map blips: (icon, x, y, name).
        public static readonly Tuple<BlipIcon, float, float, string>[] Places =
        {
            Tuple.Create(BlipIcon.Building_Safehouse, 180f, 140f, "Safehouse"),
            Tuple.Create(BlipIcon.Service_Spray, 320f, 200f, "Pay 'n' Spray"),
            Tuple.Create(BlipIcon.Building_PoliceStation, 450f, 450f, "Police station"),
            Tuple.Create(BlipIcon.Store_Ammunation, 250f, 350f, "Gun shop"),
            Tuple.Create(BlipIcon.Weapon_GunCrazy, 520f, 150f, "Underground gun shop"),
            Tuple.Create(BlipIcon.Shops_CarWash, 700f, 150f, "Car wash"),
            Tuple.Create(BlipIcon.Building_StripClub, 800f, 800f, "Strip club"),
            Tuple.Create(BlipIcon.Food_BurgerShot, 400f, 100f, "Burger bar"),
            Tuple.Create(BlipIcon.Service_Spray, 1500f, 900f, "Pay 'n' Spray"),
            Tuple.Create(BlipIcon.Building_Safehouse, 1950f, 300f, "Safehouse"),
        };

        public static Zone ZoneAt(Vector3 p)
        {
            Zone z = Zones.FirstOrDefault(x => x.Contains(p));
            return z ?? Zones.OrderBy(x => x.Gap(p)).First();
        }

        // GET_STRING_FROM_TEXT_FILE: a zone label gives the zone's name; any other text is its own.
        public static string Text(string label)
        {
            Zone z = Zones.FirstOrDefault(x => x.Label == label);
            return z != null ? z.Name : label;
        }

        // The nearest point on the street grid (every 50 m).
        public static Vector3 Street(Vector3 p)
        {
            float sx = (float)Math.Round(p.X / Block) * Block, sy = (float)Math.Round(p.Y / Block) * Block;
            return Math.Abs(sx - p.X) < Math.Abs(sy - p.Y) ? new Vector3(sx, p.Y, GroundZ) : new Vector3(p.X, sy, GroundZ);
        }
    }
}
