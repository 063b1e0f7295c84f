/*
 * A place with a position, heading, name and flag.
 */
using GTA;

namespace GTA4Overhaul
{
    internal sealed class SpotPlace
    {
        public Vector3 Pos;
        public float Heading;
        public string Name;
        public bool Real;
    }
}
