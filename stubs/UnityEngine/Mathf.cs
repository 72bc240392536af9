// Stand-in for Unity's Mathf, Random, Rect and Color32: the members the plug-in calls.
using System;

namespace UnityEngine;

/// <summary>
/// Float math, a random float, a rect and a byte colour. Random.value uses System.Random.NextDouble
/// here, so it never returns 1, unlike Unity, whose range includes 1.
/// </summary>
public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI / 180, Rad2Deg = 180 / PI;
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = t * t * (3 - 2 * t);
        return from + (to - from) * t;
    }
}

public static class Random
{
    private static readonly System.Random Source = new();
    public static float value => (float)Source.NextDouble();
}

public struct Rect(float x, float y, float width, float height)
{
    public float x = x, y = y, width = width, height = height;
    public Vector2 min => new(x, y);
    public Vector2 size => new(width, height);
}

public struct Color32(byte r, byte g, byte b, byte a)
{
    public byte r = r, g = g, b = b, a = a;
    public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
}
