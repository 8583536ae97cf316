/*
 * Builds translucent, blue-tinted copies of a player's currently visible meshes, frozen in their
 * present pose, and then brightens and fades them over time. Spawn copies each skinned or static
 * renderer under a new root and registers the copy in a shared list, and Update must be called
 * every frame to change its alpha and destroy it once the fade ends. All copies share one cached
 * material. Per-copy alpha is set through a single reused MaterialPropertyBlock, so the shared
 * material itself is never changed after it is created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    internal static class Afterimages
    {
        /// <summary>
        /// Extra alpha gained during the hold: alpha rises cubically from 1x to 1.8x the base value
        /// by the end of the hold.
        /// </summary>
        private const float HoldBrighten = 0.8f;
        private static readonly Color Tint = new Color(0.55f, 0.75f, 1f, 1f);
        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        /// <summary>
        /// Created lazily in Apply and reused for every renderer; SetPropertyBlock copies the
        /// values, so one block serves all ghosts.
        /// </summary>
        private static MaterialPropertyBlock s_block;

        private static readonly List<Ghost> s_ghosts = new List<Ghost>();
        /// <summary>
        /// Reusable buffer for GetComponentsInChildren, cleared before each Spawn to avoid
        /// allocating a new list per ghost.
        /// </summary>
        private static readonly List<Renderer> s_sources = new List<Renderer>();

        /// <summary>
        /// One live afterimage. Baked holds only meshes this ghost created and must destroy;
        /// Renderers receive the alpha updates.
        /// </summary>
        private class Ghost
        {
            internal GameObject Root;
            internal float Start, Hold, Fade, Alpha;
            internal readonly List<Mesh> Baked = new List<Mesh>();
            internal readonly List<Renderer> Renderers = new List<Renderer>();
        }

        private const string ShaderName = "Legacy Shaders/Particles/Alpha Blended";
        private static Material s_material;
        /// <summary>
        /// Set after a failed shader lookup so the warning is logged once and the search is not
        /// repeated on later spawns.
        /// </summary>
        private static bool s_materialMissing;

        /// <summary>
        /// Returns the ghost root, or null when the player has no visual, no material can be built,
        /// or alpha is not positive. Hold is the brightening phase in seconds, and fade is clamped
        /// to at least 0.05s so Update never divides by zero.
        /// </summary>
        internal static GameObject Spawn(Player player, float alpha, float hold, float fade)
        {
            GameObject visual = player.GetVisual();
            Material material = GetMaterial(player);
            if (visual == null || material == null || alpha <= 0f)
            {
                return null;
            }
            Ghost ghost = new Ghost
            {
                Root = new GameObject("EnhancedVanillaWeapons_Afterimage"),
                Start = Time.time,
                Hold = hold,
                Fade = Mathf.Max(0.05f, fade),
                Alpha = alpha
            };
            ghost.Root.transform.position = player.GetCenterPoint();
            s_sources.Clear();
            // Passing false skips inactive children; disabled or off-screen renderers are then
            // filtered below.
            visual.GetComponentsInChildren(false, s_sources);
            foreach (Renderer source in s_sources)
            {
                if (!source.enabled || !source.isVisible)
                {
                    continue;
                }
                Mesh mesh;
                bool baked = false;
                // Visuals can carry skinned and static renderers at once.
                if (source is SkinnedMeshRenderer skinned)
                {
                    if (skinned.sharedMesh == null)
                    {
                        continue;
                    }
                    mesh = new Mesh();
                    // BakeMesh snapshots the current animated pose into a new mesh that this ghost
                    // owns. Its output already carries the renderer's scale, which is why baked
                    // parts get unit scale below.
                    skinned.BakeMesh(mesh);
                    baked = true;
                }
                else if (source is MeshRenderer)
                {
                    MeshFilter filter = source.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }
                    // Shared mesh is referenced, not copied, so it is not added to Baked and is
                    // never destroyed by the ghost.
                    mesh = filter.sharedMesh;
                }
                else
                {
                    continue;
                }
                GameObject part = new GameObject("Part");
                part.transform.SetParent(ghost.Root.transform, false);
                part.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                part.transform.localScale = baked ? Vector3.one : source.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer ghostRenderer = part.AddComponent<MeshRenderer>();
                // One material slot per submesh so every submesh is drawn; at least one slot even
                // if subMeshCount is 0.
                Material[] materials = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = material;
                }
                ghostRenderer.sharedMaterials = materials;
                ghostRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ghostRenderer.receiveShadows = false;
                ghost.Renderers.Add(ghostRenderer);
                if (baked)
                {
                    ghost.Baked.Add(mesh);
                }
            }
            // Sets the starting alpha now so the first frame shows the ghost before Update runs.
            Apply(ghost, ghost.Alpha);
            s_ghosts.Add(ghost);
            return ghost.Root;
        }

        internal static void Update()
        {
            // Iterates backwards so RemoveAt does not skip the next ghost.
            for (int i = s_ghosts.Count - 1; i >= 0; i--)
            {
                Ghost ghost = s_ghosts[i];
                float age = Time.time - ghost.Start;
                // Negative during the hold, 0 to 1 during the fade. Example with alpha 0.14, hold
                // 0.5, fade 0.15: at age 0.25, t = 0.5 gives 0.14 × 1.1 = 0.154. At age 0.575,
                // progress is 0.5, giving 0.252 × 0.25 = 0.063.
                float progress = (age - ghost.Hold) / ghost.Fade;
                // Also removes ghosts whose root was destroyed elsewhere.
                if (progress >= 1f || ghost.Root == null)
                {
                    Destroy(ghost);
                    s_ghosts.RemoveAt(i);
                }
                else if (progress < 0f)
                {
                    float t = age / ghost.Hold;
                    Apply(ghost, ghost.Alpha * (1f + HoldBrighten * t * t * t));
                }
                else
                {
                    // Starts from the peak reached at the end of the hold (1.8x) so alpha is
                    // continuous, then falls quadratically. With zero hold there was no
                    // brightening, so it starts from the base alpha.
                    Apply(ghost, ghost.Alpha * (1f + (ghost.Hold > 0f ? HoldBrighten : 0f)) * (1f - progress) * (1f - progress));
                }
            }
        }

        private static void Apply(Ghost ghost, float alpha)
        {
            if (s_block == null)
            {
                s_block = new MaterialPropertyBlock();
            }
            s_block.SetColor(TintColorId, new Color(Tint.r, Tint.g, Tint.b, alpha));
            foreach (Renderer renderer in ghost.Renderers)
            {
                if (renderer != null)
                {
                    renderer.SetPropertyBlock(s_block);
                }
            }
        }

        /// <summary>
        /// Frees the baked meshes explicitly because destroying the root GameObject does not
        /// destroy Mesh assets created with new Mesh().
        /// </summary>
        private static void Destroy(Ghost ghost)
        {
            foreach (Mesh mesh in ghost.Baked)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            if (ghost.Root != null)
            {
                UnityEngine.Object.Destroy(ghost.Root);
            }
        }

        private static Material GetMaterial(Player player)
        {
            // A cached material or a recorded failure both short-circuit. On failure this returns
            // the null s_material.
            if (s_material != null || s_materialMissing)
            {
                return s_material;
            }
            Shader shader = null;
            // Takes the shader from a material already loaded on the player's particle renderers,
            // including inactive ones. Shader.Find is only a fallback because it cannot locate
            // shaders that are not included in the build.
            foreach (ParticleSystemRenderer psr in player.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (psr.sharedMaterial != null && psr.sharedMaterial.shader.name == ShaderName)
                {
                    shader = psr.sharedMaterial.shader;
                    break;
                }
            }
            if (shader == null)
            {
                shader = Shader.Find(ShaderName);
            }
            if (shader == null)
            {
                s_materialMissing = true;
                Plugin.Log.LogWarning($"Shader {ShaderName} not found (game update?); Mistwalker's Veil shows no afterimages.");
                return null;
            }
            s_material = new Material(shader) { name = "EnhancedVanillaWeapons_Afterimage" };
            // A white texture lets the _TintColor property alone decide the colour.
            s_material.mainTexture = Texture2D.whiteTexture;
            s_material.SetColor(TintColorId, new Color(Tint.r, Tint.g, Tint.b, 0.1f));
            return s_material;
        }
    }
}
