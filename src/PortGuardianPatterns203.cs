/*
 * Builds the danger zones for one guardian attack and tests bodies against them. Layout clears the
 * caller's list and fills it with spots, lanes and rings placed from the boss, the aim point and
 * the arena center. The stage picks the pattern, and an even or odd beat mirrors or rotates it.
 * Radii and widths shrink only when the arena's shorter side is under 450, and Touches then checks
 * a body radius against each zone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlbeTec
{
    /// <summary>One shared Core2D geometry source; smaller arena only shrinks it.</summary>
    internal readonly struct PortDangerZone
    {
        internal readonly PortDangerShape Shape;
        internal readonly Vector2 Start, End;
        internal readonly float Outer, Inner;
        internal PortDangerZone(PortDangerShape shape, Vector2 start,
            Vector2 end, float outer, float inner = 0f)
        {
            Shape = shape; Start = start; End = end; Outer = outer; Inner = inner;
        }
        /// <summary>
        /// A Lane measures distance to the nearest point on the segment from Start to End, with t
        /// clamped to 0..1; a Spot or Ring measures to Start. The body radius widens the outer edge
        /// and shrinks the inner safe hole. For a ring of 92..181 and a body of 10, a hit lies
        /// between 82 and 191.
        /// </summary>
        internal bool Touches(Vector2 point, float body)
        {
            Vector2 delta = point - Start;
            if (Shape == PortDangerShape.Lane)
            {
                Vector2 span = End - Start;
                float t = Mathf.Clamp01(Vector2.Dot(delta, span) /
                    Mathf.Max(1f, span.sqrMagnitude));
                delta -= span * t;
            }
            float outer = Outer + body;
            // Clamped at zero so a body larger than the hole still counts, and a Spot with Inner 0
            // never has a safe center.
            float safe = Mathf.Max(0f, Inner - body);
            return delta.sqrMagnitude <= outer * outer &&
                delta.sqrMagnitude >= safe * safe;
        }
    }

    internal static class PortGuardianPatterns203
    {
        /// <summary>
        /// Fills the list for one stage and beat. Stages outside 1–25 leave it empty.
        /// </summary>
        internal static void Layout(List<PortDangerZone> zones, int stage,
            int beat, Vector2 boss, Vector2 aim, Vector2 arena)
        {
            zones.Clear();
            Vector2 center = arena * 0.5f;
            Vector2 toAim = aim - boss;
            // If the aim is within 2 units of the boss (squared distance 4), the direction is
            // unreliable, so it falls back to straight down.
            Vector2 forward = toAim.sqrMagnitude > 4f
                ? toAim.normalized : Vector2.down;
            // forward rotated 90° counterclockwise, used for sideways offsets.
            Vector2 side = new Vector2(-forward.y, forward.x);
            // The arena diagonal, so a Cross lane drawn from any point inside the arena reaches
            // past every edge.
            float longEdge = arena.magnitude;
            // Only sizes scale, not positions. An arena of 360×640 gives 360/450 = 0.8; any
            // shorter side of 450 or more gives 1.
            float scale = Mathf.Min(1f, Mathf.Min(arena.x, arena.y) / 450f);
            void Spot(Vector2 p, float radius)
            {
                zones.Add(new PortDangerZone(
                    PortDangerShape.Spot, p, p, radius * scale));
            }
            void Lane(Vector2 a, Vector2 o, float halfWidth)
            {
                zones.Add(new PortDangerZone(
                    PortDangerShape.Lane, a, o, halfWidth * scale));
            }
            void Ring(Vector2 p, float inner, float outer)
            {
                zones.Add(new PortDangerZone(
                    PortDangerShape.Ring, p, p,
                    outer * scale, inner * scale));
            }
            void Cross(Vector2 p, Vector2 direction, float width)
            {
                Lane(p - direction * longEdge, p + direction * longEdge,
                    width);
            }
            // Rotates forward toward side: Turn(0) is forward and Turn(90) is side.
            Vector2 Turn(float degrees)
            {
                float r = degrees * Mathf.Deg2Rad;
                return forward * Mathf.Cos(r) + side * Mathf.Sin(r);
            }
            // +1 on even beats and -1 on odd ones, used to mirror offsets and angles.
            float alternate = beat % 2 == 0 ? 1f : -1f;
            switch (stage)
            {
                case 1:
                    Lane(boss, aim + forward * 85f, 31f);
                    break;
                case 2:
                    // Three spots 108 apart across the aim, with the outer two 34 further forward,
                    // forming a shallow V.
                    for (int i = -1; i <= 1; i++)
                        Spot(aim + side * (i * 108) +
                            forward * (Mathf.Abs(i) * 34), 46f);
                    break;
                case 3:
                    Lane(boss, aim + Turn(-14f) * 105f, 34f);
                    Lane(boss, boss + Turn(39f * alternate) * 320f, 30f);
                    break;
                case 4:
                    Ring(boss, 92f, 181f);
                    break;
                case 5:
                    Spot(aim, 67f);
                    Spot(aim + side * (112f * alternate), 46f);
                    break;
                case 6:
                    // A full-length lane through the aim, horizontal on even beats and vertical on
                    // odd ones.
                    Cross(aim, beat % 2 == 0
                        ? Vector2.right : Vector2.up, 44f);
                    break;
                case 7:
                    for (int i = -1; i <= 1; i++)
                        Lane(boss, boss + Turn(i * 31) * 360f, 23f);
                    break;
                case 8:
                    Spot(boss, 123f);
                    Spot(aim + side * (58f * alternate), 51f);
                    break;
                case 9:
                    Cross(aim + Vector2.up * alternate * 94f,
                        Vector2.right, 51f);
                    Cross(aim - Vector2.up * alternate * 94f,
                        Vector2.right, 30f);
                    break;
                case 10:
                    // Four spots 104 from the aim at 35°, 125°, 215° and 305° from forward.
                    for (int i = 0; i < 4; i++)
                        Spot(aim + Turn(i * 90 + 35) * 104f, 53f);
                    break;
                case 11:
                    Cross(aim, forward, 31f);
                    Cross(aim, side, 31f);
                    break;
                case 12:
                    Spot(aim, 92f);
                    Ring(aim, 131f, 178f);
                    break;
                case 13:
                    Lane(boss, aim + forward * 160f, 57f);
                    Spot(aim + forward * 89f, 78f);
                    break;
                case 14:
                    Lane(aim - side * 173f, aim + side * 173f, 49f);
                    Spot(aim + forward * 91f, 43f);
                    break;
                case 15:
                    Ring(center, 119f, 201f);
                    Ring(center, 254f, 318f);
                    break;
                case 16:
                    Cross(aim, forward, 42f);
                    Spot(aim + side * 112f * alternate, 59f);
                    break;
                case 17:
                    // Spots at sideways offsets of i × 75 and forward offsets of i² × 13. At i =
                    // ±2 that is 150 sideways and 52 forward, which bends the line into an arc.
                    for (int i = -2; i <= 2; i++)
                        Spot(aim + side * (i * 75) +
                            forward * (i * i * 13), 44f);
                    break;
                case 18:
                    for (int i = -1; i <= 1; i++)
                        Cross(aim + side * (i * 146), forward,
                            29f);
                    break;
                case 19:
                    Ring(aim, 68f, 138f);
                    for (int i = -1; i <= 1; i += 2)
                        Spot(aim + i * side * 178f, 57f);
                    break;
                case 20:
                    // Five spots 72° apart, with the whole ring turned 22° more each beat.
                    for (int i = 0; i < 5; i++)
                        Spot(aim + Turn(i * 72 + beat * 22) * 122f,
                            53f);
                    break;
                case 21:
                    Cross(aim, Vector2.right, 40f);
                    Cross(aim + Vector2.right * alternate * 126f,
                        Vector2.up, 53f);
                    break;
                case 22:
                    // Three parallel lanes 100 apart along forward, all tilted 48° in the beat's
                    // direction. Their widths are 37, 24 and 37.
                    for (int i = -1; i <= 1; i++)
                        Cross(aim + forward * (i * 100),
                            Turn(alternate * 48f),
                            24 + i * i * 13);
                    break;
                case 23:
                    Spot(aim, 86f);
                    Cross(aim + side * 145f * alternate, forward, 47f);
                    Ring(boss, 74f, 119f);
                    break;
                case 24:
                    for (int i = -1; i <= 1; i++)
                        Cross(aim + Vector2.right * (i * 154),
                            Vector2.up, 32 + i * i * 12);
                    break;
                case 25:
                    Spot(aim, 76f);
                    Cross(aim, Turn(45f * alternate), 31f);
                    Ring(aim, 132f, 190f);
                    break;
                default:
                    break;
            }
        }
    }
}
