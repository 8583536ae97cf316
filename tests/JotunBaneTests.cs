/*
 * Tests for the Jotun Bane axe. Primary hits on an enemy add stacks and grow its poison pool. A
 * secondary hit on a stacked enemy ruptures it, clearing the stacks and the poison. Only a rupture
 * at three or more stacks counts as full and gives a nearby enemy a stack. Each test takes a fresh
 * arena from Game.Arena and puts the enemy 1.5 m ahead, within the swing. Counters are read before
 * acting because they are static and keep growing across tests.
 */
using EnhancedVanillaWeapons;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class JotunBaneTests
    {
        private const string Axe = "AxeJotunBane";
        /// <summary>
        /// Harmony field reference to the private m_damageLeft of SE_Poison, the poison still to be
        /// dealt, which the tests compare from hit to hit.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Poison, float> DamageLeft = AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");

        /// <summary>
        /// Yields null when the character has no poison effect, or when that effect is not an
        /// SE_Poison.
        /// </summary>
        private static SE_Poison Poison(Character character) => character.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;

        [Fact]
        public void HitsStackTheRotAndTheRuptureBurstsItIntoACloud()
        {
            Vector3 at = Game.Arena(Axe);
            Character enemy = Game.Enemy(at + Vector3.forward * 1.5f);
            Character near = Game.Enemy(at + new Vector3(3f, 0f, 3f));
            // After the loop this holds the poison left following the third hit, which sets the
            // rupture's expected damage.
            float pool = 0f;
            // The bane log is on only around the three hits, so the ready announcement can be
            // counted in the captured output.
            Plugin.LogBane.Value = true;
            string log = Game.Logged(() =>
            {
                for (int hit = 1; hit <= 3; hit++)
                {
                    Assert.True(Game.Attack(false));
                    Assert.Equal(hit, JotunBane.GetStacks(enemy));
                    Assert.True(DamageLeft(Poison(enemy)) > pool);
                    pool = DamageLeft(Poison(enemy));
                }
            });
            Plugin.LogBane.Value = false;
            // The third stack is announced once.
            Assert.Single(log.Split('\n'), line => line.Contains("Jotun Bane: Enemy ready at 3 stacks"));
            // Snapshots of the static rupture counters; the asserts below check that each grew by
            // exactly one.
            int ruptures = JotunBane.Ruptures, full = JotunBane.FullRuptures;
            float health = enemy.GetHealth();

            Assert.True(Game.Attack(true));
            Example.Scene.Step(0.1f);

            // Worked bound: with a pool of 40, the enemy must lose between 150 + 60 - 4 = 206 and
            // 210.01 health.
            Assert.Equal(0, JotunBane.GetStacks(enemy));
            Assert.Null(Poison(enemy));
            // The axe's 30 blunt, the rest of the poison at 1.5 times, and 20 blunt and 20 poison
            // for each of the 3 stacks; a poison tick during the swing moves up to 7.5 out of the pool.
            Assert.InRange(health - enemy.GetHealth(), 150f + 1.5f * pool - 4f, 150f + 1.5f * pool + 0.01f);
            // This enemy stands about 4.2 m away, diagonally, and reaches one stack only through
            // the full rupture's cloud.
            Assert.Equal(1, JotunBane.GetStacks(near));
            Assert.Equal(ruptures + 1, JotunBane.Ruptures);
            Assert.Equal(full + 1, JotunBane.FullRuptures);
        }

        [Fact]
        public void StacksStopAtFifteen()
        {
            Vector3 at = Game.Arena(Axe);
            Character enemy = Game.Enemy(at + Vector3.forward * 1.5f);
            // One hit past the cap, so the count must stay at MaxStacks instead of reaching
            // MaxStacks + 1.
            for (int hit = 1; hit <= JotunBane.MaxStacks + 1; hit++)
            {
                Assert.True(Game.Attack(false));
            }
            Assert.Equal(JotunBane.MaxStacks, JotunBane.GetStacks(enemy));
        }

        [Fact]
        public void StacksEndEightSecondsAfterTheLastHit()
        {
            Vector3 at = Game.Arena(Axe);
            Character enemy = Game.Enemy(at + Vector3.forward * 1.5f);
            Assert.True(Game.Attack(false));
            // The swing hits halfway through its one-second clip.
            Example.Scene.Step(JotunBane.StackSeconds - 1f);
            Assert.Equal(1, JotunBane.GetStacks(enemy));
            Example.Scene.Step(1f);
            Assert.Equal(0, JotunBane.GetStacks(enemy));
        }

        [Fact]
        public void SecondaryHitWithoutStacksAddsAStackInsteadOfRupturing()
        {
            Vector3 at = Game.Arena(Axe);
            Character enemy = Game.Enemy(at + Vector3.forward * 1.5f);
            int ruptures = JotunBane.Ruptures;

            // With no stacks to spend, the secondary hit counts as an ordinary stacking hit, so
            // the rupture counter must not move.
            Assert.True(Game.Attack(true));
            Example.Scene.Step(0.1f);

            Assert.Equal(ruptures, JotunBane.Ruptures);
            Assert.Equal(1, JotunBane.GetStacks(enemy));
        }

        [Fact]
        public void RuptureUnderThreeStacksMakesNoCloud()
        {
            Vector3 at = Game.Arena(Axe);
            Character enemy = Game.Enemy(at + Vector3.forward * 1.5f);
            Character near = Game.Enemy(at + new Vector3(3f, 0f, 3f));
            // A single primary hit leaves one stack, under the three that a full rupture needs.
            Assert.True(Game.Attack(false));
            int ruptures = JotunBane.Ruptures, full = JotunBane.FullRuptures;

            Assert.True(Game.Attack(true));
            Example.Scene.Step(0.1f);

            Assert.Equal(ruptures + 1, JotunBane.Ruptures);
            Assert.Equal(full, JotunBane.FullRuptures);
            Assert.Equal(0, JotunBane.GetStacks(enemy));
            // The neighbour stays at zero, which shows that no cloud formed.
            Assert.Equal(0, JotunBane.GetStacks(near));
        }

        [Fact]
        public void SwitchedOffTheAxePoisonsAsTheGameDoes()
        {
            // Checked while the bane is still on, so the DoesNotContain below proves the tooltip
            // line follows the setting.
            Assert.Contains("<color=orange>Rupture</color>", Game.Tooltip(Axe));
            Vector3 at = Game.Arena(Axe);
            Character enemy = Game.Enemy(at + Vector3.forward * 1.5f);
            // Restored in finally because every test shares one loaded plug-in and the later tests
            // expect the bane on.
            Plugin.BaneEnabled.Value = false;
            try
            {
                Assert.DoesNotContain("Rupture", Game.Tooltip(Axe));
                Assert.True(Game.Attack(false));
            }
            finally
            {
                Plugin.BaneEnabled.Value = true;
            }
            Assert.Equal(0, JotunBane.GetStacks(enemy));
            // The game's own dose: the axe's 20 poison over the effect's 5 seconds.
            Assert.Equal(20f, DamageLeft(Poison(enemy)));
            Assert.Equal(5f, Poison(enemy).m_ttl);
        }
    }
}
