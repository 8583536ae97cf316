using HarmonyLib;

namespace EnhancedVanillaWeapons
{
    /// <summary>Registers the rot RPCs on every character once its network view exists.</summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class BaneCharacterAwakePatch
    {
        private static void Postfix(Character __instance, ZNetView ___m_nview) => JotunBane.Register(__instance, ___m_nview);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class BaneAttackTriggerPatch
    {
        private static void Prefix(Attack __instance, Humanoid ___m_character) => JotunBane.BeforeAttackTrigger(__instance, ___m_character);

        private static void Finalizer() => JotunBane.AfterAttackTrigger();
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class BaneDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit) => JotunBane.OnDamage(__instance, hit);
    }

    /// <summary>
    /// The plan made before the victim's owner handles the hit is carried to the Postfix, which
    /// stores the stacks or ruptures them once the hit has landed.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BaneRpcDamagePatch
    {
        private static void Prefix(Character __instance, ZNetView ___m_nview, HitData hit, out JotunBane.HitPlan __state) =>
            __state = JotunBane.PlanHit(__instance, ___m_nview, hit);

        private static void Postfix(Character __instance, ZNetView ___m_nview, JotunBane.HitPlan __state) =>
            JotunBane.FinishHit(__instance, ___m_nview, __state);
    }

    /// <summary>Returning false skips the game's own poison application for that hit.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.AddPoisonDamage))]
    internal static class BanePoisonPatch
    {
        private static bool Prefix(Character __instance, SEMan ___m_seman, float damage, short variant) =>
            JotunBane.AddPoison(__instance, ___m_seman, damage, variant);
    }
}
