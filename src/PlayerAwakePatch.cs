/*
 * A Harmony postfix on Player Awake registers the ghost RPC handlers on each player object.
 */
using HarmonyLib;

namespace EnhancedVanillaWeapons
{
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            Ghosts.Register(__instance);
        }
    }
}
