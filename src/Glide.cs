using UnityEngine;

namespace EnhancedVanillaWeapons
{
    /// <summary>
    /// Carries the local player along a curve to the spot behind the target during the windup,
    /// by writing the transform and rigidbody directly. The arrival snaps behind where the
    /// target is at that moment.
    /// </summary>
    internal static class Glide
    {
        /// <summary>
        /// Duration comes from the sampled path length; for example, a 7 m path takes 0.5 s.
        /// </summary>
        private const float MetersPerSecond = 14f;

        // Short hops still read as a hop, long ones are not dragged out of proportion
        private const float MinSeconds = 0.35f;
        private const float MaxSeconds = 1.2f;

        // Share of the glide spent speeding up before cruising
        private const float RampShare = 0.15f;

        // How far the arc swings out past the target's side
        private const float SideClearance = 1.5f;
        private const float Lift = 0.8f;
        private const float HookIn = 2.5f;

        private const float FovKick = 40f;

        private static bool s_active;
        private static float s_startTime;
        private static float s_seconds;
        private static Vector3 s_start;
        private static Vector3 s_handle1;
        private static Vector3 s_handle2;
        private static Vector3 s_end;
        private static Character s_target;
        private static Vector3 s_targetStartPos;

        internal static bool Active => s_active;

        internal static void Begin(Player player, Character target, Vector3 end)
        {
            Vector3 start = player.transform.position;
            s_active = true;
            s_startTime = Time.time;
            s_start = start;
            s_end = end;
            s_target = target;
            s_targetStartPos = target.transform.position;

            // The arc swings out to one side of the start-to-end axis and comes back to the spot,
            // so the player comes around the target rather than through it.
            Vector3 across = end - start;
            Vector3 side = Vector3.Cross(Vector3.up, new Vector3(across.x, 0f, across.z)).normalized;
            Vector3 toward = target.transform.position;
            // Flips the side so the arc swings out away from the target's side of the start-to-end
            // line.
            if (Vector3.Dot(toward - start, side) > 0f)
            {
                side = -side;
            }
            Vector3 mid = (start + end) * 0.5f;
            Vector3 bulge = toward + side * (target.GetRadius() + SideClearance);
            bulge.y = mid.y + 0.3f;
            // Mirrors the midpoint through the bulge point, making the curve pass near that point
            // halfway along.
            Vector3 apex = 2f * bulge - mid;
            // Handles at two thirds toward the apex turn a quadratic arc into the equivalent
            // cubic.
            s_handle1 = start + (apex - start) * (2f / 3f);
            s_handle2 = end + (apex - end) * (2f / 3f);

            // The last stretch comes in from behind the spot, so the rush ends facing the target
            // instead of cutting straight through its body.
            Vector3 headTo = end - toward;
            headTo.y = 0f;
            // Skipped when the spot lies right on the target's position and gives no direction.
            if (headTo.sqrMagnitude > 1e-4f)
            {
                s_handle2 = end + headTo.normalized * HookIn + Vector3.up * 0.3f;
            }

            // The length is measured before the hook-in is dropped, so the duration follows the
            // drawn curve.
            s_seconds = Mathf.Clamp(PathLength() / MetersPerSecond, MinSeconds, MaxSeconds);

            Ghosts.SendStart(player, start);
            StrikeCamera.FovKick(FovKick, s_seconds, 0.3f);
            TunnelVision.Begin();
            Place(player, 0f);
        }

        internal static void Update()
        {
            if (!s_active)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // Also ends the glide when the player is gone or dead, so the tunnel effect and
                // the ghost state are not left on.
                Finish(player);
                return;
            }
            float t = (Time.time - s_startTime) / s_seconds;
            if (t >= 1f)
            {
                Finish(player);
                return;
            }
            Place(player, t);
        }

        internal static void Finish(Player player)
        {
            // Safe to call more than once; later calls do nothing.
            if (!s_active)
            {
                return;
            }
            s_active = false;
            TunnelVision.End();
            Character target = s_target;
            s_target = null;
            if (player == null)
            {
                return;
            }
            Vector3 at = player.transform.position;

            // The target may have run off, so arrive behind it as it is now rather than where
            // it was when the windup began, and let the swing's catch-up close whatever gap is left.
            if (target != null && !player.IsDead())
            {
                Vector3 shift = TargetShift(target);
                // A new spot is searched only when the target has moved more than 0.5 m; otherwise,
                // or when none is found, the planned end shifted with the target is used, where the
                // glide itself ends.
                if (shift.sqrMagnitude > 0.25f && ShadowStrike.TryFindSpotBehind(player, target, out Vector3 spot, out _))
                {
                    s_end = spot;
                }
                else
                {
                    s_end += shift;
                }
                ShadowStrike.Teleport(player, s_end, target);
                at = s_end;
            }
            Ghosts.SendEnd(player, at);
        }

        private static void Place(Player player, float t)
        {
            // Speed builds on the way out and the arrival keeps that speed into the impact.
            t = RampThenCruise(t);
            // Everything on the way rides the target and aims at where it is now rather
            // than where it was when the glide began.
            Vector3 shift = TargetShift(s_target);
            // The start stays fixed while the other control points move with the target.
            Vector3 position = Curve(s_start, s_handle1 + shift, s_handle2 + shift, s_end + shift, t);
            // An extra hop peaking at 0.8 m halfway, zero at both ends.
            position += Vector3.up * (4f * Lift * t * (1f - t));
            player.transform.position = position;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = position;
                body.linearVelocity = Vector3.zero;
            }
            if (s_target != null)
            {
                ShadowStrike.FaceTarget(player, s_target);
            }
        }

        private static float RampThenCruise(float t)
        {
            // Speed grows linearly over the ramp and then holds to the arrival; the factor
            // makes the progress end at one.
            float speed = 1.081081f;
            if (t < RampShare)
            {
                return speed * t * t / (2f * RampShare);
            }
            return speed * (t - 0.5f * RampShare);
        }

        private static float PathLength()
        {
            float length = 0f;
            Vector3 last = s_start;
            // Twelve straight segments approximate the curve's length closely enough for timing.
            for (int i = 1; i <= 12; i++)
            {
                Vector3 point = Curve(s_start, s_handle1, s_handle2, s_end, i / 12f);
                length += Vector3.Distance(last, point);
                last = point;
            }
            return length;
        }

        private static Vector3 Curve(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }

        private static Vector3 TargetShift(Character target)
        {
            return target != null ? target.transform.position - s_targetStartPos : Vector3.zero;
        }
    }
}
