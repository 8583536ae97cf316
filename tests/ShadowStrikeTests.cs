/*
 * Tests for Shadow Strike on the knife. A secondary attack with enough eitr and an enemy near the
 * crosshair glides the player behind that enemy, deals backstab damage and spends eitr. With too
 * little eitr the knife does its ordinary secondary attack. With no target, or during the
 * cooldown, the press fizzles and the attack does not start. Enemies spawn 8 m ahead facing -z,
 * toward the player, well inside the 30 m range that the config clamps to.
 */
using EnhancedVanillaWeapons;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ShadowStrikeTests
    {
        private const string Knife = "KnifeSkollAndHati";

        [Fact]
        public void StrikeGlidesBehindTheEnemyAndStabsItsBack()
        {
            Vector3 at = Game.Arena(Knife);
            Character enemy = Game.Enemy(at + Vector3.forward * 8f);
            int strikes = ShadowStrike.Strikes, hits = ShadowStrike.Hits;

            Assert.True(Game.Attack(true));

            // The enemy faces -z, so its back is on the far side.
            Assert.True(Game.Player.transform.position.z > enemy.transform.position.z + 0.5f);
            // Worked: 20 base times the backstab multiplier, so a multiplier of 3 leaves 940
            // health.
            Assert.Equal(1000f - 20f * Plugin.StrikeBackstabMultiplier.Value, enemy.GetHealth(), 3);
            // Game.Arena filled eitr, so exactly the strike's cost of 30 must be gone.
            Assert.Equal(Game.Player.m_maxEitr - Plugin.StrikeEitrCost.Value, Game.Player.m_eitr, 3);
            Assert.Equal(strikes + 1, ShadowStrike.Strikes);
            Assert.Equal(hits + 1, ShadowStrike.Hits);
            // The status command's third line must show the updated strike and hit counters.
            Assert.Matches($@"^This session: {ShadowStrike.Strikes} Shadow Strikes \({ShadowStrike.Hits} hit", Game.Status(2));
        }

        [Fact]
        public void EnemyThatStepsAsideDuringTheGlideIsStillReachedFromBehind()
        {
            Vector3 at = Game.Arena(Knife);
            Character enemy = Game.Enemy(at + Vector3.forward * 8f);

            // StartAttack is called directly instead of Game.Attack, so the enemy can be moved 0.1
            // s into the glide.
            Assert.True(Game.Player.StartAttack(null, true));
            Example.Scene.Step(0.1f);
            // Shifts the enemy 0.4 m sideways while keeping it facing -z.
            Example.Scene.Place(enemy, enemy.transform.position + Vector3.right * 0.4f, -Vector3.forward);
            Example.Scene.StepUntilAttackEnds(Game.Player);

            // The arrival follows the step instead of snapping back to the spot planned at the press.
            Assert.Equal(enemy.transform.position.x, Game.Player.transform.position.x, 2);
            Assert.True(Game.Player.transform.position.z > enemy.transform.position.z + 0.5f);
        }

        [Fact]
        public void TooLittleEitrGivesTheOrdinarySecondaryAttack()
        {
            Vector3 at = Game.Arena(Knife);
            Character enemy = Game.Enemy(at + Vector3.forward * 8f);
            // One eitr short of the cost, the smallest shortfall.
            Game.Player.m_eitr = Plugin.StrikeEitrCost.Value - 1f;
            int strikes = ShadowStrike.Strikes;

            Assert.True(Game.Attack(true));

            Assert.Equal(strikes, ShadowStrike.Strikes);
            // No glide happened, and the ordinary secondary attack cannot reach an enemy 8 m away.
            Assert.Equal(at, Game.Player.transform.position);
            Assert.Equal(1000f, enemy.GetHealth());
        }

        [Fact]
        public void SecondPressInsideTheCooldownFizzles()
        {
            Vector3 at = Game.Arena(Knife);
            Game.Enemy(at + Vector3.forward * 8f);
            Assert.True(Game.Attack(true));
            // Turns the look direction to the player's current facing before the second press.
            Game.Player.SetLookDir(Game.Player.transform.forward, 0f);
            // One second is still inside the cooldown, so the next press must fizzle without
            // starting a strike.
            Example.Scene.Step(1f);
            int strikes = ShadowStrike.Strikes, fizzles = ShadowStrike.Fizzles;

            // A fizzle refuses the attack, so StartAttack reports false.
            Assert.False(Game.Player.StartAttack(null, true));

            Assert.Equal(strikes, ShadowStrike.Strikes);
            Assert.Equal(fizzles + 1, ShadowStrike.Fizzles);
        }

        [Fact]
        public void NoEnemyNearTheCrosshairFizzles()
        {
            Vector3 at = Game.Arena(Knife);
            // Placed 45 degrees off the +z aim, which must count as not near the crosshair.
            Game.Enemy(at + new Vector3(8f, 0f, 8f));
            int fizzles = ShadowStrike.Fizzles;

            Assert.False(Game.Player.StartAttack(null, true));

            Assert.Equal(fizzles + 1, ShadowStrike.Fizzles);
            Assert.Equal(at, Game.Player.transform.position);
        }

        [Fact]
        public void TooltipLineIsOnTheKnifeOnly()
        {
            string knife = Game.Tooltip(Knife);
            // The ability line follows the item description after a blank line and shows the
            // configured 30 eitr.
            Assert.StartsWith("$item_knife_skollandhati_description\n\n<color=orange>Shadow Strike</color> (secondary attack): needs 30 eitr.", knife);
            Assert.DoesNotContain("Shadow Strike", Game.Tooltip("KnifeFlint"));
        }

        [Fact]
        public void SwitchedOffTheKnifeIsVanilla()
        {
            Vector3 at = Game.Arena(Knife);
            Character enemy = Game.Enemy(at + Vector3.forward * 8f);
            int strikes = ShadowStrike.Strikes;
            // Restored in finally so that later tests, which share the plug-in, find the strike
            // on.
            Plugin.StrikeEnabled.Value = false;
            try
            {
                Assert.DoesNotContain("Shadow Strike", Game.Tooltip(Knife));
                Assert.True(Game.Attack(true));
            }
            finally
            {
                Plugin.StrikeEnabled.Value = true;
            }
            Assert.Equal(strikes, ShadowStrike.Strikes);
            Assert.Equal(at, Game.Player.transform.position);
            Assert.Equal(1000f, enemy.GetHealth());
        }
    }
}
