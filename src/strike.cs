/*
 * Holds the mutable state of one strike: its vehicle, target, crew list, two blips, progress
 * flags, integer scheduling fields, and a callback that takes a bool. It has no behaviour of its
 * own, and Crew is created once and never replaced.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    internal sealed class Strike
    {
        public int ExitAt;
        public int NextOrder;
        public int NextDrive;
        public int NextMolotov;
        public int LastContact;
        public int FightStart;
        public Vehicle Car;
        public Ped Target;
        public bool Success;
        public bool Fired;
        public bool Leaving;
        public bool Melee;
        public bool Armed;
        public bool Exited;
        public int Start;
        public int FireAt;
        public int End;
        public int NextTrace;
        public int NextChase;
        public int Chased;
        public Action<bool> Done;
        public Blip B;
        public Blip TB;
        public readonly List<Ped> Crew = new List<Ped>();
    }
}
