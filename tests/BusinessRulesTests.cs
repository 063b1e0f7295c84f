/*
 * Calls Bus and Raids directly, without a Play session, after pointing Sim at a new temp folder,
 * and pins their money and heat results to exact numbers.
 */
using System.IO;
using GTA;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // The rules that jobs C1-C13 rest on: the dirty and clean purse, heat, lay-low and the judge.
    public class BusinessRulesTests
    {
        /// <summary>
        /// A GUID-named folder keeps each test's files apart.
        /// </summary>
        static string Fresh()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gta4rules-" + System.Guid.NewGuid().ToString("N"));
            Sim.Reset(dir);
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void EarningsAreDirtyAndAlgonquinPaysHalfMore()
        {
            Fresh();
            Player pl = Game.LocalPlayer;
            int dirty = Bus.Dirty;
            // From $5000, earning 1000 gives 6000 and adds the same 1000 to Dirty; a negative
            // amount changes neither.
            Bus.Earn(pl, 1000);
            Assert.Equal(6000, pl.Money);
            Assert.Equal(dirty + 1000, Bus.Dirty);
            Bus.Earn(pl, -50);
            Assert.Equal(6000, pl.Money);
            pl.Character.Position = new Vector3(900, 900, 10);       // Little Italy, Algonquin
            // In Algonquin 100 pays 150, so 6000 becomes 6150.
            Bus.Earn(pl, 100);
            Assert.Equal(6150, pl.Money);
            Bus.Dirty = 2000;
            // Clean is money less Dirty, 6150 - 2000 = 4150, and it is 0 once Dirty exceeds the
            // money.
            Assert.Equal(4150, Bus.Clean(pl));
            Bus.Dirty = 9000;
            Assert.Equal(0, Bus.Clean(pl));
            Bus.Dirty = 0;
        }

        [Fact]
        public void HeatIsCappedPerZoneAndLayingLowCoolsAtMost12ADay()
        {
            Fresh();
            var hove = new Vector3(100, 100, 10);
            for (int i = 0; i < 400; i++) Raids.AddHeat(hove, 10f);
            Assert.Equal(200f, Raids.Heat["hove beach"]);
            // Four hundred additions of 10 stop at the zone cap of 200; LayLow(4) drops 8 and
            // leaves 4 of the day's 12.
            float dropped = Raids.LayLow(4);
            Assert.Equal(8f, dropped);
            Assert.Equal(4f, Raids.LayLowLeftToday());
            Raids.LayLow(8);
            Assert.Equal(0f, Raids.LayLowLeftToday());
            // LayLow(8) only gets the 4 that are left, so the heat is 200 - 12 = 188; the judge's
            // cut then leaves 188 × 0.6 = 112.8.
            Assert.Equal(188f, Raids.Heat["hove beach"]);
            Raids.ReduceAll(Raids.JudgeCut);
            Assert.Equal(112.8f, Raids.Heat["hove beach"], 2);
            Assert.Equal(Raids.BaseThreshold, Raids.Threshold);
            Raids.Heat.Clear();
        }
    }
}
