using System;
using HarmonyLib;

namespace EnhancedVanillaWeapons
{
    /// <summary>Fires once per secondary-attack press (separate from block, which is held down over many frames).</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class StartAttackPatch
    {
        private static Attack s_swappedAttack;
        private static float s_savedStamina;

        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result, out Character __state)
        {
            // A null state tells the Postfix that no strike was armed for this call.
            __state = null;
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (!secondaryAttack || !Plugin.StrikeEnabled.Value || __instance != Player.m_localPlayer
                || !ShadowStrike.IsStrikeWeapon(weapon))
            {
                return true; // not a Shadow-Strike-eligible attack; vanilla path
            }

            // While Glide is active, secondary attacks are refused outright for strike weapons.
            if (Glide.Active)
            {
                __result = false;
                return false;
            }

            // Without enough eitr the press becomes the weapon's ordinary secondary attack, as the
            // tooltip promises.
            if (!ShadowStrike.HasEitrForStrike((Player)__instance))
            {
                return true; // fall through to normal secondary attack
            }

            if (__instance.InAttack() || __instance.InDodge() || !__instance.CanMove() || __instance.IsKnockedBack()
                || __instance.IsStaggering() || __instance.InMinorAction())
            {
                __result = false;
                return false;
            }

            // Arming happens only after every busy check passes, so a rejected press never leaves
            // a strike half-armed.
            __state = ShadowStrike.TryArm((Player)__instance);
            if (__state == null)
            {
                __result = false;
                return false;
            }

            // Temporarily substitute the cheaper cost; StartAttack reads m_attackStamina directly.
            Attack attack = weapon.m_shared.m_secondaryAttack;
            // The original cost is restored in the Finalizer, which runs even if StartAttack
            // throws, so the shared weapon data is never left at the reduced value.
            s_savedStamina = attack.m_attackStamina;
            s_swappedAttack = attack;
            attack.m_attackStamina = Plugin.StrikeStaminaCost.Value;
            return true;
        }

        private static void Postfix(Humanoid __instance, bool __result, Character __state, Attack ___m_currentAttack)
        {
            // The attack only counts as a strike if vanilla actually started it; a false result
            // (for example, too little stamina) leaves nothing to track.
            if (__state != null && __result)
            {
                ShadowStrike.OnAttackStarted((Player)__instance, ___m_currentAttack, __state);
            }
        }

        private static void Finalizer()
        {
            if (s_swappedAttack == null)
            {
                return;
            }
            // Clearing the reference makes the restore happen once, and calls that never swapped
            // skip it.
            s_swappedAttack.m_attackStamina = s_savedStamina;
            s_swappedAttack = null;
        }
    }

    /// <summary>Append the Shadow Strike mechanic to weapon tooltips.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class TooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Appended tooltips are skipped so the line is added only once, on the main item
            // tooltip.
            if (appending || !Plugin.StrikeEnabled.Value || !ShadowStrike.IsStrikeWeapon(item))
            {
                return;
            }

            string description = item.m_shared.m_description;
            // The insert position relies on the tooltip starting with the description; if another
            // change altered that prefix, the line is left out instead of being placed wrongly.
            if (!__result.StartsWith(description, StringComparison.Ordinal))
            {
                return;
            }

            string line = $"\n\n<color=orange>Shadow Strike</color> (secondary attack): needs {Plugin.StrikeEitrCost.Value} eitr. "
                          + "Without enough magic, you will simply use your physical strength to leap.";
            // The line goes right after the description, ahead of the stats block.
            __result = __result.Insert(description.Length, line);
        }
    }

    /// <summary>Holds the strike's windup while the glide runs, then hurries it to the stab.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
    internal static class AttackUpdatePatch
    {
        private static void Postfix(Attack __instance, ZSyncAnimation ___m_zanim)
        {
            ShadowStrike.OnAttackUpdate(__instance, ___m_zanim);
        }
    }

    /// <summary>Readies the stab before its hit is dealt and tallies it as a hit or a miss afterwards.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class AttackTriggerPatch
    {
        private static void Prefix(Attack __instance, ZSyncAnimation ___m_zanim)
        {
            ShadowStrike.BeforeAttackTrigger(__instance, ___m_zanim);
        }

        /// <summary>
        /// A Finalizer pairs with the Prefix so the trigger state is closed even when vanilla
        /// throws.
        /// </summary>
        private static void Finalizer()
        {
            ShadowStrike.AfterAttackTrigger();
        }
    }

    /// <summary>Gives the stab its backstab bonus and notes whether it struck the target.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class DamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            ShadowStrike.OnDamage(__instance, hit);
        }
    }

    /// <summary>A strike that stops, however it ends, ends the glide.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
    internal static class AttackStopPatch
    {
        private static void Postfix(Attack __instance)
        {
            ShadowStrike.OnAttackStop(__instance);
        }
    }

    /// <summary>Animator root motion is the backward tuck on a Jump structure; suppress it during the visual phase.</summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "OnAnimatorMove")]
    internal static class RootMotionPatch
    {
        private static bool Prefix(Character ___m_character)
        {
            // Returning false skips vanilla root motion for that frame.
            return !ShadowStrike.SuppressesMovement(___m_character);
        }
    }

    /// <summary>The Jump structure's upward pop is physics, not root motion; suppress it on the same phase.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    internal static class JumpPatch
    {
        private static bool Prefix(Character __instance)
        {
            return !ShadowStrike.SuppressesMovement(__instance);
        }
    }

    /// <summary>Widens the FOV with a short decaying kick for each Strike burst.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class CameraPatch
    {
        private static void Postfix(GameCamera __instance)
        {
            StrikeCamera.ApplyFov(__instance);
        }
    }

    /// <summary>Stops vanilla's per-frame transform.rotation re-assert during Glide (otherwise it
    /// silently undoes the camera-relative direction switch).</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
    internal static class MouseLookPatch
    {
        private static bool Prefix(Player __instance)
        {
            // Only the local player's rotation is left alone; other players keep vanilla mouse
            // look.
            return !Glide.Active || __instance != Player.m_localPlayer;
        }
    }
}
