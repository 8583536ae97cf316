/*
 * Widens the camera's field of view briefly: FovKick records a start time and shape, and ApplyFov,
 * run after each GameCamera.UpdateCamera by CameraPatch, turns the elapsed unscaled time into a
 * degree offset added to the base FOV of both the main and sky cameras. The kick holds at full
 * strength, then eases out quadratically to zero and disarms itself.
 */
using HarmonyLib;
using UnityEngine;

namespace EnhancedVanillaWeapons
{
    /// <summary>Brief camera FOV widening during a Shadow Strike burst.</summary>
    internal static class StrikeCamera
    {
        private static readonly AccessTools.FieldRef<GameCamera, Camera> MainCamera =
            AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");

        private static readonly AccessTools.FieldRef<GameCamera, Camera> SkyCamera =
            AccessTools.FieldRefAccess<GameCamera, Camera>("m_skyCamera");

        private static float s_fovKickDegrees;
        private static float s_fovKickHold;
        private static float s_fovKickRelease;

        /// <summary>
        /// Calling this again during a kick restarts it from full strength with the new values.
        /// </summary>
        internal static void FovKick(float degrees, float hold, float release)
        {
            s_fovKickStart = Time.unscaledTime;
            s_fovKickDegrees = degrees;
            s_fovKickHold = hold;
            s_fovKickRelease = release;
        }

        /// <summary>
        /// Example: degrees 6, hold 0.1 and release 0.4 at elapsed 0.3 give t = 0.5 and an offset
        /// of 6 × 0.25 = 1.5 degrees.
        /// </summary>
        internal static void ApplyFov(GameCamera gameCamera)
        {
            // A negative start means no kick is running, so the camera's own FOV is left
            // untouched.
            if (s_fovKickStart < 0f || GameCamera.InFreeFly())
            {
                return;
            }

            float elapsed = Time.unscaledTime - s_fovKickStart;
            float offset;
            if (elapsed <= s_fovKickHold)
            {
                offset = s_fovKickDegrees;
            }
            else
            {
                float t = (elapsed - s_fovKickHold) / s_fovKickRelease;
                if (t >= 1f)
                {
                    // The last frame still writes the plain base FOV, so no widening is left
                    // behind once the kick disarms.
                    s_fovKickStart = -1f;
                    offset = 0f;
                }
                else
                {
                    offset = s_fovKickDegrees * (1f - t) * (1f - t); // ease out
                }
            }

            Camera main = MainCamera(gameCamera);
            Camera sky = SkyCamera(gameCamera);
            if (main != null)
            {
                main.fieldOfView = gameCamera.m_fov + offset;
            }
            if (sky != null)
            {
                sky.fieldOfView = gameCamera.m_fov + offset;
            }
        }

        /// <summary>
        /// A value of -1 is the idle marker that ApplyFov checks for.
        /// </summary>
        private static float s_fovKickStart = -1f;
    }
}
