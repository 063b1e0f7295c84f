/*
 * Tracks one turf war: position, gang, zone, blip, the enemy Npcs and RivalCars, Kills and OurLost
 * counters and int timers. Need and OurLimit default to 5, the values WarMath returns for a
 * level-1 war.
 */
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    internal sealed class War
    {
        public Vector3 Pos;
        public List<Npc> Enemies = new List<Npc>();
        public List<RivalCar> Cars = new List<RivalCar>();
        public int Need = 5;               // attacking-crew kills to win
        public int OurLimit = 5;           // defending crew knocked out to lose
        public Blip B;
        public int Gang;
        public bool Heavy;
        public bool Virtual;
        public int NextSim;
        public int VirtualSince;
        public int NextNote;
        public string Zone;
        public int Kills;
        public int OurLost;
        public int Spawned;
        public int End;
        public int NextSpawn;
        public int OutSince;
    }
}
