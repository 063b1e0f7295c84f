/*
 * Pairs a rival Vehicle with its Npc crew, plus unload, fight and order-timing state.
 */
using System.Collections.Generic;
using GTA;

namespace GTA4Overhaul
{
    internal sealed class RivalCar
    {
        public List<Npc> Crew = new List<Npc>();
        public Vehicle Car;
        public bool Unloaded;
        public bool Fighting;
        public int UnloadAt;
        public int NextOrder;
    }
}
