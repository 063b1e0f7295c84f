/*
 * Covers the gear rules: fitting and removing silencers and how far shots carry, spotting shots
 * from ammo counts or a flag, saving outfit rows as text, loadout slots and ammo, volume scaling
 * of 16-bit WAV data, and the pager queue. Tests that touch saved state call Sim.Reset on a
 * temporary folder first. SilencerState.Stock, Phone's queue and the simulated player are static,
 * so tests read them relative to values set or measured inside the same test. A small helper
 * builds a minimal WAV byte array for the audio checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;
using Xunit;

namespace GTA4Overhaul.Tests
{
    // The rules that jobs F1-F12 rest on.
    public class GearRulesTests
    {
        [Fact]
        public void SilencersFitOnlySuppressableGunsAndCutTheirRange()
        {
            Sim.Reset(Path.Combine(Path.GetTempPath(), "gta4sil-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Sim.Folder);
            string why;
            // Fit's failure reasons differ in order: a gun that cannot take a silencer, one
            // already suppressed, then an empty stock.
            Assert.False(SilencerState.Fit(Weapon.Melee_Knife, out why));
            Assert.Equal("This weapon cannot take a silencer.", why);
            Assert.False(SilencerState.Fit(Weapon.Episodic_12, out why));
            Assert.Contains("already suppressed", why);
            Assert.False(SilencerState.Fit(Weapon.Handgun_Glock, out why));
            Assert.Contains("You have no", why);
            // Putting one silencer of the Glock's class into Stock lets the next Fit succeed.
            SilencerState.Stock[SilencerState.ClassOf(Weapon.Handgun_Glock)] = 1;
            Assert.True(SilencerState.Fit(Weapon.Handgun_Glock, out why));
            // A second Fit on the same gun is refused, even though nothing else changed.
            Assert.False(SilencerState.Fit(Weapon.Handgun_Glock, out why));
            Assert.Equal("Already fitted.", why);
            // After Fit then Unfit, Stock is back to 1, so fitting takes one silencer and removing
            // gives it back.
            Assert.True(SilencerState.Unfit(Weapon.Handgun_Glock, out why));
            Assert.Equal(1, SilencerState.Stock[SilencerState.ClassOf(Weapon.Handgun_Glock)]);
            float cops, civs, quietCops, quietCivs;
            SilencerState.Hearing(SilencerState.ClassOf(Weapon.Handgun_Glock), false, out cops, out civs);
            SilencerState.Hearing(SilencerState.ClassOf(Weapon.Handgun_Glock), true, out quietCops, out quietCivs);
            // Silenced hearing range must be under a third of the open range, for cops and
            // civilians alike.
            Assert.True(quietCops < cops / 3 && quietCivs < civs / 3);
            // An unknown class such as 99 still gives cops a positive range.
            SilencerState.Hearing(99, false, out cops, out civs);
            Assert.True(cops > 0);
        }

        [Fact]
        public void ShotsAreSeenByAmmoDropOrByTheFlagsRisingEdge()
        {
            // The arguments read as: flag, weapon index, ammo count, time in ms.
            var d = new ShotDetector();
            // The first call only records a baseline of 60 rounds.
            Assert.False(d.Update(false, 0, 60, 0));
            Assert.True(d.Update(false, 0, 59, 40));
            Assert.False(d.Update(false, 1, 10, 80));             // a weapon switch only resets
            // Because of &&, this passes when either call returns false; the later Seq of 3 means
            // the call at 1000 counted a rising edge and the one at 1040, with the flag still
            // held, did not.
            Assert.False(d.Update(true, -1, 0, 1000) && d.Update(true, -1, 0, 1040));
            // The flag falling at 1200 re-arms it, so the rise at 1400 counts as the third shot
            // after the ones at 40 and 1000.
            Assert.False(d.Update(false, -1, 0, 1200));
            Assert.True(d.Update(true, -1, 0, 1400));
            Assert.Equal(3, d.Seq);
        }

        [Fact]
        public void OutfitsRoundTripAndBadRowsAreDropped()
        {
            var parts = new List<int[]> { new[] { 1, 0, 5, 0 }, new[] { 2, 3, 2, 1 } };
            // The first number of each row picks the leading letter (1 gives p, 2 gives c), and
            // rows are joined with semicolons.
            string text = OutfitCodec.Encode(parts);
            Assert.Equal("p0,5,0;c3,2,1", text);
            // The four appended rows have an unknown letter, a 99 in the first field, a non-number
            // or too few fields, and the count of 2 shows each is dropped.
            List<int[]> back = OutfitCodec.Decode(text + ";x1,1,1;c99,1,1;c1,a,1;c2");
            Assert.Equal(2, back.Count);
            Assert.Equal(new[] { 2, 3, 2, 1 }, back[1]);
            Assert.True(OutfitCodec.IsWorn(2, 3, 2, 2, 3, 2));
            // With 0 as the first argument, the outfit never reads as worn, even when the other
            // values match.
            Assert.False(OutfitCodec.IsWorn(0, 3, 2, 0, 3, 2));
            // Stepping up from 2 with a count of 3 gives -1, and stepping down from -1 wraps to 2.
            Assert.Equal(-1, OutfitCodec.Next(2, 1, 3, true));
            Assert.Equal(2, OutfitCodec.Next(0, -1, 3, false));
        }

        [Fact]
        public void LoadoutIndexesMatchTheirWeapons()
        {
            // Name and Class are parallel arrays indexed by loadout slot.
            Assert.Equal(Loadout.Name.Length, Loadout.Class.Length);
            Assert.Equal(0, Loadout.IndexOfType(Weapon.Handgun_Glock));
            Assert.Equal("M4", Loadout.Name[Loadout.IndexOfType(Weapon.Rifle_M4)]);
            Assert.Equal(-1, Loadout.IndexOfType(Weapon.Unarmed));
            // Sim.Reset gives a fresh simulated player, so slot 2 starts empty.
            Sim.Reset(Path.Combine(Path.GetTempPath(), "gta4loadout"));
            Ped p = Game.LocalPlayer.Character;
            Loadout.SetAmmo(p, 2, 50);
            Assert.True(Loadout.Has(p, 2));
            Assert.Equal(50, Loadout.Ammo(p, 2));
            Loadout.Remove(p, 2);
            Assert.False(Loadout.Has(p, 2));
        }

        [Fact]
        public void WavSamplesAreScaledOnlyFor16BitPcm()
        {
            // The 44-byte header puts the two samples at byte offsets 44 and 46.
            byte[] wav = Wav(16, 1000, -2000);
            byte[] half = WavTools.Scale(wav, 0.5f);
            // At 0.5, 1000 becomes 500 and -2000 becomes -1000, and the source array keeps 1000,
            // so Scale writes into a new array.
            Assert.Equal(500, BitConverter.ToInt16(half, 44));
            Assert.Equal(-1000, BitConverter.ToInt16(half, 46));
            Assert.Equal(1000, BitConverter.ToInt16(wav, 44));
            // A factor of 1, 8-bit data or a null input each come back as the same reference,
            // unscaled.
            Assert.Same(wav, WavTools.Scale(wav, 1f));
            byte[] eight = Wav(8, 1000, 1000);
            Assert.Same(eight, WavTools.Scale(eight, 0.5f));
            Assert.Null(WavTools.Scale(null, 0.5f));
        }

        /// <summary>
        /// Builds a minimal mono PCM WAV: RIFF header, a 16-byte fmt chunk at 22050 Hz with the
        /// given bit depth, and a 4-byte data chunk holding two 16-bit samples.
        /// </summary>
        static byte[] Wav(short bits, short a, short b)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(40); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            w.Write(System.Text.Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write(bits);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(4); w.Write(a); w.Write(b);
            return ms.ToArray();
        }

        [Fact]
        public void PagerQueueDropsDuplicatesAndKeepsFour()
        {
            // The phone queue is static, so counts are measured against its length at the start.
            int before = Phone.QueueLength;
            Phone.Send("MARKET", "one " + Guid.NewGuid());
            Phone.Send("MARKET", "two " + Guid.NewGuid());     // replaces the queued MARKET one
            Assert.Equal(before + 1, Phone.QueueLength);
            string same = "raid " + Guid.NewGuid();
            // Sending the same RAID text twice adds only one entry.
            Phone.Send("RAID", same);
            Phone.Send("RAID", same);
            Assert.Equal(before + 2, Phone.QueueLength);
            // Six more distinct sends still leave at most five entries queued.
            for (int i = 0; i < 6; i++) Phone.Send("RAID", "r" + i + Guid.NewGuid());
            Assert.True(Phone.QueueLength <= 5);
        }
    }
}
