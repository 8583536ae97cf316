/*
 * Adds behaviour to two vanilla weapons through hooks that outside code calls. A Harmony postfix
 * puts an extra paragraph into the Jotun's Bane tooltip. The Mistwalker's Sword code follows the
 * local player's swings: a secondary hit starts a timed veil status effect, veiled swings run
 * faster, and each veiled swing queues a delayed frost-and-blunt burst. VeilLooks gets start and
 * end RPCs on every client. It keeps one fading look per player: snow cover, a light, mist, a
 * brighter blade and afterimages. MistwalkerVeil.Update must be called every frame to drive the
 * looks, the cooldown and the pending bursts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    // ------------------------------------------------------------------
    // JOTUN'S BANE
    // ------------------------------------------------------------------

    // Appends a line about the stack system to tooltips of bane items.
    // Only the original description text is modified, so other weapons
    // that reference jotunn_bane in their description are not affected.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class BaneTooltipPatch
    {
        /// <summary>
        /// Inserted as one block right after the description, so the rest of the tooltip stays
        /// below it in its usual order.
        /// </summary>
        private const string Line =
            "\n\n<color=orange>Rot</color>: every hit adds a rot stack, making the poison stronger." +
            "\n\n<color=orange>Rupture</color> (secondary attack): bursts it all at once, harder per stack, " +
            "and from 3+ stacks releases a rot cloud explosion.";

        private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // When appending is true, the call is building added text rather than the item's own
            // tooltip, so nothing is inserted there. The bane config switch and the item check
            // also gate the patch.
            if (appending || !Plugin.BaneEnabled.Value || !JotunBane.IsBane(item)) return;
            // only the original description text, so other weapons that mention
            // jotunn_bane in their own text do not get this line
            string description = item.m_shared.m_description;
            // If the tooltip does not begin with the item's own description text, the line is left
            // out rather than placed somewhere else.
            if (!__result.StartsWith(description, StringComparison.Ordinal)) return;
            // Insert at the description's length puts the block between the description and
            // whatever the game appends after it.
            __result = __result.Insert(description.Length, Line);
        }
    }

    // ------------------------------------------------------------------
    // MISTWALKER'S VEIL
    // ------------------------------------------------------------------

    // The Mistwalker's Sword: the secondary attack puts the bearer in a frost veil that
    // makes their attacks faster, and every hit under it leaves a ghost that bursts into
    // frost a heartbeat later.
    internal static class MistwalkerVeil
    {
        private const string SwordName = "$item_sword_mistwalker";
        /// <summary>
        /// Prefab name, compared against ObjectDB prefabs when checking the hand item another
        /// client has synced. SwordName above is the localized item name, used for local weapon
        /// data.
        /// </summary>
        internal const string SwordPrefab = "SwordMistwalker";

        private const string VeilName = "Mistwalker's Veil";
        private const string VeilSeName = "EnhancedVanillaWeapons_MistwalkersVeil";
        private const string CooldownSeName = "EnhancedVanillaWeapons_MistwalkersVeilCooldown";

        /// <summary>
        /// Running counts of veils started and bursts exploded, only ever incremented here.
        /// </summary>
        internal static int Veils;
        internal static int Bursts;

        /// <summary>
        /// Reads the private animator field of ZSyncAnimation so attack clip speed can be changed
        /// directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZSyncAnimation, Animator> ZanimAnimator =
            AccessTools.FieldRefAccess<ZSyncAnimation, Animator>("m_animator");

        /// <summary>
        /// Created once and reused. Both hashes stay 0 until then, so IsVeiled is false before the
        /// first veil.
        /// </summary>
        private static SE_Stats s_veilTemplate;
        private static StatusEffect s_cooldownTemplate;
        private static int s_veilHash;
        private static int s_cooldownHash;

        /// <summary>
        /// Time.time at which the veil may start again. It is set only when a veil ends, so it
        /// starts at 0 and the first veil is ready at once.
        /// </summary>
        private static float s_readyTime;
        /// <summary>
        /// Set when this code starts the veil, so Update sees the veiled-to-not-veiled change
        /// exactly once and starts the cooldown then.
        /// </summary>
        private static bool s_veilUp;

        // the sword swing we are currently inside, if any
        private static Attack s_swing;
        /// <summary>
        /// Chosen by matching the attack's animation against the weapon's secondary attack
        /// animation.
        /// </summary>
        private static bool s_swingSecondary;
        /// <summary>
        /// Largest total damage of any veiled hit during the current swing. One burst per swing
        /// uses this value.
        /// </summary>
        private static float s_swingDamage;

        internal static bool IsSword(ItemDrop.ItemData weapon)
        {
            // Null weapon gives a null name, which never equals SwordName, so null counts as not
            // the sword.
            return weapon?.m_shared.m_name == SwordName;
        }

        internal static bool IsVeiled(Player player)
        {
            // Checks the local SEMan for the veil's hash. The config switch makes an active veil
            // count as off as soon as it is disabled.
            return Plugin.VeilEnabled.Value && player != null && s_veilHash != 0 &&
                   player.GetSEMan().HaveStatusEffect(s_veilHash);
        }

        /// <summary>
        /// Example: 25 percent gives 1.25, so a clip at speed 1.0 plays at 1.25.
        /// </summary>
        private static float AttackSpeedFactor => 1 + Plugin.VeilAttackSpeedPercent.Value / 100f;

        // ----- swing tracking -------------------------------------------

        // the weapon a swing carries can change mid-swing (quick switch), so remember what it
        // was when the clip started, found through the attack that triggered it
        internal static void BeforeAttackTrigger(Attack attack, Humanoid character)
        {
            // Cleared first so that a stale swing from an earlier attack can never feed damage
            // into this one.
            s_swing = null;
            s_swingDamage = 0;
            if (!Plugin.VeilEnabled.Value || character == null || character != Player.m_localPlayer) return;
            ItemDrop.ItemData weapon = attack.GetWeapon();
            if (!IsSword(weapon)) return;
            s_swing = attack;
            s_swingSecondary = attack.m_attackAnimation == weapon.m_shared.m_secondaryAttack.m_attackAnimation;
        }

        // runs while damage is being applied, before the armor is counted
        internal static void OnDamage(Character victim, HitData hit)
        {
            // Only hits the local player deals to someone else, during a tracked sword swing, are
            // counted.
            Player player = Player.m_localPlayer;
            if (s_swing == null || victim == null || player == null || victim == player ||
                hit.GetAttacker() != player) return;

            // A secondary hit while unveiled is what starts the veil. Hits while already veiled
            // leave the timer alone.
            if (s_swingSecondary && !IsVeiled(player))
            {
                if (Time.time >= s_readyTime)
                    StartVeil(player);
                else if (Plugin.LogVeil.Value)
                    Plugin.Log.LogInfo($"Secondary hit {victim.m_name}, Veil on cooldown " +
                        $"({s_readyTime - Time.time:0.0} s)");
            }
            // Runs after the start check, so the very hit that starts the veil already counts
            // toward its swing's burst. Example: hits of 40 and 55 in one swing store 55.
            if (IsVeiled(player)) s_swingDamage = Mathf.Max(s_swingDamage, hit.m_damage.GetTotalDamage());
        }

        // the swing's final hit is done once the animation has been pushed
        internal static void AfterAttackTrigger()
        {
            // State is read into locals and cleared before any early return, so the next swing
            // always starts clean.
            Attack swing = s_swing;
            float damage = s_swingDamage;
            s_swing = null;
            s_swingDamage = 0;

            Player player = Player.m_localPlayer;
            // Zero damage means no hit landed while veiled, so the swing leaves no ghost.
            if (swing == null || damage <= 0 || player == null) return;

            // queue a ghost burst after the configured delay
            float delay = Plugin.VeilBurstDelaySeconds.Value;
            Vector3 center = player.GetCenterPoint();
            // The burst is centered on the wielder's position at swing end, not on the victim.
            // Update explodes it once Due has passed.
            s_pending.Add(new Burst { Center = center, Damage = damage, Due = Time.time + delay });
            GhostBursts.Send(player, delay, center);
        }

        private static void StartVeil(Player player)
        {
            EnsureStatusEffects();
            if (s_veilTemplate == null) return;

            float duration = Plugin.VeilDurationSeconds.Value;
            // The shared template is refreshed from config each time, so config changes apply from
            // the next veil on.
            s_veilTemplate.m_ttl = duration;
            s_veilTemplate.m_speedModifier = Plugin.VeilMoveSpeedPercent.Value / 100f;
            s_veilTemplate.m_tooltip = $"Mistwalker attacks +{Plugin.VeilAttackSpeedPercent.Value}% faster.\n" +
                                       "Every Mistwalker hit leaves a ghost that bursts in frost.";

            SEMan manager = player.GetSEMan();
            // Clears any cooldown icon before the veil is added, so both are never shown together.
            manager.RemoveStatusEffect(s_cooldownHash, true);
            manager.AddStatusEffect(s_veilTemplate, true, 0, 0, -1);

            s_veilUp = true;
            Veils++;
            VeilLooks.Send(player, duration);
            if (Plugin.LogVeil.Value)
                Plugin.Log.LogInfo($"Mistwalker's Veil up for {duration:0.#} s, then " +
                                   $"{Plugin.VeilCooldownSeconds.Value:0.#} s cooldown");
        }

        private static void EnsureStatusEffects()
        {
            // Lazy, one-time setup. It needs ObjectDB for the icon, but if ObjectDB is absent it
            // goes on with a null icon.
            if (s_veilTemplate != null) return;

            GameObject prefab = ObjectDB.instance?.GetItemPrefab(SwordPrefab);
            Sprite icon = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;

            s_veilTemplate = ScriptableObject.CreateInstance<SE_Stats>();
            s_veilTemplate.name = VeilSeName;
            s_veilTemplate.m_name = VeilName;
            s_veilTemplate.m_icon = icon;
            // Hashes come from the object name set just above, and are used for every later lookup
            // in SEMan.
            s_veilHash = s_veilTemplate.NameHash();

            s_cooldownTemplate = ScriptableObject.CreateInstance<StatusEffect>();
            s_cooldownTemplate.name = CooldownSeName;
            s_cooldownTemplate.m_name = VeilName;
            s_cooldownTemplate.m_icon = icon;
            // Marks this status effect as a cooldown display. It has no stats of its own and only
            // counts down to when the veil is ready.
            s_cooldownTemplate.m_cooldownIcon = true;
            s_cooldownTemplate.m_tooltip = "Recovering.";
            s_cooldownHash = s_cooldownTemplate.NameHash();
        }

        // ----- attack speed ---------------------------------------------

        // scale the swing while the attacker's weapon is the Mistwalker's Sword
        private static float s_appliedSpeed = -1;

        // the animator is a private field of the animation sync, read through a field accessor
        internal static void OnAttackUpdate(Attack attack, Humanoid character, ZSyncAnimation zanim)
        {
            // Only the local player's animator is scaled. Other clients run this for their own
            // player.
            if (zanim == null || character != Player.m_localPlayer) return;
            // Resetting the last applied speed when not veiled or not on the sword stops a stale
            // value from blocking the next scaling.
            if (!IsVeiled((Player)character) || !IsSword(attack.GetWeapon()))
            {
                // lets the sword run at its base speed the next time it is the veiled weapon
                s_appliedSpeed = -1;
                return;
            }
            // Returns without resetting, so the applied speed carries across the gap until the
            // next attack.
            if (!character.InAttack()) return;

            // Without an animator there is nothing to scale, and the last applied speed is kept.
            Animator animator = ZanimAnimator(zanim);
            if (animator == null) return;

            float speed = animator.speed;
            // stopped, or already scaled
            if (speed < 0.01f || Mathf.Abs(speed - s_appliedSpeed) < 0.0001f) return;

            // Records the scaled speed so the next frame, seeing it back on the animator, skips it
            // rather than scaling again. Example: 1.0 becomes 1.25, and the next frame reads 1.25
            // and returns. If the game puts 1.0 back, it is scaled to 1.25 again.
            s_appliedSpeed = speed * AttackSpeedFactor;
            animator.speed = s_appliedSpeed;
            if (Plugin.LogVeil.Value)
                Plugin.Log.LogInfo($"Veil attack speed: {speed:0.###} → {s_appliedSpeed:0.###}");
        }

        // a speed set by a clip event is scaled too
        internal static void OnSpeedEvent(Character character, ref float speedScale)
        {
            // Uses the player's current weapon, not the attack's, because no Attack is passed to
            // this hook.
            if (character == null || character != Player.m_localPlayer || !character.InAttack()) return;
            Player player = (Player)character;
            if (!IsVeiled(player) || !IsSword(player.GetCurrentWeapon())) return;
            if (Plugin.LogVeil.Value)
                Plugin.Log.LogInfo($"Veil attack speed (clip event): {speedScale:0.###} → " +
                                   $"{speedScale * AttackSpeedFactor:0.###}");
            speedScale *= AttackSpeedFactor;
            // Shares the last applied speed with OnAttackUpdate, so a speed set by the event is
            // not multiplied a second time there.
            s_appliedSpeed = speedScale;
        }

        /// <summary>
        /// Status text for the local veil: "off", time left, cooldown remaining, or "ready".
        /// </summary>
        internal static string GetState()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Plugin.VeilEnabled.Value) return "off";
            StatusEffect veil = s_veilHash != 0 ? player.GetSEMan().GetStatusEffect(s_veilHash) : null;
            if (veil != null) return $"veiled, {veil.GetRemaningTime():0.0} s left";
            // A cooldown is only known once a veil has ended in this session. Before that the wait
            // is zero or less, which reads as ready.
            float wait = s_readyTime - Time.time;
            return wait > 0 ? $"cooldown, ready in {wait:0.0} s" : "ready";
        }

        // ----- ghosts ---------------------------------------------------

        private class Burst
        {
            /// <summary>
            /// Delayed ghost burst: where it explodes, the damage it scales from, and the Time.time
            /// at which it becomes due.
            /// </summary>
            internal Vector3 Center;
            internal float Damage;
            internal float Due;
        }

        /// <summary>
        /// Bursts wait here until due. The list is only touched from this class.
        /// </summary>
        private static readonly List<Burst> s_pending = new List<Burst>();

        internal static void Update()
        {
            // The visual updates run before the local-player check, so other players' looks keep
            // animating even with no local player.
            VeilLooks.Update();
            Afterimages.Update();
            GhostBursts.Update();

            Player player = Player.m_localPlayer;
            if (player == null) return;
            bool veiled = IsVeiled(player);
            // Veil just ended, by timeout or removal. The cooldown starts now, and the end RPC
            // fades the look on every client.
            if (s_veilUp && !veiled)
            {
                s_veilUp = false;
                // Example: a 20 s cooldown at Time.time 100 makes the veil ready at 120.
                s_readyTime = Time.time + Plugin.VeilCooldownSeconds.Value;
                VeilLooks.SendEnd(player);
            }

            // show the veil recovering, like a skill on cooldown
            if (!veiled && Plugin.VeilEnabled.Value && s_cooldownTemplate != null && !player.IsDead() &&
                s_readyTime - Time.time > 0.1f && !player.GetSEMan().HaveStatusEffect(s_cooldownHash))
            {
                // The icon's lifetime is the time left on the cooldown. It is added again if it
                // disappears while over 0.1 s of cooldown remains, for example after death.
                s_cooldownTemplate.m_ttl = s_readyTime - Time.time;
                player.GetSEMan().AddStatusEffect(s_cooldownTemplate, false, 0, 0, -1);
            }

            // Walked backwards so that RemoveAt does not shift the entries still to be visited.
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                Burst burst = s_pending[i];
                if (Time.time < burst.Due) continue;
                s_pending.RemoveAt(i);
                // A due burst is dropped even if the player is dead, so bursts never pile up
                // across death.
                if (!player.IsDead()) Explode(player, burst);
            }
        }

        private static void Explode(Player player, Burst burst)
        {
            // Both parts scale from the stored swing damage. Example: 60 damage at 50 percent
            // frost and 20 percent blunt gives 30 frost and 12 blunt.
            float frost = burst.Damage * Plugin.VeilBurstFrostPercent.Value / 100;
            float blunt = burst.Damage * Plugin.VeilBurstBluntPercent.Value / 100;
            float radius = Plugin.VeilBurstRadius.Value;
            int struck = 0;

            // every living enemy within the radius
            foreach (Character target in Character.GetAllCharacters())
            {
                if (target == null || target == player || target.IsDead()) continue;
                if (!BaseAI.IsEnemy(player, target)) continue;

                Vector3 point = target.GetCenterPoint();
                // The target's radius is subtracted, so a large creature counts once its edge is
                // within range, not only its center.
                if (Vector3.Distance(burst.Center, point) - target.GetRadius() > radius) continue;

                // Each target gets its own HitData, attributed to the player, with the sword skill
                // and dodgeable set.
                HitData hit = new HitData();
                hit.m_point = point;
                hit.m_dir = (point - burst.Center).normalized;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_skill = Skills.SkillType.Swords;
                hit.m_dodgeable = true;
                hit.m_damage.m_frost = frost;
                hit.m_damage.m_blunt = blunt;
                hit.SetAttacker(player);
                target.Damage(hit);
                struck++;
            }

            // Counted once per burst, even when no target was struck.
            Bursts++;
            if (Plugin.LogVeil.Value)
                Plugin.Log.LogInfo($"Ghost burst: {frost:0} frost + {blunt:0} blunt before resistance, " +
                                   $"struck {struck} within {radius:0.#} m");
        }

        // ----- looks ----------------------------------------------------

        // the veil pulse, pale waves and the trail, shown to everyone near the wielder
        internal static void Register(Player player)
        {
            // Hooks the RPCs onto this player's network view. A player whose view is not yet valid
            // gets no handlers from this call.
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            VeilLooks.Register(player, nview);
            GhostBursts.Register(player, nview);
        }
    }

    /// <summary>
    /// Shows the veil on every client from start and end RPCs, keeping one fading Look per player
    /// and cleaning it up once fully faded.
    /// </summary>
    internal static class VeilLooks
    {
        private const string StartRpc = "EnhancedVanillaWeapons_VeilStart";
        private const string EndRpc = "EnhancedVanillaWeapons_VeilEnd";

        /// <summary>
        /// Sound played locally by each client when it builds a look.
        /// </summary>
        private const string StartSound = "sfx_Potion_frostresist_Start";

        /// <summary>
        /// Fade times in seconds. The phase climbs 0 to 1 over FadeIn after start and falls 1 to 0
        /// over FadeOut after end.
        /// </summary>
        private const float FadeIn = 0.3f;
        private const float FadeOut = 0.6f;
        private const float SnowCover = 0.5f;

        private const float LightIntensity = 0.7f;
        private const float LightRange = 3.5f;
        private static readonly Color LightColor = new Color(0.6f, 0.85f, 1f);

        private const float BladeBoost = 1.5f;

        private const float MistRate = 6;
        private const float MistLifetime = 1.8f;
        private static readonly Color MistColor = new Color(0.78f, 0.9f, 1f, 0.1f);

        /// <summary>
        /// Afterimages spawn at most every TrailInterval seconds, and only when attacking or after
        /// moving TrailMinMove meters.
        /// </summary>
        private const float TrailOpacity = 0.03f;
        private const float TrailInterval = 0.15f;
        private const float TrailFadeSeconds = 1f;
        private const float TrailMinMove = 0.3f;

        /// <summary>
        /// Reads the private right-hand item instance of VisEquipment, the object whose lights the
        /// blade glow changes.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        /// <summary>
        /// Per-player visual state. BladeLights and BladeBase are parallel lists: each light
        /// alongside its intensity before boosting.
        /// </summary>
        private class Look
        {
            internal float Start;
            internal float End;

            internal GameObject Holder;
            internal Light Light;
            internal ParticleSystem Mist;

            internal GameObject Blade;
            internal readonly List<Light> BladeLights = new List<Light>();
            internal readonly List<float> BladeBase = new List<float>();

            /// <summary>
            /// -1 means never written, so the first frame always sets SnowLevel.
            /// </summary>
            internal float Snow = -1;
            internal float NextAfterimage;
            internal Vector3 LastAfterimage;
        }

        /// <summary>
        /// Keyed by player. Entries whose player was destroyed are cleared in Update.
        /// </summary>
        private static readonly Dictionary<Player, Look> s_looks = new Dictionary<Player, Look>();

        internal static void Register(Player player, ZNetView nview)
        {
            // Handlers capture this player, so each RPC only changes its own look.
            nview.Register<float>(StartRpc, (long sender, float duration) => OnStart(player, duration));
            nview.Register(EndRpc, (long sender) => OnEnd(player));
        }

        internal static void Send(Player player, float duration)
        {
            ZNetView nview = player.GetComponent<ZNetView>();
            // Sent to every client, including the sender, which builds its own look through the
            // same handler.
            if (nview != null && nview.IsValid()) nview.InvokeRPC(ZNetView.Everybody, StartRpc, duration);
        }

        internal static void SendEnd(Player player)
        {
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid()) nview.InvokeRPC(ZNetView.Everybody, EndRpc);
        }

        private static void OnStart(Player player, float duration)
        {
            if (player == null) return;
            // An existing look is kept, so a new veil during fade-out only pushes the end time
            // further out and keeps the same holder and start time.
            if (!s_looks.TryGetValue(player, out Look look))
            {
                look = new Look { Start = Time.time, LastAfterimage = player.transform.position };
                s_looks[player] = look;
            }
            look.End = Time.time + duration;
        }

        private static void OnEnd(Player player)
        {
            // Only pulls the end time earlier, never later, so a late end RPC cannot extend the
            // look.
            if (player != null && s_looks.TryGetValue(player, out Look look))
                look.End = Mathf.Min(look.End, Time.time);
        }

        /// <summary>
        /// Reused snapshot of the keys, so looks can be removed from the dictionary inside the
        /// loop.
        /// </summary>
        private static readonly List<Player> s_players = new List<Player>();

        internal static void Update()
        {
            // Skips everything when no look is active.
            if (s_looks.Count == 0) return;

            s_players.Clear();
            s_players.AddRange(s_looks.Keys);
            foreach (Player player in s_players)
            {
                Look look = s_looks[player];
                // A destroyed Unity object compares equal to null, so a look whose player is gone
                // is torn down here.
                if (player == null)
                {
                    Destroy(look);
                    s_looks.Remove(player);
                    continue;
                }

                bool raising = Time.time < look.End;
                // Example: 0.15 s after start gives 0.5, and 0.3 s after the end gives 1 - 0.3/0.6
                // = 0.5.
                float phase = raising
                    ? Mathf.Clamp01((Time.time - look.Start) / FadeIn)
                    : Mathf.Clamp01(1 - (Time.time - look.End) / FadeOut);

                if (look.Holder == null) Build(player, look);

                VisEquipment vis = player.GetComponent<VisEquipment>();

                // the body is snow-white, not only the equipment on it
                float snow = SnowCover * phase;
                // SnowLevel is written only on a change over 0.005, instead of every frame.
                if (vis != null && Mathf.Abs(snow - look.Snow) > 0.005f)
                {
                    vis.SnowLevel = snow;
                    look.Snow = snow;
                }
                if (look.Light != null) look.Light.intensity = LightIntensity * phase;
                if (look.Mist != null)
                {
                    ParticleSystem.EmissionModule emission = look.Mist.emission;
                    // Emission stops at the end, but particles already emitted live on for up to
                    // MistLifetime.
                    emission.rateOverTime = raising ? MistRate : 0;
                }

                UpdateBlade(player, vis, look, phase);

                // a ghost attack of the veil, left behind while moving or mid-swing
                if (raising && Time.time >= look.NextAfterimage && !player.IsDead())
                {
                    bool attacking = player.InAttack();
                    // A trail mark needs movement from the last mark or an attack in progress, so
                    // a player standing still leaves none.
                    bool moved = Vector3.Distance(player.transform.position, look.LastAfterimage) >= TrailMinMove;
                    if (attacking || moved)
                    {
                        look.NextAfterimage = Time.time + TrailInterval;
                        look.LastAfterimage = player.transform.position;
                        Afterimages.Spawn(player, TrailOpacity * phase, 0f, TrailFadeSeconds);
                    }
                }

                // Removal waits for the fade-out plus the longest mist lifetime, here 0.6 + 1.8 =
                // 2.4 s after the end, so no particle is cut off.
                if (Time.time > look.End + FadeOut + MistLifetime)
                {
                    if (vis != null) vis.SnowLevel = 0;
                    Destroy(look);
                    s_looks.Remove(player);
                }
            }
        }

        // a frost pulse down the wielder and a mist around them, visible to everyone near
        private static void Build(Player player, Look look)
        {
            // Parented to the player, so it moves with them and is destroyed along with them.
            look.Holder = new GameObject("EnhancedVanillaWeapons_Veil");
            look.Holder.transform.SetParent(player.transform, false);
            // Lifted 1.1 m above the player's origin.
            look.Holder.transform.localPosition = Vector3.up * 1.1f;

            look.Light = look.Holder.AddComponent<Light>();
            look.Light.type = LightType.Point;
            look.Light.color = LightColor;
            look.Light.range = LightRange;
            // Starts dark. Update raises the intensity with the phase.
            look.Light.intensity = 0;
            look.Light.shadows = LightShadows.None;

            look.Mist = BuildMist(look.Holder.transform);

            // a cue from the nearby sword powering up, for everyone close enough to see it
            ShadowStrike.SpawnLocal(StartSound, player.GetCenterPoint());
        }

        // a mist around the wielder, faint blue like the sword's own effect
        private static ParticleSystem BuildMist(Transform parent)
        {
            // Borrows the rot cloud's mist material. Without it there is no mist, and Update skips
            // the null.
            Material mist = RotCloudVisual.GetMist();
            if (mist == null) return null;

            GameObject holder = new GameObject("Mist");
            // Kept inactive while being set up, so the system does not start playing with default
            // settings.
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);

            ParticleSystem particles = holder.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(MistLifetime * 0.8f, MistLifetime);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            main.startColor = MistColor;
            main.gravityModifier = -0.02f;
            main.maxParticles = 60;
            // World space leaves emitted particles where they were made, so they trail behind a
            // moving wielder.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = particles.emission;
            // Off until Update turns it on for a raised look.
            emission.rateOverTime = 0;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.45f;

            ParticleSystem.ColorOverLifetimeModule colorLife = particles.colorOverLifetime;
            colorLife.enabled = true;
            Gradient fade = new Gradient();
            // Alpha rises from 0 to full at 30 percent of a particle's life and then fades back to
            // 0.
            fade.SetKeys(new[]
                { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.3f), new GradientAlphaKey(0, 1) });
            colorLife.color = fade;

            ParticleSystem.SizeOverLifetimeModule sizeLife = particles.sizeOverLifetime;
            sizeLife.enabled = true;
            // Each particle grows from 0.7 to 1.3 times its start size over its life.
            sizeLife.size = new ParticleSystem.MinMaxCurve(1,
                AnimationCurve.Linear(0, 0.7f, 1, 1.3f));

            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = mist;
            holder.SetActive(true);
            return particles;
        }

        // the sword in the wielder's hand shines while the veil is up
        private static void UpdateBlade(Player player, VisEquipment vis, Look look, float fade)
        {
            // The synced hand object from VisEquipment, so this works for remote players too.
            GameObject blade = vis != null ? RightItem(vis) : null;

            // When the hand object changes, the old lights go back to their base intensity before
            // the new ones are recorded.
            if (blade != look.Blade)
            {
                RestoreBlade(look);
                look.Blade = blade;
                // only glow when the synced right-hand item is the Mistwalker's Sword
                if (blade != null && HoldsSword(player))
                    foreach (Light light in blade.GetComponentsInChildren<Light>())
                    {
                        look.BladeLights.Add(light);
                        // Base intensities are recorded before any boost, so restoring and scaling
                        // never compound.
                        look.BladeBase.Add(light.intensity);
                    }
            }

            // Example: at full phase a light of base 2 shines at 2 × (1 + 1.5) = 5.
            for (int i = 0; i < look.BladeLights.Count; i++)
                if (look.BladeLights[i] != null)
                    look.BladeLights[i].intensity = look.BladeBase[i] * (1 + BladeBoost * fade);
        }

        private static bool HoldsSword(Player player)
        {
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || ObjectDB.instance == null) return false;
            // Looks up the right-hand item synced in the player's ZDO and compares prefab names.
            GameObject item = ObjectDB.instance.GetItemPrefab(nview.GetZDO().GetInt(ZDOVars.s_rightItem));
            return item != null && item.name == MistwalkerVeil.SwordPrefab;
        }

        private static void RestoreBlade(Look look)
        {
            for (int i = 0; i < look.BladeLights.Count; i++)
                if (look.BladeLights[i] != null)
                    look.BladeLights[i].intensity = look.BladeBase[i];
            // Both lists are emptied together to keep them parallel.
            look.BladeLights.Clear();
            look.BladeBase.Clear();
        }

        private static void Destroy(Look look)
        {
            // Lights are restored first, since the blade is not a child of the holder and outlives
            // it.
            RestoreBlade(look);
            if (look.Holder != null) UnityEngine.Object.Destroy(look.Holder);
        }
    }
}
