/*
 * A plain field record; the four tracking ints start at -1.
 */
namespace GTA4Overhaul
{
    internal sealed class GearItem
    {
        public string Name; public int Kind; public int Slot, A, B; public bool On;
        public int OrigDraw = -1, OrigTex = -1, KnownDraw = -1, KnownTex = -1;
    }
}
