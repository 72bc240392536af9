/*
 * Draws a curved meter as a UI mesh from two cubic Bézier curves given in coordinates normalized
 * to the rect. It lays a full dark track first, then a colored fill up to the set fraction. Both
 * are built from tapered strips per section plus tick marks. The fraction is quantized into 432
 * steps, so the mesh is rebuilt only when the step or color changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Energos;

internal sealed class EnergyArc : MaskableGraphic
{
    private const int CurveSegments = 36;
    private const int FillSteps = 432;
    /// <summary>
    /// Positions 0 to 0.78 map onto the lower curve and positions from 0.824 onto the upper one; no
    /// section covers the gap between.
    /// </summary>
    private const float LowerEnd = 0.78f;
    private const float UpperStart = 0.824f;
    private static readonly (Vector2 A, Vector2 B, Vector2 C, Vector2 D) LowerArc = (
        new(0.048f, 0.287f), new(0.149f, -0.134f), new(0.765f, 0.021f), new(1.007f, 0.541f));
    private static readonly (Vector2 A, Vector2 B, Vector2 C, Vector2 D) UpperArc = (
        new(1.038f, 0.614f), new(1.065f, 0.747f), new(1.016f, 0.853f), new(0.921f, 0.903f));
    private static readonly (float Start, float End)[] Sections = [(0, 0.143f), (0.159f, 0.405f), (0.427f, 0.78f), (0.824f, 1)];
    private static readonly (float Position, float Scale)[] Marks = [(0.021f, 0.91f), (0.079f, 0.61f), (0.205f, 0.47f), (0.328f, 1), (0.381f, 0.52f), (0.497f, 0.81f), (0.608f, 0.58f), (0.718f, 0.75f)];
    private int _steps;
    private Color32 _fill;

    internal void SetTime(float fraction, Color32 fill)
    {
        // Ceil keeps any positive fraction visible: 0.5 gives 216 steps, and 0.0001 still gives 1.
        int steps = Mathf.CeilToInt(Mathf.Clamp01(fraction) * FillSteps);
        if (_steps == steps && _fill.Equals(fill)) return;
        _steps = steps;
        _fill = fill;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect rect = rectTransform.rect;
        if (rect.width <= 0 || rect.height <= 0) return;
        float width = rect.width * 0.026f;
        AddMeter(mesh, rect, 1, width, new Color32(33, 29, 24, 152));
        // The fill is drawn at 0.78 of the track width, so the track shows around it.
        if (_steps > 0) AddMeter(mesh, rect, (float)_steps / FillSteps, width * LowerEnd, _fill);
    }

    private static void AddMeter(VertexHelper mesh, Rect rect, float fraction, float width, Color32 color)
    {
        foreach ((float start, float end) in Sections)
        {
            // Sections and marks are in ascending order, so the loop stops at the first one beyond
            // the fraction and clips the last strip at it.
            if (start >= fraction) break;
            AddStrip(mesh, rect, start, Mathf.Min(end, fraction), width, color);
        }
        foreach ((float position, float scale) in Marks)
        {
            if (position > fraction) break;
            GetFrame(rect, position, out Vector2 origin, out Vector2 tangent, out Vector2 outward);
            // Each mark is a quad from slightly inside the curve to outward by its scale, skewed
            // along the tangent.
            Vector2 top = origin - outward * (width * (0.37f + scale * 0.25f));
            Vector2 bottom = origin + outward * (scale * width) + tangent * (width * 0.19f);
            Vector2 side = tangent * (width * 0.075f);
            int index = mesh.currentVertCount;
            mesh.AddVert(top - side, color, Vector2.zero);
            mesh.AddVert(top + side, color, Vector2.zero);
            mesh.AddVert(bottom - side, color, Vector2.zero);
            mesh.AddVert(bottom + side, color, Vector2.zero);
            mesh.AddTriangle(index, index + 1, index + 2);
            mesh.AddTriangle(index + 2, index + 1, index + 3);
        }
    }

    private static void AddStrip(VertexHelper mesh, Rect rect, float start, float end, float width, Color32 color)
    {
        int index = mesh.currentVertCount;
        // Segment count follows section length: 0.159 to 0.405 gives ceil(36 × 0.246) = 9 segments
        // and 10 vertex pairs. AddMeter always passes end above start, so the count is at least 1.
        int subdivisions = Mathf.CeilToInt(CurveSegments * (end - start));
        for (int i = 0; i <= subdivisions; i++)
        {
            float position = Mathf.Lerp(start, end, i / (float)subdivisions);
            GetFrame(rect, position, out Vector2 center, out _, out Vector2 outward);
            Vector2 side = -outward * (width * Taper(position) * 0.5f);
            mesh.AddVert(center - side, color, Vector2.zero);
            mesh.AddVert(center + side, color, Vector2.zero);
            if (i == 0) continue;
            int vertex = index + i * 2;
            mesh.AddTriangle(vertex - 2, vertex - 1, vertex);
            mesh.AddTriangle(vertex, vertex - 1, vertex + 1);
        }
    }

    /// <summary>
    /// Narrows the width over the first and last eighth of the meter. At position 0 the factor is
    /// 0.24, near 1 it approaches 0.09, and from 0.125 to 0.875 it is 1.
    /// </summary>
    private static float Taper(float position) => Mathf.SmoothStep(0.24f, 1, position * 8) * Mathf.SmoothStep(0.09f, 1, (1 - position) * 8);

    private static void GetFrame(Rect rect, float position, out Vector2 center, out Vector2 tangent, out Vector2 outward)
    {
        bool upper = position >= UpperStart;
        var curve = upper ? UpperArc : LowerArc;
        float t = upper ? (position - UpperStart) / (1 - UpperStart) : position / LowerEnd;
        float inverse = 1 - t;
        Vector2 raw = inverse * inverse * inverse * curve.A + 3 * inverse * inverse * t * curve.B + 3 * inverse * t * t * curve.C + t * t * t * curve.D;
        // The Bézier derivative without its factor of 3, which normalization removes. Scaling by
        // the rect before normalizing keeps the tangent correct on non-square rects.
        Vector2 derivative = inverse * inverse * (curve.B - curve.A) + 2 * inverse * t * (curve.C - curve.B) + t * t * (curve.D - curve.C);
        center = rect.min + Vector2.Scale(rect.size, raw);
        tangent = Vector2.Scale(rect.size, derivative).normalized;
        outward = new Vector2(tangent.y, -tangent.x);
    }
}
