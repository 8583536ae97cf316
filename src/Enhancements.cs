/*
 * Harmony patches that forward attack, damage, animation-speed and tooltip hooks of the game to
 * MistwalkerVeil, and add the veil description to sword tooltips.
 */
using System;
using HarmonyLib;

namespace EnhancedVanillaWeapons
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class VeilAttackTriggerPatch
    {
        private static void Prefix(Attack __instance, Humanoid ___m_character) => MistwalkerVeil.BeforeAttackTrigger(__instance, ___m_character);

        /// <summary>
        /// A finalizer runs even when OnAttackTrigger throws, so AfterAttackTrigger always pairs
        /// with the prefix. A void finalizer lets any exception continue.
        /// </summary>
        private static void Finalizer() => MistwalkerVeil.AfterAttackTrigger();
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class VeilDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit) => MistwalkerVeil.OnDamage(__instance, hit);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
    internal static class VeilAttackUpdatePatch
    {
        private static void Postfix(Attack __instance, Humanoid ___m_character, ZSyncAnimation ___m_zanim) => MistwalkerVeil.OnAttackUpdate(__instance, ___m_character, ___m_zanim);
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class VeilSpeedEventPatch
    {
        /// <summary>
        /// The triple-underscore parameter injects the private m_character field. The ref lets
        /// MistwalkerVeil change the speed scale passed to the animation event.
        /// </summary>
        private static void Prefix(Character ___m_character, ref float speedScale) => MistwalkerVeil.OnSpeedEvent(___m_character, ref speedScale);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class VeilTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Skips appended tooltip parts, disabled configs and non-sword items.
            if (appending || !Plugin.VeilEnabled.Value || !MistwalkerVeil.IsSword(item))
            {
                return;
            }
            string description = item.m_shared.m_description;
            // Inserts only when the tooltip begins with the item description, placing the text
            // right after it. A 40-character description puts it at index 40. The "0.#" format
            // shows 8 as "8" and 7.5 as "7.5".
            if (!__result.StartsWith(description, StringComparison.Ordinal))
            {
                return;
            }
            string veil = $"\n\n<color=orange>Mistwalker's Veil</color> (secondary attack): landing it veils you in mist for {Plugin.VeilDurationSeconds.Value:0.#}s. " +
                "You attack and move faster, and every hit leaves a ghost that bursts in frost.";
            __result = __result.Insert(description.Length, veil);
        }
    }
}
