using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    // Stacking poison on Jotun Bane's secondary poison gash, and the rupture it can end with.
    // Every stack past three swells the poison, the rupture and the rotting cloud it leaves.
    internal static class JotunBane
    {
        private const string AxeName = "$item_axe_jotunbane";
        internal const int FullStacks = 3;
        internal const int MaxStacks = 15;
        private const string RuptureRpc = "EnhancedVanillaWeapons_JotunRupture";
        private const string BurstRpc = "EnhancedVanillaWeapons_JotunBurst";
        private const string MilestoneRpc = "EnhancedVanillaWeapons_JotunMilestone";
        // A hit with the gash counts as the rupture only if the vanilla damage arrives within this
        // window of the gash's own mark.
        private const float RuptureMarkSeconds = 1f;
        // Stacks last this long after the last gash lands.
        internal const float StackSeconds = 8f;
        // The lifetime a stacked poison drains over.
        private const float PoisonSeconds = 8f;
        private const string StacksKey = "EnhancedVanillaWeapons_JotunStacks";
        private const string StacksUntilKey = "EnhancedVanillaWeapons_JotunStacksUntil";

        private static readonly AccessTools.FieldRef<SE_Poison, float> DamageLeft =
            AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
        private static readonly AccessTools.FieldRef<SE_Poison, float> DamagePerHit =
            AccessTools.FieldRefAccess<SE_Poison, float>("m_damagePerHit");

        // How the next poison application should behave. The gash sets its own stacked poison
        // instead of the vanilla one, and the rupture skips it.
        internal static PoisonMode s_poisonMode = PoisonMode.Vanilla;
        private static float s_addPools;
        // Set while the local player's secondary swing with the bane is triggering.
        private static bool s_ruptureSwing;
        private static float s_swingPoison;
        private static bool s_inCloud;

        internal static int Ruptures;
        internal static int FullRuptures;
        internal static int BiggestRupture;

        internal static bool IsBane(ItemDrop.ItemData weapon)
        {
            return weapon?.m_shared.m_name == AxeName;
        }

        // Only the local wielder's secondary attack marks its targets for a rupture.
        internal static void BeforeAttackTrigger(Attack attack, Humanoid character)
        {
            s_ruptureSwing = false;
            // The flag is cleared before any check, so a swing that fails a check cannot keep a
            // rupture flag left from an earlier swing.
            if (!Plugin.BaneEnabled.Value || character == null || character != Player.m_localPlayer)
            {
                return;
            }
            ItemDrop.ItemData weapon = attack.GetWeapon();
            if (!IsBane(weapon))
            {
                return;
            }
            // The secondary attack is recognised by its animation alone.
            if (attack.m_attackAnimation != weapon.m_shared.m_secondaryAttack.m_attackAnimation)
            {
                return;
            }
            s_ruptureSwing = true;
            // The poison is captured when the swing triggers, and the rot cloud later uses this
            // value.
            s_swingPoison = weapon.GetDamage().m_poison;
        }

        internal static void AfterAttackTrigger()
        {
            s_ruptureSwing = false;
        }

        // Tells the victim's owner that the secondary swing struck it, with the poison the
        // rot cloud will carry.
        internal static void OnDamage(Character victim, HitData hit)
        {
            if (!s_ruptureSwing || s_inCloud || victim == null || victim.IsPlayer() ||
                hit.GetAttacker() != Player.m_localPlayer)
            {
                return;
            }
            ZNetView nview = victim.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            // The RPC goes to the victim's owner, who checks ownership before storing the mark.
            nview.InvokeRPC(RuptureRpc, hit.m_attacker, s_swingPoison);
        }

        // Registers the RPCs on every character that is not a player.
        internal static void Register(Character character, ZNetView nview)
        {
            if (character is Player || nview == null || !nview.IsValid())
            {
                return;
            }
            nview.Register<ZDOID, float>(RuptureRpc,
                (sender, attacker, cloudPoison) => OnRuptureMark(character, nview, attacker, cloudPoison));
            nview.Register<Vector3, int, ZDOID>(BurstRpc,
                (sender, at, stacks, attacker) => OnBurst(at, stacks, attacker));
            nview.Register<int>(MilestoneRpc, (sender, stacks) => StackCues.OnMilestone(character, stacks));
        }

        // Stacks expire on the network clock, so stacks from the last fight cannot burst now.
        internal static int GetStacks(Character character)
        {
            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || ZNet.instance == null)
            {
                return 0;
            }
            ZDO zdo = nview.GetZDO();
            int stacks = zdo.GetInt(StacksKey, 0);
            // A count of zero, or an expiry that has passed or was never set, reads as no stacks.
            if (stacks <= 0 || NowMs() >= zdo.GetLong(StacksUntilKey, 0L))
            {
                return 0;
            }
            return stacks;
        }

        // Runs on the victim's owner: remembers the mark, replacing an older one from the same
        // attacker, so the swing's own hit ruptures the stacks.
        private static void OnRuptureMark(
            Character character, ZNetView nview, ZDOID attacker, float cloudPoison)
        {
            if (character == null || !nview.IsOwner())
            {
                return;
            }
            TakeMark(character, attacker);
            s_marks.Add(new RuptureMark
            {
                Target = character,
                Attacker = attacker,
                CloudPoison = cloudPoison,
                Time = Time.time,
            });
        }

        private static RuptureMark TakeMark(Character target, ZDOID attacker)
        {
            for (int i = 0; i < s_marks.Count; i++)
            {
                RuptureMark mark = s_marks[i];
                if (mark.Target == target && mark.Attacker == attacker)
                {
                    s_marks.RemoveAt(i);
                    return mark;
                }
            }
            return null;
        }

        private sealed class RuptureMark
        {
            internal Character Target;
            internal ZDOID Attacker;
            internal float CloudPoison;
            internal float Time;
        }

        internal class HitPlan
        {
            internal bool Rupture;
            internal int Stacks;      // the stacks it grows to, or the size it bursts at
            internal int Previous;
            internal float CloudPoison;
            internal ZDOID Attacker;
        }

        // Decides on the victim's owner whether an axe hit with poison from a bane wielder
        // ruptures the stacks or adds one, and sets the poison mode for that hit.
        internal static HitPlan PlanHit(Character target, ZNetView nview, HitData hit)
        {
            // Resetting first means any early return leaves the next poison application on
            // vanilla.
            s_poisonMode = PoisonMode.Vanilla;
            if (!Plugin.BaneEnabled.Value || nview == null || !nview.IsOwner() ||
                target.IsPlayer() || target.IsDead() || target.GetHealth() <= 0f)
            {
                return null;
            }
            // Only axe-skill hits that carry poison, from a player whose ZDO shows the bane in
            // either hand, take part.
            if (hit.m_skill != Skills.SkillType.Axes || hit.m_damage.m_poison <= 0f ||
                !(hit.GetAttacker() is Player attacker) || !HoldsBane(attacker))
            {
                return null;
            }
            // The stacks at the time the gash lands, before this swing adds to them.
            int stacks = GetStacks(target);
            HitPlan plan = new HitPlan { Attacker = hit.m_attacker, Previous = stacks };
            RuptureMark mark = TakeMark(target, hit.m_attacker);
            // A rupture needs a mark from the same attacker, younger than the window, and live
            // stacks. The mark is taken even when the other checks fail, so one swing can rupture
            // at most once.
            if (mark != null && Time.time - mark.Time < RuptureMarkSeconds && stacks > 0)
            {
                plan.Rupture = true;
                plan.Stacks = stacks;
                plan.CloudPoison = mark.CloudPoison;
                s_poisonMode = PoisonMode.Skip;
            }
            else
            {
                // Stacks cap at fifteen; a gash at the cap refreshes the expiry without adding a
                // stack.
                plan.Stacks = Mathf.Min(stacks + 1, MaxStacks);
                s_poisonMode = PoisonMode.Add;
                int extra = Mathf.Max(0, plan.Stacks - FullStacks);
                // Up to three stacks add one pool each; every stack past three scales those three
                // pools by the configured percent. With 20 percent at six stacks that is 3 * (1 +
                // 3 * 0.2) = 4.8 pools.
                s_addPools = Mathf.Min(plan.Stacks, FullStacks) *
                    (1f + extra * Plugin.BaneExtraDotPercent.Value / 100f);
            }
            return plan;
        }

        // Checks both hands from the attacker's ZDO, so it works for remote wielders too.
        private static bool HoldsBane(Player attacker)
        {
            ZNetView nview = attacker.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || ObjectDB.instance == null)
            {
                return false;
            }
            ZDO zdo = nview.GetZDO();
            return IsBanePrefab(zdo.GetInt(ZDOVars.s_rightItem, 0)) ||
                   IsBanePrefab(zdo.GetInt(ZDOVars.s_leftItem, 0));
        }

        private static bool IsBanePrefab(int hash)
        {
            if (hash == 0)
            {
                return false;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && IsBane(drop.m_itemData);
        }

        // Called once the hit has been applied: ruptures, or stores the new stacks and
        // announces each milestone of three stacks to everybody.
        internal static void FinishHit(Character target, ZNetView nview, HitPlan plan)
        {
            s_poisonMode = PoisonMode.Vanilla;
            if (plan == null || target == null || !nview.IsValid())
            {
                return;
            }
            if (plan.Rupture)
            {
                Rupture(target, nview, plan);
                return;
            }
            SetStacks(nview, plan.Stacks, StacksUntil());
            // No milestone is announced for a target this hit has killed.
            if (target.GetHealth() > 0f)
            {
                // Each multiple of three crossed by this hit is announced once. The loop lets a
                // single hit cross several multiples, since Previous is compared against each
                // size.
                for (int size = FullStacks; size <= MaxStacks; size += FullStacks)
                {
                    if (plan.Stacks >= size && plan.Previous < size)
                    {
                        nview.InvokeRPC(ZNetView.Everybody, MilestoneRpc, size);
                    }
                }
            }
            if (Plugin.LogBane.Value)
            {
                Plugin.Log.LogInfo($"Jotun Bane: {target.m_name} at {plan.Stacks} stack(s)");
            }
        }

        // Returns whether the vanilla poison handling should go on. A rupture skips it; a
        // stacking gash sets the poison to its pools of the hit's poison itself.
        internal static bool AddPoison(Character target, SEMan seman, float damage, short variant)
        {
            // The mode is read and cleared at once, so it governs only the first poison
            // application after PlanHit. A later application in the same hit falls back to
            // vanilla.
            PoisonMode mode = s_poisonMode;
            s_poisonMode = PoisonMode.Vanilla;
            if (mode == PoisonMode.Skip)
            {
                return false;
            }
            if (mode != PoisonMode.Add || damage <= 0f)
            {
                return true;
            }
            SE_Poison poison = seman.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            if (poison == null)
            {
                poison = seman.AddStatusEffect(SEMan.s_statusEffectPoison, false, 0, 0f, variant) as SE_Poison;
            }
            if (poison == null)
            {
                return true;
            }
            float left = DamageLeft(poison);
            float pool = s_addPools * damage;
            // A weaker pool only replaces the running poison when that one is fresh.
            if (pool < left && poison.GetRemaningTime() != PoisonSeconds)
            {
                return false;
            }
            SetPoison(poison, pool);
            return false;
        }

        // The given pool drains over the poison's lifetime in even ticks.
        private static void SetPoison(SE_Poison poison, float total)
        {
            DamageLeft(poison) = total;
            poison.m_ttl = PoisonSeconds;
            // Even ticks over the lifetime: with a 1 s damage interval that is 8 ticks, so a pool
            // of 120 deals 15 per tick. An interval above eight seconds still gives one tick
            // holding the whole pool.
            int ticks = Mathf.Max(1, (int)(PoisonSeconds / poison.m_damageInterval));
            DamagePerHit(poison) = total / ticks;
            poison.ResetTime();
        }

        private static long StacksUntil()
        {
            return NowMs() + (long)(StackSeconds * 1000f);
        }

        // Characters ruptured since the last Update, kept out of the rot cloud.
        private static readonly HashSet<Character> s_popped = new HashSet<Character>();
        private static readonly List<RuptureMark> s_marks = new List<RuptureMark>();

        // Rot clouds run on the next Update, after the rupture's hit.
        private static readonly List<PendingCloud> s_pendingClouds = new List<PendingCloud>();

        private class PendingCloud
        {
            internal Vector3 Center;
            internal HitPlan Plan;
            internal float Radius;
            internal int StacksEach;
        }

        private static void Rupture(Character target, ZNetView nview, HitPlan plan)
        {
            Vector3 at = target.GetCenterPoint();
            // Stacks are cleared before any damage is dealt. A hit that lands during the rupture's
            // own damage then finds no stacks to burst.
            SetStacks(nview, 0, 0L);
            // A popped target stays out of the cloud its own rupture makes, until Update clears
            // the set.
            s_popped.Add(target);
            bool full = plan.Stacks >= FullStacks;

            SE_Poison poison = target.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            float poolLeft = poison != null ? DamageLeft(poison) : 0f;
            float burst = poolLeft * Plugin.BanePoisonMultiplier.Value;
            if (poison != null)
            {
                // The remaining pool is taken out of the poison effect and dealt at once as the
                // burst. Removing the effect keeps those same points from also ticking.
                target.GetSEMan().RemoveStatusEffect(poison, true);
            }
            if (burst > 0f)
            {
                HitData poisonHit = new HitData();
                poisonHit.m_point = at;
                poisonHit.m_hitType = HitData.HitType.Poisoned;
                poisonHit.m_attacker = plan.Attacker;
                poisonHit.m_damage.m_poison = burst;
                target.ApplyDamage(poisonHit, true, false, HitData.DamageModifier.Normal);
            }
            // Growth counts only stacks past three: with 10 percent, nine stacks give 1.6, so
            // blunt is the per-stack value * 9 * 1.6.
            float growth = 1f + Mathf.Max(0, plan.Stacks - FullStacks) *
                Plugin.BaneRuptureGrowthPercent.Value / 100f;
            float blunt = Plugin.BaneBluntPerStack.Value * plan.Stacks * growth;
            float extraPoison = Plugin.BaneExtraPoison.Value * plan.Stacks * growth;
            if (blunt > 0f || extraPoison > 0f)
            {
                HitData hit = new HitData();
                hit.m_point = at;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_attacker = plan.Attacker;
                hit.m_skill = Skills.SkillType.Axes;
                hit.m_damage.m_blunt = blunt;
                hit.m_damage.m_poison = extraPoison;
                // Resistances are applied here and the resulting modifier is passed on. The burst
                // hit above passes Normal instead.
                hit.ApplyResistance(target.GetDamageModifiers(null), out HitData.DamageModifier modifier);
                target.ApplyDamage(hit, true, true, modifier);
            }
            // Effects and tallies run on every client through the burst RPC. The damage is dealt
            // only here, on the victim's owner.
            nview.InvokeRPC(ZNetView.Everybody, BurstRpc, at, plan.Stacks, plan.Attacker);
            float radius = CloudRadius(plan.Stacks);
            if (Plugin.LogBane.Value)
            {
                Plugin.Log.LogInfo($"Jotun Bane: ruptured {target.m_name} at {plan.Stacks} stack(s): " +
                    $"{burst:0} poison, {extraPoison:0} extra poison, {blunt:0} blunt before resistance" +
                    (full ? $", rot cloud {radius:0.#} m" : ""));
            }
            if (full)
            {
                s_pendingClouds.Add(new PendingCloud
                {
                    Center = at,
                    Plan = plan,
                    Radius = radius,
                    StacksEach = CloudStacks(plan.Stacks),
                });
            }
        }

        /// <summary>
        /// Each victim takes one cloud hit per three stacks, and always at least one: 3 stacks give
        /// 1, 14 give 4, 15 give 5.
        /// </summary>
        internal static int CloudStacks(int stacks)
        {
            return Mathf.Max(1, stacks / FullStacks);
        }

        // Every stack past three widens the cloud by the configured step.
        internal static float CloudRadius(int stacks)
        {
            return Plugin.BaneCloudRadius.Value +
                Mathf.Max(0, stacks - FullStacks) * Plugin.BaneCloudRadiusPerExtra.Value;
        }

        // Hits every enemy of the attacker in range with as many poison hits as the cloud
        // carries stacks. These hits cannot mark a rupture.
        private static void RotCloud(Vector3 center, HitPlan plan, float radius, int stacksEach)
        {
            if (plan.CloudPoison <= 0f)
            {
                return;
            }
            GameObject attackerObject = ZNetScene.instance?.FindInstance(plan.Attacker);
            Character attacker = attackerObject != null ? attackerObject.GetComponent<Character>() : null;
            if (attacker == null)
            {
                return;
            }
            // The victims are gathered before any damage is dealt. The hits can kill characters or
            // change the character list while the loop runs.
            List<Character> held = new List<Character>();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || s_popped.Contains(character) || character.IsDead() ||
                    character.IsPlayer() || !BaseAI.IsEnemy(attacker, character))
                {
                    continue;
                }
                if (Vector3.Distance(center, character.GetCenterPoint()) > radius + character.GetRadius())
                {
                    continue;
                }
                held.Add(character);
            }
            // While this flag is set, OnDamage ignores the cloud's hits, so they cannot mark a new
            // rupture. The finally block resets it even if a hit throws.
            s_inCloud = true;
            try
            {
                foreach (Character character in held)
                {
                    Vector3 at = character.GetCenterPoint();
                    for (int i = 0; i < stacksEach; i++)
                    {
                        HitData poisonHit = new HitData();
                        poisonHit.m_point = at;
                        poisonHit.m_dir = (at - center).normalized;
                        poisonHit.m_hitType = HitData.HitType.PlayerHit;
                        poisonHit.m_skill = Skills.SkillType.Axes;
                        poisonHit.m_attacker = plan.Attacker;
                        poisonHit.m_damage.m_poison = plan.CloudPoison;
                        character.Damage(poisonHit);
                    }
                }
            }
            finally
            {
                s_inCloud = false;
            }
        }

        private static void SetStacks(ZNetView nview, int stacks, long until)
        {
            ZDO zdo = nview.GetZDO();
            zdo.Set(StacksKey, stacks);
            zdo.Set(StacksUntilKey, until);
        }

        private static long NowMs()
        {
            return (long)(ZNet.instance.GetTimeSeconds() * 1000d);
        }

        private sealed class PendingBurst
        {
            internal Vector3 At;
            internal int Stacks;
            internal ZDOID Attacker;
        }

        // Bursts received by RPC, played on the next Update.
        private static readonly List<PendingBurst> s_pendingBursts = new List<PendingBurst>();

        internal static void Update()
        {
            if (s_marks.Count > 0)
            {
                // Marks expire by this window or when their target is destroyed, so a mark never
                // outlives the window by more than one Update.
                s_marks.RemoveAll(mark => mark.Target == null || Time.time - mark.Time > RuptureMarkSeconds);
            }

            if (s_pendingClouds.Count > 0)
            {
                // The list is copied and cleared before the clouds run. A rupture caused during
                // this loop then queues a cloud for the next Update instead of changing the list
                // being looped over.
                List<PendingCloud> clouds = new List<PendingCloud>(s_pendingClouds);
                s_pendingClouds.Clear();
                foreach (PendingCloud cloud in clouds)
                {
                    RotCloud(cloud.Center, cloud.Plan, cloud.Radius, cloud.StacksEach);
                }
            }
            // The popped set is cleared after the clouds, so a target stays excluded only from
            // clouds queued in the same frame as its rupture.
            s_popped.Clear();

            if (s_pendingBursts.Count > 0)
            {
                List<PendingBurst> bursts = new List<PendingBurst>(s_pendingBursts);
                s_pendingBursts.Clear();
                SpawnBursts(bursts);
            }
            RotCloudVisual.Update();
            StackCues.Update();
        }

        private static void OnBurst(Vector3 at, int stacks, ZDOID attacker)
        {
            s_pendingBursts.Add(new PendingBurst { At = at, Stacks = stacks, Attacker = attacker });
        }

        // Bursts of the same frame share one pop sound, that of the biggest.
        private static void SpawnBursts(List<PendingBurst> bursts)
        {
            // Callers only pass lists that are not empty.
            PendingBurst biggest = bursts[0];
            ZDOID local = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            foreach (PendingBurst burst in bursts)
            {
                if (burst.Stacks > biggest.Stacks)
                {
                    biggest = burst;
                }
                // Everyone sees the rupture; the tally is the local player's own work.
                if (local != ZDOID.None && burst.Attacker == local)
                {
                    Ruptures++;
                    // Only ruptures at three stacks or more count as full.
                    if (burst.Stacks >= FullStacks)
                    {
                        FullRuptures++;
                    }
                    BiggestRupture = Mathf.Max(BiggestRupture, burst.Stacks);
                }
            }
            ModSounds.PlayPop(biggest.At, biggest.Stacks);
            if (Plugin.LogBane.Value)
            {
                Plugin.Log.LogInfo($"Jotun Bane: pop sound for {biggest.Stacks} stack(s), " +
                    $"{bursts.Count} pop(s) at once");
            }
            foreach (PendingBurst burst in bursts)
            {
                if (burst.Stacks >= FullStacks)
                {
                    // The visual's last argument runs from 0 at three stacks to 1 at fifteen.
                    RotCloudVisual.Spawn(burst.At, CloudRadius(burst.Stacks),
                        Mathf.InverseLerp(FullStacks, MaxStacks, burst.Stacks));
                }
            }
        }

        internal enum PoisonMode
        {
            Vanilla,
            Add,
            Skip,
        }
    }
}
