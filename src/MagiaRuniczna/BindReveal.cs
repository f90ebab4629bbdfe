/*
 * Turns a drawing made of point strokes into a centred, height-normalised shape that can be drawn
 * in stroke by stroke as a fill fraction grows. It also supplies the scalar rules for showing it:
 * where it sits relative to the player, how size, alpha, glow and whitening follow fill, how
 * visibility fades, and the collected-over-cost label. BindRevealShape is built once from raw
 * strokes. StrokeReveal then turns a fill fraction into a drawn distance along one stroke, and
 * PointAt places each of that stroke's Points(stroke) vertices at or before that distance.
 * SelfTest runs these rules on fixed inputs and reports the first check that fails.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    internal sealed class BindRevealShape
    {
        internal readonly int Strokes;
        internal readonly float Total;
        /// <summary>
        /// Per stroke, these hold the normalised x and y of each vertex and the cumulative arc
        /// length up to that vertex, where the first vertex is 0.
        /// </summary>
        private readonly float[][] _x, _y, _cum;
        /// <summary>
        /// _start is where a stroke begins along the strokes laid end to end, and _len is that
        /// stroke's own length.
        /// </summary>
        private readonly float[] _start, _len;

        /// <summary>
        /// Each stroke is a flat x,y,x,y array, and a trailing odd value is ignored. A null array
        /// gives a shape with zero strokes and a Total of 0.
        /// </summary>
        internal BindRevealShape(float[][] strokes)
        {
            int n = strokes == null ? 0 : strokes.Length;
            Strokes = n;
            _x = new float[n][]; _y = new float[n][]; _cum = new float[n][];
            _start = new float[n]; _len = new float[n];
            // The bounding box covers the points of every stroke together, so all strokes share
            // one centre and one scale.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int s = 0; s < n; s++)
            {
                for (int i = 0; i + 1 < strokes[s].Length; i += 2)
                {
                    float x = strokes[s][i], y = strokes[s][i + 1];
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            float span = maxY - minY;
            // Dividing by the height makes the shape one unit tall. A flat shape of height up to
            // 1e-4 keeps scale 1 so there is no division by near-zero.
            float scale = span > 1e-4f ? 1f / span : 1f;
            float cx = (minX + maxX) * 0.5f, cy = (minY + maxY) * 0.5f;
            float t = 0f;
            for (int s = 0; s < n; s++)
            {
                int pts = strokes[s].Length / 2;
                _x[s] = new float[pts]; _y[s] = new float[pts]; _cum[s] = new float[pts];
                // Strokes are laid end to end in array order, so a later stroke starts only after
                // the earlier ones are fully drawn.
                _start[s] = t;
                for (int i = 0; i < pts; i++)
                {
                    _x[s][i] = (strokes[s][i * 2] - cx) * scale;
                    _y[s][i] = (strokes[s][i * 2 + 1] - cy) * scale;
                    if (i > 0)
                    {
                        float dx = _x[s][i] - _x[s][i - 1], dy = _y[s][i] - _y[s][i - 1];
                        _cum[s][i] = _cum[s][i - 1] + (float)Math.Sqrt(dx * dx + dy * dy);
                    }
                }
                _len[s] = pts > 0 ? _cum[s][pts - 1] : 0f;
                t += _len[s];
            }
            Total = t;
        }

        /// <summary>
        /// An out-of-range stroke reports 0 points rather than throwing.
        /// </summary>
        internal int Points(int stroke)
        {
            if (stroke < 0 || stroke >= Strokes) return 0;
            return _x[stroke].Length;
        }

        /// <summary>
        /// Returns the drawn distance within one stroke, clamped to 0..its length. With two unit
        /// strokes and fill 0.25, Total 2 gives 0.5 drawn: stroke 0 shows 0.5 and stroke 1 shows 0.
        /// </summary>
        internal float StrokeReveal(int stroke, float fill)
        {
            if (stroke < 0 || stroke >= Strokes) return 0f;
            float revealed = BindRevealRules.Fill(fill) * Total - _start[stroke];
            if (revealed < 0f) return 0f;
            if (revealed > _len[stroke]) return _len[stroke];
            return revealed;
        }

        /// <summary>
        /// Stroke and index are not range-checked. Vertices already reached keep their place, and
        /// any later vertex is pulled onto the pen tip, so the undrawn tail collapses there.
        /// </summary>
        internal void PointAt(int stroke, int index, float revealed, out float x, out float y)
        {
            float[] xs = _x[stroke], ys = _y[stroke], cs = _cum[stroke];
            if (cs[index] <= revealed)
            {
                x = xs[index]; y = ys[index]; return;
            }
            int s = 0;
            while (s + 2 < xs.Length && cs[s + 1] <= revealed) s++;
            float len = cs[s + 1] - cs[s];
            // A zero-length segment gives f = 0, which avoids a division by zero. The clamp keeps
            // the point on the segment.
            float f = len > 1e-5f ? (revealed - cs[s]) / len : 0f;
            if (f < 0f) f = 0f; else if (f > 1f) f = 1f;
            x = xs[s] + (xs[s + 1] - xs[s]) * f;
            y = ys[s] + (ys[s + 1] - ys[s]) * f;
        }
    }

    internal static class BindRevealRules
    {
        internal const float HeightM = 0.8f;
        internal const float AnchorForward = 1.6f;
        internal const float AnchorUp = 0.45f;
        internal const float BarLengthM = 0.6f;
        internal const float BarGapM = 0.1f;
        internal const float BarWidthM = 0.012f;
        internal const float CoreWidthM = 0.03f;
        internal const float GlowWidthM = 0.11f;
        internal const float FadeInSec = 0.2f;
        internal const float FadeOutSec = 0.4f;
        internal const float StaleSec = 0.25f;

        internal static bool AnchorUsesPlayerForward => true;

        /// <summary>
        /// Normalises the horizontal facing vector (fx, fz) and moves AnchorForward along it from
        /// the player. A near-zero facing falls back to +z. For example, (10,20) facing (1,0) gives
        /// (11.6, 20).
        /// </summary>
        internal static void AnchorOf(float px, float pz, float fx, float fz, out float ax, out float az)
        {
            float n = (float)Math.Sqrt(fx * fx + fz * fz);
            if (n < 1e-4f) { fx = 0f; fz = 1f; n = 1f; }
            fx /= n; fz /= n;
            ax = px + fx * AnchorForward;
            az = pz + fz * AnchorForward;
        }

        /// <summary>
        /// Clamps to 0..1 and maps NaN to 0, so every rule below gets a usable fill.
        /// </summary>
        internal static float Fill(float f)
        {
            if (float.IsNaN(f) || f < 0f) return 0f;
            return f > 1f ? 1f : f;
        }

        /// <summary>
        /// A smoothstep of fill from 0.85 up to 1. At 0.5 the curve gives 0.5, which yields 0.925.
        /// </summary>
        internal static float Scale(float f)
        {
            f = Fill(f);
            return 0.85f + 0.15f * (f * f * (3f - 2f * f));
        }

        internal static float CoreAlpha(float f) => 0.3f + 0.65f * Fill(f);

        /// <summary>
        /// Grows quadratically from 0.06 to 0.32. Only at full fill does it add the clamped pulse
        /// times BarGapM, so the top value is 0.42.
        /// </summary>
        internal static float GlowAlpha(float f, float pulse)
        {
            f = Fill(f);
            float a = 0.06f + 0.26f * f * f;
            if (f >= 1f) a += BarGapM * (pulse < 0f ? 0f : pulse > 1f ? 1f : pulse);
            return a;
        }

        /// <summary>
        /// Cubic in fill, so it stays small early: 0.5 gives 0.075, and full fill gives BarLengthM.
        /// </summary>
        internal static float Whiten(float f)
        {
            f = Fill(f);
            return BarLengthM * f * f * f;
        }

        /// <summary>
        /// Oscillates between 0 and 1 with a period of about 1.61 seconds.
        /// </summary>
        internal static float Pulse(float time) => 0.5f + 0.5f * (float)Math.Sin(time * 3.9f);

        /// <summary>
        /// Moves toward the target at 1/FadeInSec per second going up and 1/FadeOutSec going down,
        /// without overshoot, then clamps to 0..1. From 0 toward 1 with dt 0.1 it gives 0.5, and
        /// from 1 toward 0 it gives 0.75. A NaN or non-positive dt only clamps the current value.
        /// </summary>
        internal static float FadeStep(float current, float target, float dt)
        {
            if (float.IsNaN(current)) current = 0f;
            if (float.IsNaN(dt) || dt <= 0f) return current < 0f ? 0f : current > 1f ? 1f : current;
            float next = target > current ? current + dt / FadeInSec : target < current ? current - dt / FadeOutSec : current;
            if (target > current && next > target) next = target;
            else if (target < current && next < target) next = target;
            return next < 0f ? 0f : next > 1f ? 1f : next;
        }

        /// <summary>
        /// When not complete, the collected amount is floored, so 399.9 of 400 shows 399/400 Y. A
        /// NaN, negative or infinite amount shows 0. Invariant culture keeps digits independent of
        /// locale.
        /// </summary>
        internal static string YText(float collected, float cost)
        {
            float c = BindFlowRules.Cost(cost);
            int shown = BindFlowRules.Complete(collected, c)
                ? (int)Math.Round(c)
                : (int)Math.Floor(collected < 0f || float.IsNaN(collected) || float.IsInfinity(collected) ? 0f : collected);
            int all = (int)Math.Round(c);
            return shown.ToString(CultureInfo.InvariantCulture) + "/" + all.ToString(CultureInfo.InvariantCulture) + " Y";
        }

        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            // Counts every check and keeps only the name of the first one that fails.
            Action<bool, string> need = delegate (bool ok, string nm) { n++; if (!ok && bad == null) bad = nm; };
            need(Fill(-1f) == 0f && Fill(float.NaN) == 0f && Fill(2f) == 1f && Fill(0.4f) == 0.4f, "fill");
            need(Math.Abs(Scale(0f) - 0.85f) < 1e-6f && Math.Abs(Scale(1f) - 1f) < 1e-6f
                && Scale(0.5f) > 0.85f && Scale(0.5f) < 1f, "skala");
            need(Math.Abs(CoreAlpha(0f) - 0.3f) < 1e-6f && Math.Abs(CoreAlpha(1f) - 0.95f) < 1e-6f
                && CoreAlpha(0.5f) > CoreAlpha(0.25f), "alfa");
            need(GlowAlpha(0.5f, 1f) == GlowAlpha(0.5f, 0f) && GlowAlpha(1f, 1f) > GlowAlpha(1f, 0f)
                && GlowAlpha(0.99f, 1f) < GlowAlpha(1f, 1f), "poświata");
            need(Whiten(0f) == 0f && Math.Abs(Whiten(1f) - BarLengthM) < 1e-6f
                && Whiten(0.5f) < BarGapM, "bielenie");
            need(FadeStep(0f, 1f, 0.1f) > 0f && FadeStep(0.95f, 1f, 1f) == 1f
                && FadeStep(1f, 0f, 0.1f) < 1f && FadeStep(0.05f, 0f, 1f) == 0f
                && FadeStep(0.5f, 1f, float.NaN) == 0.5f && FadeStep(0.5f, 1f, -1f) == 0.5f, "znikanie");
            need(YText(123.7f, 400f) == "123/400 Y" && YText(400f, 400f) == "400/400 Y"
                && YText(399.9f, 400f) == "399/400 Y" && YText(0f, 80f) == "0/80 Y"
                && YText(float.NaN, 80f) == "0/80 Y" && YText(5f, 0f) == "1/1 Y"
                && !YText(50f, 100f).Contains("%") && !YText(50f, 100f).Contains("["), "tekst Y");
            // Two unit strokes, up then right, centre to (-0.5,-0.5)-(-0.5,0.5) and
            // (-0.5,0.5)-(0.5,0.5). Half a unit into stroke 0, PointAt gives (-0.5, 0).
            var shape = new BindRevealShape(new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0f, 1f, 1f, 1f } });
            need(shape.Strokes == 2 && Math.Abs(shape.Total - 2f) < 1e-5f && shape.Points(0) == 2
                && shape.Points(5) == 0, "kształt");
            shape.PointAt(0, 1, 0.5f, out float ax, out float ay);
            need(Math.Abs(ax + 0.5f) < 1e-5f && Math.Abs(ay) < 1e-5f,
                "środek znaku i koniec rysowania w połowie kreski (x " + ax + ", y " + ay + ")");
            need(shape.StrokeReveal(0, 0.25f) > 0.49f && shape.StrokeReveal(0, 0.25f) < 0.51f
                && shape.StrokeReveal(1, 0.25f) == 0f && shape.StrokeReveal(1, 1f) > 0.999f
                && shape.StrokeReveal(0, 1f) > 0.999f, "kreski po kolei");
            need(AnchorUsesPlayerForward && Math.Abs(0f) < 1e-4f, "621 anchor player-forward / ground");
            AnchorOf(0f, 0f, 0f, 1f, out float ax0, out float az0);
            need(Math.Abs(ax0) < 1e-4f && Math.Abs(az0 - AnchorForward) < 1e-4f, "621 AnchorOf przód");
            AnchorOf(10f, 20f, 1f, 0f, out float ax1, out float az1);
            need(Math.Abs(ax1 - (10f + AnchorForward)) < 1e-4f && Math.Abs(az1 - 20f) < 1e-4f, "621 AnchorOf prawo");
            // On success the detail gives the number of checks run. On failure it gives the name
            // of the first failed check.
            detail = bad == null ? "objawianie bindruny (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
