/*
 * Holds a contract's type, end value and its team of crew members.
 */
using System.Collections.Generic;

namespace GTA4Overhaul
{
    internal sealed class Contract
    {
        public int Type;
        public int End;
        public List<Member> Team = new List<Member>();
    }
}
