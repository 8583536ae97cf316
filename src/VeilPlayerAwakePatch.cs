/*
 * Registers every player with MistwalkerVeil right after the game's Player.Awake runs.
 */
using HarmonyLib;

namespace EnhancedVanillaWeapons
{
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class VeilPlayerAwakePatch
    {
        private static void Postfix(Player __instance) => MistwalkerVeil.Register(__instance);
    }
}
