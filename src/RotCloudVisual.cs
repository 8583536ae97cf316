using System.Collections.Generic;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    /// <summary>
    /// The rot cloud a rupture of 3 or more stacks leaves: a green mist filling the cloud's radius
    /// that thins out over a few seconds, and the shared mist material the frost effects borrow.
    /// Update must be called every frame to thin the clouds.
    /// </summary>
    internal static class RotCloudVisual
    {
        private const string ShaderName = "Legacy Shaders/Particles/Alpha Blended";
        private const float LingerSeconds = 2.5f;
        private const float PuffLifetime = 1.6f;
        // Puffs per second, from a cloud at 3 stacks to one at 15.
        private const float MinRate = 20f;
        private const float MaxRate = 45f;
        private static readonly Color CloudColor = new Color(0.42f, 0.55f, 0.18f, 0.35f);

        private static Material s_mist;
        private static bool s_mistMissing;

        private class Cloud
        {
            internal ParticleSystem Mist;
            internal float Start;
            internal float Rate;
        }

        private static readonly List<Cloud> s_clouds = new List<Cloud>();

        /// <summary>
        /// The shared mist particle material; null when its shader cannot be found, and then not
        /// searched again.
        /// </summary>
        internal static Material GetMist()
        {
            if (s_mist != null || s_mistMissing)
            {
                return s_mist;
            }
            Shader shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                s_mistMissing = true;
                Plugin.Log.LogWarning($"Shader {ShaderName} not found (game update?); mist effects are left out.");
                return null;
            }
            s_mist = new Material(shader) { name = "EnhancedVanillaWeapons_Mist" };
            s_mist.mainTexture = Texture2D.whiteTexture;
            return s_mist;
        }

        /// <summary>
        /// Weight runs from 0 at 3 stacks to 1 at 15 and thickens the cloud.
        /// </summary>
        internal static void Spawn(Vector3 at, float radius, float weight)
        {
            Material mist = GetMist();
            // Without the mist material there is nothing to show.
            if (mist == null)
            {
                return;
            }
            GameObject holder = new GameObject("EnhancedVanillaWeapons_RotCloud");
            // Kept inactive while being configured so the system does not start with default
            // settings.
            holder.SetActive(false);
            holder.transform.position = at;
            // Destroyed once the last puff emitted before the end of the linger has faded.
            Object.Destroy(holder, LingerSeconds + PuffLifetime);

            ParticleSystem particles = holder.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(PuffLifetime * 0.7f, PuffLifetime);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, Mathf.Lerp(1.8f, 2.8f, weight));
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            main.startColor = CloudColor;
            main.gravityModifier = -0.01f;
            main.maxParticles = 200;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            float rate = Mathf.Lerp(MinRate, MaxRate, weight);
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rate;

            // The puffs start anywhere inside the cloud's radius, so the cloud shows how far it
            // reaches.
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;

            ParticleSystem.ColorOverLifetimeModule colorLife = particles.colorOverLifetime;
            colorLife.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(new[]
                { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.25f), new GradientAlphaKey(0, 1) });
            colorLife.color = fade;

            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = mist;
            holder.SetActive(true);
            s_clouds.Add(new Cloud { Mist = particles, Start = Time.time, Rate = rate });
        }

        internal static void Update()
        {
            // Walked backwards so RemoveAt does not skip the next entry.
            for (int i = s_clouds.Count - 1; i >= 0; i--)
            {
                Cloud cloud = s_clouds[i];
                float progress = (Time.time - cloud.Start) / LingerSeconds;
                if (cloud.Mist == null || progress >= 1f)
                {
                    // The emission stops; the puffs already out fade before the holder goes.
                    if (cloud.Mist != null)
                    {
                        ParticleSystem.EmissionModule ended = cloud.Mist.emission;
                        ended.rateOverTime = 0;
                    }
                    s_clouds.RemoveAt(i);
                    continue;
                }
                // The cloud thins linearly over its linger.
                ParticleSystem.EmissionModule emission = cloud.Mist.emission;
                emission.rateOverTime = cloud.Rate * (1f - progress);
            }
        }
    }
}
