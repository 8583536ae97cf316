/*
 * Tests for Mistwalker's Veil on the sword. A secondary hit that lands puts a veil status effect
 * on the player, with the configured duration and move speed. Swings under the veil play faster.
 * Every hit leaves a ghost that bursts after a delay and damages enemies within a radius. The test
 * config turns the veil off, so ReadyArena switches it on and waits out any earlier veil or
 * cooldown before taking a fresh arena.
 */
using EnhancedVanillaWeapons;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MistwalkerVeilTests
    {
        private const string Sword = "SwordMistwalker";
        /// <summary>
        /// Stable hash of the veil effect's name, used to fetch it from the player's status effect
        /// manager.
        /// </summary>
        private static readonly int VeilHash = "EnhancedVanillaWeapons_MistwalkersVeil".GetStableHashCode();

        /// <summary>The veil on (the test config turns it off) and ready, past any earlier veil and
        /// its cooldown, in a fresh arena.</summary>
        private static Vector3 ReadyArena()
        {
            Plugin.VeilEnabled.Value = true;
            // Steps one simulated second at a time and gives up after 60 s, then takes the arena
            // whether or not the state has reached ready.
            for (int second = 0; second < 60 && MistwalkerVeil.GetState() != "ready"; second++)
            {
                Example.Scene.Step(1f);
            }
            return Game.Arena(Sword);
        }

        [Fact]
        public void LandedSecondaryVeilsAndVeiledSwingsLeaveBurstingGhosts()
        {
            Vector3 at = ReadyArena();
            Character enemy = Game.Enemy(at + Vector3.forward * 1.5f);
            // Inside the burst radius but out of the swing's reach, as the 1000 health check
            // before the bursts shows.
            Character near = Game.Enemy(at + new Vector3(2.2f, 0f, 0.5f));
            int bursts = MistwalkerVeil.Bursts;

            Assert.True(Game.Attack(true));

            SE_Stats veil = Game.Player.GetSEMan().GetStatusEffect(VeilHash) as SE_Stats;
            Assert.Equal(Plugin.VeilDurationSeconds.Value, veil.m_ttl);
            Assert.Equal(Plugin.VeilMoveSpeedPercent.Value / 100f, veil.m_speedModifier);
            Assert.StartsWith("veiled", MistwalkerVeil.GetState());
            // A primary swing is started but only 0.1 s is stepped, so the animator speed is read
            // mid-swing: 1 + percent / 100, for example 25 % gives 1.25.
            Assert.True(Game.Player.StartAttack(null, false));
            Example.Scene.Step(0.1f);
            Assert.Equal(1f + Plugin.VeilAttackSpeedPercent.Value / 100f, Game.Player.GetVisual().GetComponent<Animator>().speed, 4);
            // The ghost of the secondary hit has not burst yet.
            Assert.Equal(1000f, near.GetHealth());

            // The swing is finished first, then the burst delay is waited, so both the secondary's
            // ghost and this swing's ghost have burst.
            Example.Scene.StepUntilAttackEnds(Game.Player);
            Example.Scene.Step(Plugin.VeilBurstDelaySeconds.Value);

            // Two ghosts, each bursting in 30 % frost and 10 % blunt of the sword's 40.
            Assert.Equal(bursts + 2, MistwalkerVeil.Bursts);
            // Worked damage: 30 % of 40 is 12 frost and 10 % is 4 blunt, 16 per burst, so the
            // neighbour ends at 968. The target also takes the two 40 hits and ends at 888.
            Assert.Equal(1000f - 2 * 16f, near.GetHealth(), 3);
            Assert.Equal(1000f - 2 * 40f - 2 * 16f, enemy.GetHealth(), 3);
        }

        [Fact]
        public void EnemyOutsideTheRadiusTakesNoBurst()
        {
            Vector3 at = ReadyArena();
            Game.Enemy(at + Vector3.forward * 1.5f);
            // Placed 1.5 m past the radius to the side, 0.5 m forward.
            Character far = Game.Enemy(at + new Vector3(Plugin.VeilBurstRadius.Value + 1.5f, 0f, 0.5f));
            int bursts = MistwalkerVeil.Bursts;

            Assert.True(Game.Attack(true));
            Example.Scene.Step(Plugin.VeilBurstDelaySeconds.Value);

            // Only one hit landed, so only one ghost burst.
            Assert.Equal(bursts + 1, MistwalkerVeil.Bursts);
            Assert.Equal(1000f, far.GetHealth());
        }

        [Fact]
        public void NoVeilDuringTheCooldownWhichCountsFromTheVeilsEnd()
        {
            Vector3 at = ReadyArena();
            Game.Enemy(at + Vector3.forward * 1.5f);
            Assert.True(Game.Attack(true));
            int veils = MistwalkerVeil.Veils;
            // Steps single frames, capped at 5000, so the loop stops on the first frame without
            // the veil. The cooldown must then read its full value, which shows that it starts
            // when the veil ends and not at the hit.
            for (int frame = 0; frame < 5000 && MistwalkerVeil.GetState().StartsWith("veiled"); frame++)
            {
                Example.Scene.Step(Example.Scene.FrameSeconds);
            }
            Assert.Equal($"cooldown, ready in {Plugin.VeilCooldownSeconds.Value:0.0} s", MistwalkerVeil.GetState());

            // The attack itself still starts; only the veil and its counter must stay untouched.
            Assert.True(Game.Attack(true));

            Assert.Null(Game.Player.GetSEMan().GetStatusEffect(VeilHash));
            Assert.Equal(veils, MistwalkerVeil.Veils);
            Assert.StartsWith("cooldown", MistwalkerVeil.GetState());
        }

        [Fact]
        public void TooltipLineIsOnTheSwordOnly()
        {
            // Switched on here because the test config leaves it off.
            Plugin.VeilEnabled.Value = true;
            Assert.Contains("<color=orange>Mistwalker's Veil</color> (secondary attack): landing it veils you in mist for 20s.", Game.Tooltip(Sword));
            // A different knife, to show that the line is tied to this sword.
            Assert.DoesNotContain("Mistwalker's Veil", Game.Tooltip("KnifeFlint"));
        }

        [Fact]
        public void SwitchedOffTheSwordIsVanilla()
        {
            Vector3 at = ReadyArena();
            Character enemy = Game.Enemy(at + Vector3.forward * 1.5f);
            // Left off here; ReadyArena and the tooltip test switch it back on themselves.
            Plugin.VeilEnabled.Value = false;

            Assert.DoesNotContain("Mistwalker's Veil", Game.Tooltip(Sword));
            Assert.True(Game.Attack(true));
            Example.Scene.Step(Plugin.VeilBurstDelaySeconds.Value);

            Assert.Null(Game.Player.GetSEMan().GetStatusEffect(VeilHash));
            Assert.Equal("off", MistwalkerVeil.GetState());
            // A plain hit for the sword's 40, with no burst added after the delay.
            Assert.Equal(1000f - 40f, enemy.GetHealth());
        }
    }
}
