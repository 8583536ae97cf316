/*
 * Darkens the screen edges with a vignette overlay that fades in and out. Begin builds the overlay
 * on its first use and asks for the effect, while End withdraws the request. Update must run every
 * frame for the strength to move toward whichever state was asked for, and it does nothing until
 * Begin has made the overlay. Because the strength ramps from its current value, a Begin call
 * during a fade-out resumes from that point rather than from zero.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EnhancedVanillaWeapons
{
    /// <summary>
    /// Short, sharp tunnelvision pulse during a Shadow Strike burst. Deliberately subtle,
    /// this is a flourish, not a gameplay handicap.
    /// </summary>
    internal static class TunnelVision
    {
        private const float FadeInSeconds = 0.08f;
        private const float FadeOutSeconds = 0.3f;
        private const float MaxAlpha = 0.92f;
        private const float ClearRadius = 0.35f;
        private const float DarkRadius = 1.1f;

        private static RawImage s_image;
        private static bool s_wanted;
        private static float s_strength;

        internal static void Begin()
        {
            EnsureOverlay();
            s_wanted = true;
        }

        internal static void End()
        {
            s_wanted = false;
        }

        internal static void Update()
        {
            if (s_image == null)
            {
                return;
            }

            // Full fade-in takes 0.08 s at 12.5 per second, which is about five frames at 60 fps.
            // Fade-out runs at about 3.33 per second.
            float rate = s_wanted ? 1f / FadeInSeconds : -1f / FadeOutSeconds;
            s_strength = Mathf.Clamp01(s_strength + (rate * Time.deltaTime));

            float alpha = MaxAlpha * Mathf.SmoothStep(0f, 1f, s_strength);
            s_image.color = new Color(1f, 1f, 1f, alpha);
            // The image is switched off near zero alpha so that the idle overlay is not drawn at
            // all.
            s_image.enabled = alpha > 0.001f;
        }

        private static void EnsureOverlay()
        {
            if (s_image != null)
            {
                return;
            }

            GameObject canvasObject = new GameObject("EnhancedVanillaWeapons_TunnelVision");
            // The overlay outlives scene loads, so it is built only once per session.
            Object.DontDestroyOnLoad(canvasObject);
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -10;

            GameObject imageObject = new GameObject("Vignette");
            imageObject.transform.SetParent(canvasObject.transform, false);
            s_image = imageObject.AddComponent<RawImage>();
            // Clicks pass through the overlay to the UI beneath it.
            s_image.raycastTarget = false;
            s_image.texture = BuildTexture();

            RectTransform rect = s_image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            s_image.enabled = false;
        }

        private static Texture2D BuildTexture()
        {
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to the range -1..1, so the distance is 0 at the middle,
                    // about 1 at the edge midpoints and about 1.41 at the corners. Since
                    // DarkRadius is 1.1, only the corners reach full darkness.
                    float nx = ((x + 0.5f) / size * 2f) - 1f;
                    float ny = ((y + 0.5f) / size * 2f) - 1f;
                    float distance = Mathf.Sqrt((nx * nx) + (ny * ny));
                    // Example: a distance of 0.725 is halfway between 0.35 and 1.1, so its
                    // darkness is 0.5, giving an alpha of 127.
                    float darkness = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ClearRadius, DarkRadius, distance));
                    pixels[(y * size) + x] = new Color32(4, 2, 10, (byte)(darkness * 255f));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
