/*
 * Holds two sets of shared static state for other scripts. One set describes a meeting zone, with
 * a ring of 40 units around Pos and a chief ped, which counts only while Active and not Done. The
 * other is a list of Mole records, plus a reveal window measured against Environment.TickCount.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    internal static class Meeting
    {
        public static bool ScriptLoaded;
        public static bool Request;
        public static int RequestIsland;
        public static bool Active;
        public static bool Done;
        public static bool Bribed;
        public static int Island;
        public static Vector3 Pos;
        public static Ped Chief;
        public const float ZoneRadius = 40f;

        public static bool InZone(Ped pl)
        {
            // The zone test is flat (Ui.Dist2D), so height differences are ignored; Done closes
            // the zone even while Active stays true.
            return Active && !Done && Ui.Dist2D(pl.Position, Pos) <= ZoneRadius;
        }

        // True when the player is face to face with the chief.
        public static bool NearChief(Ped pl)
        {
            // Needs the 40-unit zone test first, then a living chief within 6 units in full 3D
            // distance; chiefAlive passes Compat.Ok a null once the chief is dead.
            return InZone(pl) && Chief != null && Compat.Ok(chiefAlive())
                && Ui.Dist(pl.Position, Chief.Position) <= 6f;
        }

        static Ped chiefAlive() { return Chief != null && !Compat.Dead(Chief) ? Chief : null; }
    }

    internal static class Moles
    {
        public sealed class Mole
        {
            public Ped P;
            public Ped Partner;
            public string Zone;
            public int Kind;
            public Blip B;
            public bool Fled;
            public float Seen;
        }

        public static readonly List<Mole> All = new List<Mole>();
        public static int RevealUntil;
        /// <summary>
        /// RevealUntil is a TickCount value in milliseconds, so Revealed holds true until that
        /// moment passes and then turns false with no further call.
        /// </summary>
        public static bool Revealed { get { return Environment.TickCount < RevealUntil; } }
    }
}
