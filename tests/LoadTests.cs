/*
 * Checks the settings that Game's static constructor loads from the edited config file. Edited
 * values must come back, and out-of-range ones are clamped. The rewritten file must hold every
 * entry with its range comment. The status console command must print five lines: version,
 * settings, and one session line per weapon.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void EditedSettingsAreReadBackInRangeAndTheFileHoldsEveryEntry()
        {
            string ready = Game.LoadLog.Split('\n').Single(l => l.Contains("Ready: "));
            Assert.Contains("Shadow Strike on, 30 eitr", ready);
            // 99 lies past the range's top of 30.
            Assert.Contains("30 m range", ready);
            Assert.Contains("Mistwalker's Veil off", ready);
            string file = File.ReadAllText(Game.ConfigFile);
            Assert.Contains("ShadowStrikeRangeMeters = 30", file);
            Assert.Contains("[Jotun Bane]", file);
            Assert.Contains("GhostBurstDelaySeconds = 1.5", file);
            Assert.Contains("# Acceptable value range: From 4 to 30", file);
        }

        [Fact]
        public void StatusCommandPrintsVersionSettingsAndCounts()
        {
            // The lines after the first are matched by pattern, because the counts depend on which
            // tests ran before.
            string[] lines = Example.Scene.Type("enhancedvanillaweapons").ToArray();
            Assert.Equal(5, lines.Length);
            Assert.Equal("EnhancedVanillaWeapons 1.2.0", lines[0]);
            Assert.StartsWith("Settings (this machine (host/solo)): Shadow Strike on, 30 eitr", lines[1]);
            Assert.Matches(@"^This session: \d+ Shadow Strikes \(\d+ hit, \d+ missed\), \d+ fizzles$", lines[2]);
            Assert.Matches(@"^This session: \d+ Jotun Bane ruptures \(\d+ at 3\+ stacks, biggest \d+\)$", lines[3]);
            Assert.Matches(@"^This session: \d+ Mistwalker's Veils, \d+ ghost bursts; Veil now: ", lines[4]);
        }
    }
}
