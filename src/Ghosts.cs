/*
 * Turns a strike into a networked ghost effect. The striking client broadcasts a start RPC and an
 * end RPC. Each receiver hides that player's enabled renderers and collider, starts a glide sound
 * and records what it changed in a per-player State. The end RPC, or a timeout checked in Update,
 * undoes exactly those changes and fades the sound. Register must have run on a player object
 * before its RPCs arrive, and Update must be called each frame to emit trail puffs and clear stale
 * ghosts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    /// <summary>
    /// During a strike every client hides the striking player's body and collider and shows
    /// a smoke trail and a glide sound instead. Nothing in this class is persisted.
    /// </summary>
    internal static class Ghosts
    {
        /// <summary>
        /// Register binds handlers under these names and Send invokes by them, so every client must
        /// use the same strings.
        /// </summary>
        private const string StartRpc = "EnhancedVanillaWeapons_GhostStart";
        private const string EndRpc = "EnhancedVanillaWeapons_GhostEnd";

        /// <summary>
        /// Seconds between trail puffs. At 0.035 s a ghost gets about 28 puffs a second, and never
        /// more than one per Update call.
        /// </summary>
        private const float TrailInterval = 0.035f;
        private const float TrailScale = 0.4f;
        private const float PuffScale = 0.7f;
        /// <summary>
        /// If no end RPC has arrived 2.5 s after the start, Update restores the player.
        /// </summary>
        private const float MaxGhostSeconds = 2.5f;
        private const float SoundFadeSeconds = 0.3f;

        /// <summary>
        /// Records what OnStart changed so Restore can undo exactly that. Only renderers that were
        /// enabled are listed, so ones that were already off stay off.
        /// </summary>
        private class State
        {
            internal readonly List<Renderer> Hidden = new List<Renderer>();
            internal CapsuleCollider Collider;
            internal AudioSource Sound;
            /// <summary>
            /// Both fields are Time.time stamps: when the next trail puff is due and when the ghost
            /// times out.
            /// </summary>
            internal float NextTrail;
            internal float Until;
        }

        /// <summary>
        /// Keyed by Player. A destroyed player still finds its entry here, but compares equal to
        /// null through Unity's overloaded equality, which Update uses to drop it.
        /// </summary>
        private static readonly Dictionary<Player, State> s_ghosts = new Dictionary<Player, State>();
        /// <summary>
        /// Reused copy of the keys. It lets Update remove entries from s_ghosts while looping
        /// without modifying the collection it iterates, and without allocating each frame.
        /// </summary>
        private static readonly List<Player> s_players = new List<Player>();

        /// <summary>
        /// The lambdas capture this player, so the handlers act on it and ignore the sender. A view
        /// that is missing or not valid gets no handlers, and this player never ghosts on this
        /// client.
        /// </summary>
        internal static void Register(Player player)
        {
            ZNetView zview = player.GetComponent<ZNetView>();
            if (zview == null || !zview.IsValid())
            {
                return;
            }
            zview.Register<Vector3>(StartRpc, (sender, from) => OnStart(player, from));
            zview.Register<Vector3>(EndRpc, (sender, at) => OnEnd(player, at));
        }

        internal static void SendStart(Player player, Vector3 from) => Send(player, StartRpc, from);

        internal static void SendEnd(Player player, Vector3 at) => Send(player, EndRpc, at);

        private static void Send(Player player, string rpc, Vector3 position)
        {
            ZNetView zview = player.GetComponent<ZNetView>();
            if (zview != null && zview.IsValid())
            {
                zview.InvokeRPC(ZNetView.Everybody, rpc, position);
            }
        }

        private static void OnStart(Player player, Vector3 from)
        {
            if (player == null)
            {
                return;
            }
            // Restoring first keeps a repeated start from stacking. Otherwise the second pass
            // would find the renderers already disabled, skip them, and never turn them back on.
            Restore(player);
            State state = new State
            {
                NextTrail = Time.time + TrailInterval,
                Until = Time.time + MaxGhostSeconds
            };
            GameObject visual = player.GetVisual();
            if (visual != null)
            {
                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>())
                {
                    if (renderer.enabled)
                    {
                        renderer.enabled = false;
                        state.Hidden.Add(renderer);
                    }
                }
            }
            state.Collider = player.GetCollider();
            if (state.Collider != null)
            {
                state.Collider.enabled = false;
            }
            state.Sound = ModSounds.PlayGlide(player);
            // The indexer replaces any earlier entry for this player.
            s_ghosts[player] = state;
            ShadowStrike.SpawnSmoke(from, PuffScale);
        }

        private static void OnEnd(Player player, Vector3 at)
        {
            // An end with no ghost recorded (Restore returns false), such as a late end after the
            // timeout, spawns no smoke or sound.
            if (player == null || !Restore(player))
            {
                return;
            }
            ShadowStrike.SpawnSmoke(at, PuffScale);
            ShadowStrike.PlayArrivalSound(at);
        }

        private static bool Restore(Player player)
        {
            if (!s_ghosts.TryGetValue(player, out State state))
            {
                return false;
            }
            s_ghosts.Remove(player);
            foreach (Renderer renderer in state.Hidden)
            {
                // Renderers destroyed in the meantime compare equal to null and are skipped.
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            if (state.Collider != null)
            {
                state.Collider.enabled = true;
            }
            ModSounds.FadeOut(state.Sound, SoundFadeSeconds);
            return true;
        }

        internal static void Update()
        {
            if (s_ghosts.Count == 0)
            {
                return;
            }
            s_players.Clear();
            s_players.AddRange(s_ghosts.Keys);
            foreach (Player player in s_players)
            {
                if (player == null)
                {
                    // Nothing is re-enabled for a destroyed player; its entry is simply dropped.
                    s_ghosts.Remove(player);
                    continue;
                }
                State state = s_ghosts[player];
                if (Time.time > state.Until)
                {
                    // A start without an end, for example when the end never arrived
                    Restore(player);
                    continue;
                }
                if (Time.time < state.NextTrail)
                {
                    continue;
                }
                // The next puff is scheduled from now, not from the old due time, so a long frame
                // yields one puff rather than a burst of catch-up puffs.
                state.NextTrail = Time.time + TrailInterval;
                ShadowStrike.SpawnSmoke(player.transform.position + Vector3.up * 0.8f, TrailScale);
            }
        }
    }
}
