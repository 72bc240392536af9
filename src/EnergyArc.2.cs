/*
 * Draws a curved UI meter made of two cubic Bézier arcs in rect-relative coordinates. A dark track
 * covers the full length, and a narrower coloured overlay reaches a fraction of it. SetTime
 * quantises the fraction and marks the mesh dirty only on change. OnPopulateMesh then builds
 * tapered strips per section and small tick quads, and GetFrame maps each path position to a
 * point, tangent and normal.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Energos
{
    internal sealed class EnergyArc : MaskableGraphic
    {
        /// <summary>
        /// Control points are fractions of the rect size; values past 0 or 1 reach slightly outside
        /// the rect.
        /// </summary>
        private static readonly (Vector2 A, Vector2 B, Vector2 C, Vector2 D) LowerArc
            = (new Vector2(.048f, .287f), new Vector2(.149f, -.134f), new Vector2(.765f, .021f), new Vector2(1.007f, .541f));
        private static readonly (Vector2 A, Vector2 B, Vector2 C, Vector2 D) UpperArc
            = (new Vector2(1.038f, .614f), new Vector2(1.065f, .747f), new Vector2(1.016f, .853f), new Vector2(.921f, .903f));
        /// <summary>
        /// Visible pieces along the 0..1 path, with gaps between them. The span from LowerEnd to
        /// UpperStart separates the two arcs.
        /// </summary>
        private static readonly (float Start, float End)[] Sections =
        {
            (0f, .143f), (.159f, .405f), (.427f, .78f), (.824f, 1f)
        };

        /// <summary>
        /// Tick positions in ascending order, each with a length factor.
        /// </summary>
        private static readonly (float Position, float Inward)[] Marks =
        {
            (.021f, .91f), (.079f, .61f), (.205f, .47f), (.328f, 1f),
            (.381f, .52f), (.497f, .81f), (.608f, .58f), (.718f, .75f)
        };

        private int _steps;
        private Color32 _fill;
        private const int CurveSegments = 36;
        /// <summary>
        /// This gives 432 steps. A fraction of 0.5 gives 216. A fraction of 0.001 gives ceil(0.432)
        /// = 1, so any positive time left still draws a sliver.
        /// </summary>
        private const int FillSteps = CurveSegments * (7 + 5);
        private const float LowerEnd = .78f, UpperStart = .824f;

        internal void SetTime(float fraction, Color32 fill)
        {
            int steps = Mathf.CeilToInt(Mathf.Clamp01(fraction) * FillSteps);
            // Skips the rebuild when neither the quantised fill nor the colour changed.
            if (_steps == steps && _fill.Equals(fill))
            {
                return;
            }
            _steps = steps;
            _fill = fill;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = rectTransform.rect;
            // A collapsed rect yields an empty mesh.
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }
            float width = rect.width * 0.026f;
            AddMeter(mesh, rect, 1f, width, new Color32(0x21, 0x1d, 0x18, 0x98));
            if (_steps > 0)
            {
                // The fill is 0.78 of the track width, so the dark track shows around it.
                AddMeter(mesh, rect, (float)_steps / FillSteps, width * LowerEnd, _fill);
            }
        }

        private static void AddMeter(VertexHelper mesh, Rect rect, float fraction, float width, Color32 color)
        {
            // Sections are sorted, so the loop stops at the first one starting at or past the
            // fraction and clips the last drawn one at the fraction.
            foreach ((float Start, float End) in Sections)
            {
                if (Start >= fraction)
                {
                    break;
                }
                AddStrip(mesh, rect, Start, Mathf.Min(End, fraction), width, color);
            }

            foreach ((float Position, float Inward) in Marks)
            {
                // Ticks past the fraction are not drawn; the list is sorted, so the loop stops
                // there.
                if (Position > fraction)
                {
                    break;
                }
                GetFrame(rect, Position, out Vector2 center, out Vector2 tangent, out Vector2 outward);
                // The inner end sits inside the strip, and the outer end extends outward by the
                // tick's factor and leans along the tangent. Each tick is a quad 0.15 widths wide.
                Vector2 inner = center - outward * (width * (.37f + Inward * .25f));
                Vector2 outer = center + outward * (Inward * width) + tangent * (width * .19f);
                Vector2 halfMark = tangent * (width * .075f);
                int vertexIndex = mesh.currentVertCount;
                mesh.AddVert(inner - halfMark, color, Vector2.zero);
                mesh.AddVert(inner + halfMark, color, Vector2.zero);
                mesh.AddVert(outer - halfMark, color, Vector2.zero);
                mesh.AddVert(outer + halfMark, color, Vector2.zero);
                mesh.AddTriangle(vertexIndex, vertexIndex + 1, vertexIndex + 2);
                mesh.AddTriangle(vertexIndex + 2, vertexIndex + 1, vertexIndex + 3);
            }
        }

        private static void AddStrip(VertexHelper mesh, Rect rect, float start, float end,
            float width, Color32 color)
        {
            int first = mesh.currentVertCount;
            // Segments scale with span length. For example, section .159 to .405 gives ceil(36 ×
            // .246) = 9 segments and 10 vertex pairs. Since start lies below the fraction, there
            // is at least one segment.
            int steps = Mathf.CeilToInt(CurveSegments * (end - start));
            for (int step = 0; step <= steps; step++)
            {
                float position = Mathf.Lerp(start, end, step / (float)steps);
                GetFrame(rect, position, out Vector2 center, out _, out Vector2 outward);
                Vector2 inwardHalf = -outward * (width * Taper(position) * .5f);
                mesh.AddVert(center - inwardHalf, color, Vector2.zero);
                mesh.AddVert(center + inwardHalf, color, Vector2.zero);
                if (step > 0)
                {
                    // Each step adds a left/right pair, and two triangles join it to the previous
                    // pair.
                    int base0 = first + step * 2;
                    mesh.AddTriangle(base0 - 2, base0 - 1, base0);
                    mesh.AddTriangle(base0, base0 - 1, base0 + 1);
                }
            }
        }

        private static float Taper(float position)
        {
            // Width is full in the middle and eases down over the first and last eighth of the
            // path, to 24% at the start and 9% at the end.
            return Mathf.SmoothStep(.24f, 1f, position * 8f) * Mathf.SmoothStep(.09f, 1f, (1f - position) * 8f);
        }

        private static void GetFrame(Rect rect, float position, out Vector2 center,
            out Vector2 tangent, out Vector2 outward)
        {
            // Positions from .824 map onto the upper arc. Lower positions are rescaled by .78; for
            // example, 0.39 becomes local 0.5 on the lower arc, and 0.912 becomes local 0.5 on the
            // upper arc.
            bool upper = position >= UpperStart;
            (Vector2 A, Vector2 B, Vector2 C, Vector2 D) arc = upper ? UpperArc : LowerArc;
            float local = upper ? (position - UpperStart) / (1f - UpperStart) : position / LowerEnd;
            float inverse = 1f - local;
            Vector2 point = inverse * inverse * inverse * arc.A
                + 3f * inverse * inverse * local * arc.B
                + 3f * inverse * local * local * arc.C
                + local * local * local * arc.D;
            // The Bézier derivative is missing its factor 3, which is harmless because only its
            // normalised direction is used.
            Vector2 derivative = inverse * inverse * (arc.B - arc.A)
                + 2f * inverse * local * (arc.C - arc.B)
                + local * local * (arc.D - arc.C);
            center = rect.min + Vector2.Scale(rect.size, point);
            // The derivative is scaled by the rect size before normalising, so the normal stays
            // perpendicular on a non-square rect. outward is the tangent rotated a quarter-turn
            // clockwise.
            tangent = Vector2.Scale(rect.size, derivative).normalized;
            outward = new Vector2(tangent.y, -tangent.x);
        }
    }
}
