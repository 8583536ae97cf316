using System.Collections.Generic;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    /// <summary>
    /// Announces every third rot stack on the stacked enemy, on every client, with the ready
    /// sound. Milestones arrive by RPC and are played on the next Update.
    /// </summary>
    internal static class StackCues
    {
        private static readonly Dictionary<Character, int> s_pending = new Dictionary<Character, int>();

        internal static void OnMilestone(Character character, int stacks)
        {
            if (character == null)
            {
                return;
            }
            // A hit that crosses several milestones at once is announced once, at the biggest.
            s_pending.TryGetValue(character, out int known);
            s_pending[character] = Mathf.Max(known, stacks);
        }

        internal static void Update()
        {
            if (s_pending.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<Character, int> cue in s_pending)
            {
                // A character destroyed since the milestone compares equal to null and is skipped.
                if (cue.Key == null)
                {
                    continue;
                }
                ModSounds.PlayReady(cue.Key.GetCenterPoint(), cue.Value);
                if (Plugin.LogBane.Value)
                {
                    Plugin.Log.LogInfo($"Jotun Bane: {cue.Key.m_name} ready at {cue.Value} stacks");
                }
            }
            s_pending.Clear();
        }
    }
}
