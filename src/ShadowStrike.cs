/*
 * Runs the strike weapon's shadow strike for the local player, from arming to tallying the stab.
 * TryArm checks the cooldown, picks an enemy under the crosshair and finds a free spot behind it.
 * OnAttackStarted charges eitr, starts the cooldown and hands the spot to Glide. OnAttackUpdate
 * changes the windup animation speed according to whether the glide is still active.
 * BeforeAttackTrigger ends the glide, chases a target that moved on, faces it and widens the
 * swing; OnDamage and AfterAttackTrigger then record whether the target was hit. Static fields
 * carry the attack and target between these hooks, so they must run in this order, one attack at a
 * time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    internal static class ShadowStrike
    {
        private const string KnifeName = "$item_knife_skollandhati";

        private const string SmokePrefab = "vfx_odin_despawn";
        private const string ArrivalSound = "sfx_perfect_dodge";

        /// <summary>
        /// Radius of the sphere cast in FindTarget. A 0.5 m thick cast still catches aim that just
        /// misses a body.
        /// </summary>
        private const float AimAssistRadius = 0.5f;
        /// <summary>
        /// Cone limit for the fallback search. An enemy whose centre is 6° or more off the camera's
        /// forward direction is never picked.
        /// </summary>
        private const float AimConeDegrees = 6f;
        /// <summary>
        /// Animation speeds set by OnAttackUpdate. At 0.25 the windup stretches while Glide is
        /// active; once the glide ends, 10 rushes through the rest so the stab follows the arrival.
        /// </summary>
        private const float WindupHoldSpeed = 0.25f;
        private const float WindupArrivalSpeed = 10f;
        /// <summary>
        /// Within 0.6 s of the last counted fizzle, TryArm still fails but counts and logs nothing.
        /// </summary>
        private const float FizzleInterval = 0.6f;

        /// <summary>
        /// The spot's distance from the target's pivot is target radius + player radius + 0.5 m.
        /// For example, 0.6 + 0.4 + 0.5 = 1.5 m.
        /// </summary>
        private const float BehindGap = 0.5f;
        /// <summary>
        /// Height limits for a ground spot, using rise = target height − ground height. The first
        /// pass accepts ground at most 0.4 m below the target and the second at most 1.5 m below;
        /// either pass accepts ground up to 1.5 m above. For example, a target at y 10 with ground
        /// at 9.2 gives rise 0.8, which the first pass rejects and the second accepts.
        /// </summary>
        private const float MaxHeightDifference = 1.5f;
        private const float PreferredMaxUphill = 0.4f;
        private const float MaxGroundSlope = 50f;

        /// <summary>
        /// ShapeSwing sets the reach to the eye-to-surface distance plus 0.6 m, capped at 5 m.
        /// CatchUpGap is the distance beyond which the stab chases the target.
        /// </summary>
        private const float SwingReachMargin = 0.6f;
        private const float MaxSwingReach = 5f;
        private const float CatchUpGap = 1.8f;

        /// <summary>
        /// Yaw offsets in degrees from straight behind, tried in order: the centre first, then
        /// alternating sides at wider angles. The first free spot is therefore the one most
        /// directly behind.
        /// </summary>
        private static readonly float[] SpotAngles = { 0f, 35f, -35f, 70f, -70f };
        /// <summary>
        /// Comma-joined names of other creatures struck during the current stab, used in the miss
        /// log and cleared at each strike start.
        /// </summary>
        private static string s_otherVictims = "";
        /// <summary>
        /// Shared buffers for the non-alloc physics queries. Results beyond 32 are dropped, and
        /// each query overwrites the previous one's results.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[32];
        private static readonly Collider[] s_overlaps = new Collider[32];
        /// <summary>
        /// Ref accessor for Character's private m_maxAirAltitude; Teleport assigns through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// Session tallies. This class only ever increments them.
        /// </summary>
        internal static int Strikes;
        internal static int Fizzles;
        internal static int Hits;
        internal static int Misses;

        /// <summary>
        /// s_activeAttack lasts from attack start to OnAttackStop and gates movement suppression.
        /// s_pendingAttack lasts only until the trigger and marks the windup.
        /// </summary>
        private static Attack s_activeAttack;
        private static Attack s_pendingAttack;
        private static Character s_pendingTarget;
        private static float s_pressTime;
        private static Vector3 s_armedSpot;
        /// <summary>
        /// Time.time before which TryArm fizzles; set at each strike start from the configured
        /// cooldown.
        /// </summary>
        private static float s_readyTime;
        private static float s_nextFizzleTime;
        /// <summary>
        /// Set at the stab, read by OnDamage and cleared by AfterAttackTrigger. s_strikeLanded
        /// turns true when the target itself takes the local player's damage.
        /// </summary>
        private static Character s_strikeTarget;
        private static bool s_strikeLanded;

        private static int s_solidMask;
        private static int s_characterMask;

        private const float LocalEffectLifetime = 8f;

        private static void InitMasks()
        {
            // The solid mask also serves as the built flag: zero means the masks have not been
            // built yet.
            if (s_solidMask != 0)
            {
                return;
            }
            s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
            s_characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
        }

        /// <summary>
        /// A null weapon gives a null name, which never equals the constant, so an empty hand is
        /// never the strike weapon.
        /// </summary>
        internal static bool IsStrikeWeapon(ItemDrop.ItemData weapon) =>
            weapon?.m_shared.m_name == KnifeName;

        internal static bool HasEitrForStrike(Player player)
        {
            int cost = Plugin.StrikeEitrCost.Value;
            // A configured cost of 0 or less always passes. Otherwise the player needs a nonzero
            // eitr pool, and the check is made against cost + 0.1; for example, cost 20 checks
            // HaveEitr(20.1).
            return cost <= 0 || (player.GetMaxEitr() > 0f && player.HaveEitr(cost + 0.1f));
        }

        /// <summary>
        /// Arm the shadow hop: when there is a target and a valid spot behind it, the swing can start.
        /// </summary>
        internal static Character TryArm(Player player)
        {
            // The cooldown is checked first, so a press during cooldown does no physics queries.
            if (Time.time < s_readyTime)
            {
                return Fizzle(player, "on cooldown");
            }
            Character target = FindTarget(player);
            if (target == null)
            {
                return Fizzle(player, "no target");
            }
            // On success the spot is stored in s_armedSpot for OnAttackStarted. On failure the out
            // parameter sets it to zero, overwriting any earlier spot.
            if (!TryFindSpotBehind(player, target, out s_armedSpot, out _))
            {
                return Fizzle(player, "no safe spot behind " + target.m_name);
            }
            return target;
        }

        /// <summary>
        /// Expects a successful TryArm just before, because the glide ends at the spot that call
        /// stored. Eitr is charged here rather than at arming, so a fizzle costs nothing.
        /// </summary>
        internal static void OnAttackStarted(Player player, Attack attack, Character target)
        {
            s_activeAttack = attack;
            s_pendingAttack = attack;
            s_pendingTarget = target;
            s_pressTime = Time.time;
            s_readyTime = Time.time + Plugin.StrikeCooldownSeconds.Value;
            player.UseEitr(Plugin.StrikeEitrCost.Value);
            // Cleared so that the miss log lists only creatures struck during this strike.
            s_otherVictims = "";
            Strikes++;
            Glide.Begin(player, target, s_armedSpot);
            if (Plugin.LogStrikes.Value)
            {
                Plugin.Log.LogInfo($"Shadow Strike behind {target.m_name}, height difference {target.transform.position.y - s_armedSpot.y:0.0} m");
            }
        }

        internal static void OnAttackUpdate(Attack attack, ZSyncAnimation zanim)
        {
            // Acts only while the armed attack waits for its trigger. Once BeforeAttackTrigger
            // clears s_pendingAttack, the speed is left at 1.
            if (ReferenceEquals(attack, s_pendingAttack) && zanim != null)
            {
                zanim.SetSpeed(Glide.Active ? WindupHoldSpeed : WindupArrivalSpeed);
            }
        }

        /// <summary>
        /// The stab begins: the glide ends, the player catches up with a target that walked on
        /// during the windup and faces it, and the swing's reach is fitted to the target.
        /// </summary>
        internal static void BeforeAttackTrigger(Attack attack, ZSyncAnimation zanim)
        {
            if (!ReferenceEquals(attack, s_pendingAttack))
            {
                return;
            }
            Character target = s_pendingTarget;
            // Cleared first, so OnAttackUpdate stops changing the speed and a second trigger from
            // the same attack returns at the guard.
            s_pendingAttack = null;
            s_pendingTarget = null;
            zanim?.SetSpeed(1f);

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Finishing the glide places the player behind the target's current position, and
            // CatchUp measures from there.
            Glide.Finish(player);
            // A target that died during the windup gets no chase, and s_strikeTarget stays unset,
            // so AfterAttackTrigger tallies nothing.
            if (target == null || target.IsDead())
            {
                return;
            }
            CatchUp(player, target);
            FaceTarget(player, target);
            ShapeSwing(attack, player, target);
            s_strikeTarget = target;
            s_strikeLanded = false;
        }

        /// <summary>
        /// A target more than 1.8 m away at the stab is chased: a new spot behind it is found
        /// with the same rules as the original hop.
        /// </summary>
        private static void CatchUp(Player player, Character target)
        {
            CapsuleCollider body = target.GetCollider();
            Vector3 eye = player.GetCenterPoint();
            // Measured to the nearest point on the target's capsule, so a wide creature counts
            // from its surface. Without a collider, the target's centre point is used.
            Vector3 edge = body != null ? body.ClosestPoint(eye) : target.GetCenterPoint();
            if (Vector3.Distance(eye, edge) <= CatchUpGap)
            {
                return;
            }
            // If no spot is free, the player stays where the glide left them and ShapeSwing
            // lengthens the reach instead.
            if (!TryFindSpotBehind(player, target, out Vector3 spot, out _))
            {
                return;
            }
            Teleport(player, spot, target);
            if (Plugin.LogStrikes.Value)
            {
                Plugin.Log.LogInfo("Caught up with " + target.m_name + " before the stab");
            }
        }

        private static void ShapeSwing(Attack attack, Player player, Character target)
        {
            attack.m_hitTerrain = false;
            attack.m_maxYAngle = 90f;
            CapsuleCollider body = target.GetCollider();
            Vector3 eye = player.GetCenterPoint();
            Vector3 edge = body != null ? body.ClosestPoint(eye) : target.GetCenterPoint();
            float reach = Vector3.Distance(eye, edge) + SwingReachMargin;
            // Example: with the eye 2.5 m from the surface, the reach becomes 3.1 m if the
            // weapon's own range is 2; at 4.8 m from the surface it would be capped at 5. The
            // weapon's own range is the lower bound, so the reach never shrinks.
            attack.m_attackRange = Mathf.Clamp(reach, attack.m_attackRange, MaxSwingReach);
        }

        internal static void AfterAttackTrigger()
        {
            Character target = s_strikeTarget;
            if (target == null)
            {
                return;
            }
            // Cleared on entry, so each armed stab is tallied at most once.
            s_strikeTarget = null;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (s_strikeLanded)
            {
                Hits++;
            }
            else
            {
                Misses++;
            }
            if (Plugin.LogStrikes.Value)
            {
                // Pivot distance minus the target's radius, a rough distance from its edge.
                float gap = Vector3.Distance(player.transform.position, target.transform.position) - target.GetRadius();
                string others = s_strikeLanded ? "" :
                    s_otherVictims.Length > 0 ? ", struck " + s_otherVictims + " instead" : ", struck no creature";
                Plugin.Log.LogInfo($"{(s_strikeLanded ? "Hit" : "MISSED")} {target.m_name} {Time.time - s_pressTime:0.00} s after the press, " +
                    $"{gap:0.0} m from its edge, height difference {target.transform.position.y - player.transform.position.y:0.0} m{others}");
            }
        }

        /// <summary>
        /// Damage dealt by the local player during a strike gets the configured backstab bonus
        /// where the game grants one. A hit on the target counts as landed; other creatures
        /// struck are noted for the log.
        /// </summary>
        internal static void OnDamage(Character victim, HitData hit)
        {
            // Only the local player's damage during a pending stab is touched; any other hit
            // passes unchanged.
            if (s_strikeTarget == null || hit.GetAttacker() != Player.m_localPlayer)
            {
                return;
            }
            if (hit.m_backstabBonus > 1f)
            {
                // The configured value replaces the game's bonus rather than multiplying it.
                hit.m_backstabBonus = Plugin.StrikeBackstabMultiplier.Value;
            }
            if (ReferenceEquals(victim, s_strikeTarget))
            {
                s_strikeLanded = true;
                return;
            }
            // Every non-target victim is appended, so a creature hit twice appears twice.
            s_otherVictims += (s_otherVictims.Length > 0 ? ", " : "") + victim.m_name;
        }

        internal static void OnAttackStop(Attack attack)
        {
            // Only the strike's own attack ends the glide. Glide.Finish returns early when the
            // glide has already ended, so reaching it after the trigger is harmless.
            if (!ReferenceEquals(attack, s_activeAttack))
            {
                return;
            }
            s_activeAttack = null;
            s_pendingAttack = null;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                Glide.Finish(player);
            }
        }

        /// <summary>
        /// True only for the local player, from attack start until the attack reports done or
        /// OnAttackStop clears it.
        /// </summary>
        internal static bool SuppressesMovement(Character character) =>
            s_activeAttack != null && ReferenceEquals(character, Player.m_localPlayer) && !s_activeAttack.IsDone();

        /// <summary>
        /// Always returns null, so TryArm can return the result directly. The throttle limits only
        /// counting and logging.
        /// </summary>
        private static Character Fizzle(Player player, string reason)
        {
            if (Time.time < s_nextFizzleTime)
            {
                return null;
            }
            s_nextFizzleTime = Time.time + FizzleInterval;
            Fizzles++;
            if (Plugin.LogStrikes.Value)
            {
                Plugin.Log.LogInfo("Fizzle: " + reason);
            }
            return null;
        }

        internal static void FaceTarget(Player player, Character target)
        {
            Vector3 toward = target.GetCenterPoint() - player.GetCenterPoint();
            Vector3 flat = new Vector3(toward.x, 0f, toward.z);
            // A horizontal offset under 1 cm, with one body almost directly above the other,
            // leaves the facing unchanged.
            if (flat.sqrMagnitude < 1e-4f)
            {
                return;
            }
            // The yaw comes from the flattened direction so the body stays upright, while the look
            // direction gets the full vector, pitch included.
            Quaternion rotation = Quaternion.LookRotation(flat);
            player.transform.rotation = rotation;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.rotation = rotation;
            }
            player.SetLookDir(toward, 0f);
        }

        /// <summary>
        /// Strikes where the player is looking: the first enemy along a thin cast straight ahead,
        /// else the enemy closest to the crosshair within a narrow cone and in plain sight.
        /// </summary>
        private static Character FindTarget(Player player)
        {
            GameCamera camera = GameCamera.instance;
            if (camera == null)
            {
                return null;
            }
            InitMasks();
            float range = Plugin.StrikeRangeMeters.Value;
            Vector3 origin = camera.transform.position;
            Vector3 direction = camera.transform.forward;
            // The cast length covers the camera-to-eye offset, the strike range and 2 m of slack.
            // A solid hit shortens it, so the sphere cast cannot find enemies behind a wall.
            float distance = Vector3.Distance(origin, player.GetEyePoint()) + range + 2f;
            if (Physics.Raycast(origin, direction, out RaycastHit wall, distance, s_solidMask, QueryTriggerInteraction.Ignore))
            {
                distance = wall.distance;
            }

            int hitCount = Physics.SphereCastNonAlloc(origin, AimAssistRadius, direction, s_hits, distance, s_characterMask, QueryTriggerInteraction.Ignore);
            // The order of non-alloc results is not guaranteed, so they are sorted to take the
            // nearest valid enemy along the cast.
            Array.Sort(s_hits, 0, hitCount, HitDistanceComparer.Instance);
            for (int i = 0; i < hitCount; i++)
            {
                Character character = s_hits[i].collider.GetComponentInParent<Character>();
                if (IsValidTarget(player, character, range))
                {
                    return character;
                }
            }
            Character best = null;
            float bestAngle = AimConeDegrees;
            // Fallback search: the smallest angle under 6° wins. The linecast runs only for
            // candidates tighter than the current best and rejects any with a solid between the
            // camera and their centre.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!IsValidTarget(player, character, range))
                {
                    continue;
                }
                Vector3 point = character.GetCenterPoint();
                float angle = Vector3.Angle(direction, point - origin);
                if (angle >= bestAngle || Physics.Linecast(origin, point, s_solidMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                best = character;
                bestAngle = angle;
            }
            if (best == null && Plugin.LogStrikes.Value)
            {
                LogNearestMiss(player, origin, direction);
            }
            return best;
        }

        /// <summary>
        /// Explains a "no target" fizzle: the nearest enemy within 30° of the crosshair,
        /// how far off it is, and whether a wall stands between.
        /// </summary>
        private static void LogNearestMiss(Player player, Vector3 origin, Vector3 direction)
        {
            Character nearest = null;
            float nearestAngle = 30f;
            foreach (Character character in Character.GetAllCharacters())
            {
                // Unlike FindTarget, this search ignores range and walls, so it can name an enemy
                // that was out of reach.
                if (ReferenceEquals(character, player) || character.IsDead() || !BaseAI.IsEnemy(player, character))
                {
                    continue;
                }
                float angle = Vector3.Angle(direction, character.GetCenterPoint() - origin);
                if (angle < nearestAngle)
                {
                    nearest = character;
                    nearestAngle = angle;
                }
            }
            if (nearest == null)
            {
                Plugin.Log.LogInfo("No target: no enemy within 30° of the crosshair");
                return;
            }
            float gap = Vector3.Distance(player.transform.position, nearest.transform.position) - nearest.GetRadius();
            bool occluded = Physics.Linecast(origin, nearest.GetCenterPoint(), s_solidMask, QueryTriggerInteraction.Ignore);
            Plugin.Log.LogInfo($"No target: nearest enemy {nearest.m_name} {nearestAngle:0.0}° off the crosshair, {gap:0.0} m away{(occluded ? ", behind cover" : "")}");
        }

        private static bool IsValidTarget(Player player, Character character, float range)
        {
            // Range runs pivot to pivot and is extended by the target's radius, so a range of 10
            // with radius 2 allows 12 m.
            return character != null && !ReferenceEquals(character, player) && !character.IsDead() &&
                BaseAI.IsEnemy(player, character) &&
                Vector3.Distance(player.transform.position, character.transform.position) <= range + character.GetRadius();
        }

        /// <summary>
        /// Looks for a free spot behind the target, trying angles to either side. A flying target
        /// gets a spot at its own height, a grounded one a spot on walkable ground, preferring
        /// spots close to the target's height.
        /// </summary>
        internal static bool TryFindSpotBehind(Player player, Character target, out Vector3 spot, out Vector3 facing)
        {
            InitMasks();
            spot = facing = Vector3.zero;
            Vector3 targetPos = target.transform.position;
            // Behind means opposite the target's flattened facing. If that is near zero, the spot
            // is placed on the far side of the target along the player-to-target direction.
            Vector3 away = -target.transform.forward;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = targetPos - player.transform.position;
                away.y = 0f;
            }
            away.Normalize();

            CapsuleCollider body = player.GetCollider();
            // Defaults of 0.4 m radius and 1.85 m height apply when the player has no capsule.
            float radius = body != null ? body.radius : 0.4f;
            float height = body != null ? body.height : 1.85f;
            float gap = target.GetRadius() + radius + BehindGap;
            Vector3 head = target.GetCenterPoint();

            if (target.IsFlying())
            {
                foreach (float angle in SpotAngles)
                {
                    Vector3 candidate = targetPos + Quaternion.Euler(0f, angle, 0f) * away * gap;
                    // For a flying target no ground is needed. The feet go 0.55 of the player's
                    // height below the target's centre, 1.02 m for a 1.85 m body, so the player's
                    // middle sits near the target's.
                    candidate.y = head.y - height * 0.55f;
                    // Sight from the target's centre to 1 m above the candidate's feet rules out
                    // spots behind walls or inside geometry.
                    if (Physics.Linecast(head, candidate + Vector3.up, s_solidMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    if (IsBodyBlocked(player, target, candidate, radius, height))
                    {
                        continue;
                    }
                    spot = candidate;
                    facing = targetPos - candidate;
                    facing.y = 0f;
                    facing.Normalize();
                    return true;
                }
                return false;
            }

            // Both passes try the same angles. A spot within the tighter height limit at a wide
            // angle therefore beats a lower spot straight behind.
            for (int pass = 0; pass < 2; pass++)
            {
                bool strict = pass == 0;
                float maxUphill = strict ? PreferredMaxUphill : MaxHeightDifference;
                foreach (float angle in SpotAngles)
                {
                    // The probe starts 2 m above the target's height and casts 3.5 m down, so it
                    // finds ground from 2 m above to 1.5 m below the target.
                    Vector3 probe = targetPos + Quaternion.Euler(0f, angle, 0f) * away * gap + Vector3.up * 2f;
                    if (!Physics.Raycast(probe, Vector3.down, out RaycastHit ground, 3.5f, s_solidMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    float rise = targetPos.y - ground.point.y;
                    if (rise > maxUphill || -rise > MaxHeightDifference)
                    {
                        continue;
                    }
                    if (Vector3.Angle(ground.normal, Vector3.up) > MaxGroundSlope)
                    {
                        continue;
                    }
                    // Lifted 5 cm so the feet do not start inside the ground.
                    Vector3 candidate = ground.point + Vector3.up * 0.05f;
                    if (Physics.Linecast(head, candidate + Vector3.up, s_solidMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    if (IsBodyBlocked(player, target, candidate, radius, height))
                    {
                        continue;
                    }
                    spot = candidate;
                    facing = targetPos - candidate;
                    facing.y = 0f;
                    facing.Normalize();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests the standing body as a capsule whose bottom centre is radius + 5 cm above the
        /// feet: with a 0.4 m radius and 1.85 m height, that is 0.45 m to 1.45 m. Any solid
        /// collider blocks, as does any character other than the player and the target.
        /// </summary>
        private static bool IsBodyBlocked(Player player, Character target, Vector3 feet, float radius, float height)
        {
            Vector3 bottom = feet + Vector3.up * (radius + 0.05f);
            Vector3 top = feet + Vector3.up * Mathf.Max(radius + 0.05f, height - radius);
            int count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, s_overlaps, s_solidMask | s_characterMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Character occupant = s_overlaps[i].GetComponentInParent<Character>();
                if (occupant == null || (!ReferenceEquals(occupant, player) && !ReferenceEquals(occupant, target)))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Teleport(Player player, Vector3 spot, Character target)
        {
            // The transform and rigidbody are both moved, and velocity is zeroed so no leftover
            // speed carries the player past the spot.
            player.transform.position = spot;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = spot;
                body.linearVelocity = Vector3.zero;
            }
            // The arrival altitude, not the take-off height, is what the game punishes
            MaxAirAltitude(player) = spot.y;
            FaceTarget(player, target);
        }

        /// <summary>
        /// Plays the perfect-dodge sound at a spot, on this client only.
        /// </summary>
        internal static void PlayArrivalSound(Vector3 position) => SpawnLocal(ArrivalSound, position);

        internal static void SpawnSmoke(Vector3 position, float scale) => SpawnScaled(SmokePrefab, position, scale);

        internal static GameObject SpawnScaled(string name, Vector3 position, float scale)
        {
            GameObject instance = SpawnLocal(name, position);
            // A scale of about 1 leaves the instance as spawned; the particle and scale changes
            // happen only when resizing.
            if (instance == null || Mathf.Approximately(scale, 1f))
            {
                return instance;
            }
            // Hierarchy scaling lets the particles follow the instance's scale
            foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.MainModule main = particles.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            instance.transform.localScale = Vector3.one * scale;
            return instance;
        }

        /// <summary>
        /// Instantiates a prefab on this client only, so the effect is neither persisted
        /// nor sent to other players, and destroys it after a few seconds.
        /// </summary>
        internal static GameObject SpawnLocal(string name, Vector3 position)
        {
            // A missing scene or prefab logs a warning and returns null, which SpawnScaled passes
            // through unchanged.
            GameObject prefab = ZNetScene.instance?.GetPrefab(name);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Prefab " + name + " not found (game update?).");
                return null;
            }
            return SpawnLocal(prefab, position);
        }

        internal static GameObject SpawnLocal(GameObject prefab, Vector3 position)
        {
            // The flag is raised only around Instantiate and reset in finally, so a throwing
            // Instantiate cannot leave it set for later spawns.
            ZNetView.m_forceDisableInit = true;
            GameObject instance;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            UnityEngine.Object.Destroy(instance, LocalEffectLifetime);
            return instance;
        }

        /// <summary>
        /// Sorts hits nearest first for Array.Sort. One shared instance avoids an allocation per
        /// cast.
        /// </summary>
        private class HitDistanceComparer : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);

            internal static readonly HitDistanceComparer Instance = new HitDistanceComparer();
        }
    }
}
