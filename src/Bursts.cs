/*
 * Turns a hit into a networked ghost burst. Send broadcasts an RPC to every peer, including the
 * sender, and OnBurst on each peer spawns an afterimage, plays a charge sound and queues the burst
 * for delay seconds later. GhostBursts.Update must run every frame: it fires due bursts through
 * Show and also drives FrostShockwave.Update. Show spawns a frost shockwave, a sound and the frost
 * arrow's hit effects scaled up with their smoke hidden. Bursts that follow within half a second
 * of the previous one play at reduced strength. FrostShockwave builds a fading point light plus
 * two one-shot particle puffs, a flat ring and a rising dome.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    internal static class GhostBursts
    {
        private const string BurstRpc = "EnhancedVanillaWeapons_GhostBurst";
        private const string FrostProjectile = "bow_projectile_frost";
        private const string FallbackBurst = "vfx_frostarrow_hit";
        private const float BurstSparkleScale = 1.8f;
        private const float GhostAlpha = 0.14f;
        private const float GhostFadeSeconds = 0.15f;

        /// <summary>
        /// Must run once per player's ZNetView before any Send targets it. The lambda captures the
        /// player and ignores the sender id.
        /// </summary>
        internal static void Register(Player player, ZNetView nview)
        {
            nview.Register<float, Vector3>(BurstRpc, (long sender, float delay, Vector3 center) => OnBurst(player, delay, center));
        }

        internal static void Send(Player player, float delay, Vector3 center)
        {
            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // ZNetView.Everybody includes the local peer, so the sender also runs OnBurst
                // through this RPC.
                nview.InvokeRPC(ZNetView.Everybody, BurstRpc, delay, center);
            }
        }

        private static void OnBurst(Player player, float delay, Vector3 center)
        {
            if (player == null)
            {
                return;
            }
            // The same delay is used as the ghost's hold, so the ghost brightens until the burst
            // fires and then fades over 0.15s.
            Afterimages.Spawn(player, GhostAlpha, delay, GhostFadeSeconds);
            ModSounds.PlayGhostCharge(center, delay);
            s_pending.Add(new Pending { Time = Time.time + delay, Center = center });
        }

        private class Pending
        {
            internal float Time;
            internal Vector3 Center;
        }

        private static readonly List<Pending> s_pending = new List<Pending>();
        /// <summary>
        /// Starts far in the past so the first burst always plays at full strength.
        /// </summary>
        private static float s_lastShow = -10f;
        private const float CrowdSeconds = 0.5f;
        private const float CrowdStrength = 0.7f;

        /// <summary>
        /// Walks backwards so removing fired entries keeps indices valid. Several bursts can fire
        /// in the same frame.
        /// </summary>
        internal static void Update()
        {
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                if (Time.time < s_pending[i].Time)
                {
                    continue;
                }
                Vector3 center = s_pending[i].Center;
                s_pending.RemoveAt(i);
                Show(center);
            }
            FrostShockwave.Update();
        }

        private static EffectList s_burst;

        private static void Show(Vector3 center)
        {
            // Crowding example: bursts 0.3s apart give the second one strength 0.7. That means
            // round(34 × 0.7) = 24 ring puffs, 14 dome puffs, flash intensity 2.8 and sparkle
            // scale 1.26.
            float strength = Time.time - s_lastShow < CrowdSeconds ? CrowdStrength : 1f;
            s_lastShow = Time.time;
            FrostShockwave.Spawn(center, Plugin.VeilBurstRadius.Value, strength);
            ModSounds.PlayGhostBurst(center, strength);
            if (s_burst == null)
            {
                Projectile projectile = ZNetScene.instance?.GetPrefab(FrostProjectile)?.GetComponent<Projectile>();
                // If the frost projectile prefab is missing, an empty list is cached so the lookup
                // is not retried and the fallback effect is used every time.
                s_burst = projectile != null ? projectile.m_hitEffects : new EffectList();
            }
            float burstScale = BurstSparkleScale * strength;
            bool spawned = false;
            if (s_burst.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData effect in s_burst.m_effectPrefabs)
                {
                    // Prefabs carrying an AudioSource are skipped, so sound comes only from
                    // ModSounds.PlayGhostBurst.
                    if (effect.m_prefab == null || !effect.m_enabled || effect.m_prefab.GetComponentInChildren<AudioSource>(true) != null)
                    {
                        continue;
                    }
                    DropSmoke(Scale(ShadowStrike.SpawnLocal(effect.m_prefab, center), burstScale));
                    spawned = true;
                }
            }
            // Also covers a null prefab list or one whose entries were all skipped.
            if (!spawned)
            {
                DropSmoke(ShadowStrike.SpawnScaled(FallbackBurst, center, burstScale));
            }
        }

        private static GameObject Scale(GameObject effect, float scale)
        {
            if (effect == null)
            {
                return null;
            }
            foreach (ParticleSystem particleSystem in effect.GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.MainModule main = particleSystem.main;
                // Hierarchy scaling makes every nested particle system follow the root transform's
                // scale set below.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            effect.transform.localScale = Vector3.one * scale;
            return effect;
        }

        private static void DropSmoke(GameObject burst)
        {
            if (burst == null)
            {
                return;
            }
            // Hides every descendant named with a "smoke" prefix (case-insensitive) but never the
            // root, so the burst itself still plays.
            foreach (Transform child in burst.GetComponentsInChildren<Transform>(true))
            {
                if (child != burst.transform && child.name.StartsWith("smoke", StringComparison.OrdinalIgnoreCase))
                {
                    child.gameObject.SetActive(false);
                }
            }
        }
    }

    internal static class FrostShockwave
    {
        private const int RingPuffs = 34;
        private const int DomePuffs = 20;
        private const float RingLifetime = 0.9f;
        private const float DomeLifetime = 1.3f;
        private const float DomeReach = 0.85f;
        private const float FalloffAverage = 0.2f;
        /// <summary>
        /// Root lifetime in seconds, longer than the dome puffs (up to 1.3s) and the flash (0.35s),
        /// so nothing is cut short.
        /// </summary>
        private const float Lifetime = 3f;
        private static readonly Color RingColor = new Color(0.75f, 0.9f, 1f, 0.45f);
        private static readonly Color DomeColor = new Color(0.8f, 0.92f, 1f, 0.3f);
        private static readonly ParticleSystem.MinMaxCurve RingSize = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
        private static readonly ParticleSystem.MinMaxCurve DomeSize = new ParticleSystem.MinMaxCurve(1.2f, 1.9f);
        private const float FlashIntensity = 4f;
        private const float FlashSeconds = 0.35f;
        private static readonly Color FlashColor = new Color(0.65f, 0.85f, 1f);
        private static readonly List<Flash> s_flashes = new List<Flash>();

        private class Flash
        {
            internal Light Light;
            internal float Start;
            internal float Intensity;
        }

        /// <summary>
        /// Radius sets both the light range (3 × radius) and how far puffs travel. Strength scales
        /// puff counts, alpha and flash intensity. Without the mist material only the light flash
        /// appears.
        /// </summary>
        internal static void Spawn(Vector3 center, float radius, float strength)
        {
            Material material = RotCloudVisual.GetMist();
            GameObject root = new GameObject("EnhancedVanillaWeapons_FrostShockwave");
            root.transform.position = center;
            UnityEngine.Object.Destroy(root, Lifetime);
            Light flash = root.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = FlashColor;
            flash.range = radius * 3f;
            flash.shadows = LightShadows.None;
            flash.intensity = FlashIntensity * strength;
            s_flashes.Add(new Flash { Light = flash, Start = Time.time, Intensity = flash.intensity });
            if (material == null)
            {
                return;
            }
            Burst(root.transform, material, Vector3.down * 0.9f, ParticleSystemShapeType.Circle, RingColor, Mathf.RoundToInt(RingPuffs * strength), RingLifetime, radius, RingSize, 2f, 0f, strength);
            // The dome reaches 85% of the radius from just below the centre, and its slight
            // negative gravity lets the puffs drift upward.
            Burst(root.transform, material, Vector3.down * 0.5f, ParticleSystemShapeType.Hemisphere, DomeColor, Mathf.RoundToInt(DomePuffs * strength), DomeLifetime, radius * DomeReach, DomeSize, 1.8f, -0.05f, strength);
        }

        private static void Burst(Transform parent, Material material, Vector3 offset, ParticleSystemShapeType shapeType, Color color, int puffs, float lifetime, float reach, ParticleSystem.MinMaxCurve size, float growth, float gravity, float strength)
        {
            GameObject child = new GameObject(shapeType.ToString());
            // Configured while inactive so the particle system cannot start playing with default
            // settings. Activating it at the end starts the single burst.
            child.SetActive(false);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = offset;
            ParticleSystem particles = child.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.85f, lifetime);
            // FalloffAverage is about the mean of the slowDown curve over a lifetime, roughly 0.2,
            // so each puff travels about reach. Example: radius 4 with ring lifetime 0.9 gives
            // speed 4 / 0.18 ≈ 22.2, randomised to 18.9 to 23.3.
            float speed = reach / (lifetime * FalloffAverage);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.85f, speed * 1.05f);
            main.startSize = size;
            main.startColor = new Color(color.r, color.g, color.b, color.a * Mathf.Lerp(0.7f, 1f, strength));
            main.gravityModifier = gravity;
            // Puff counts rounded from a low strength can be 0, so both the capacity and the burst
            // count are clamped to at least 1.
            main.maxParticles = Mathf.Max(1, puffs);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, puffs)) });
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = shapeType;
            shape.radius = 0.3f;
            // Turning -90 degrees about X lays the circle flat on the ground and points the
            // hemisphere upward.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            if (shapeType == ParticleSystemShapeType.Circle)
            {
                shape.arc = 360f;
            }
            // Fast at first so the burst reaches full size in a blink, then slowing down to a halt.
            AnimationCurve slowDown = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.15f, 0.35f), new Keyframe(0.5f, 0.08f), new Keyframe(1f, 0f));
            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.speedModifier = new ParticleSystem.MinMaxCurve(1f, slowDown);
            ParticleSystem.SizeOverLifetimeModule sizeLife = particles.sizeOverLifetime;
            sizeLife.enabled = true;
            // Each puff grows from 0.6x to growth times its start size with an ease-in-out.
            sizeLife.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, growth));
            ParticleSystem.ColorOverLifetimeModule colorLife = particles.colorOverLifetime;
            colorLife.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
            colorLife.color = gradient;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            child.SetActive(true);
        }

        /// <summary>
        /// Dims each flash quadratically to zero over FlashSeconds. Entries are dropped when
        /// finished or when their light was destroyed along with its root.
        /// </summary>
        internal static void Update()
        {
            for (int i = s_flashes.Count - 1; i >= 0; i--)
            {
                Flash flash = s_flashes[i];
                float progress = (Time.time - flash.Start) / FlashSeconds;
                if (flash.Light == null || progress >= 1f)
                {
                    if (flash.Light != null)
                    {
                        flash.Light.intensity = 0f;
                    }
                    s_flashes.RemoveAt(i);
                    continue;
                }
                flash.Light.intensity = flash.Intensity * (1f - progress) * (1f - progress);
            }
        }
    }
}
