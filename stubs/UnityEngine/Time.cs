// Stand-in for Unity's Time and player loop. The host (the example or a test) calls Host.Step to
// run one frame: time advances, then Update and LateUpdate run on every enabled behaviour of a live
// object, then dirty UI graphics rebuild their meshes.
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine;

public static class Time
{
    public static float deltaTime { get; private set; }
    public static double timeAsDouble { get; private set; }
    public static double unscaledTimeAsDouble => timeAsDouble;
    public static float time => (float)timeAsDouble;

    internal static void Advance(float seconds)
    {
        deltaTime = seconds;
        timeAsDouble += seconds;
    }
}

public static class Host
{
    public static void Step(float deltaTime)
    {
        Time.Advance(deltaTime);
        Behaviour[] running = Object.FindObjectsOfType<Behaviour>();
        foreach (Behaviour part in running.Where(part => part.enabled)) part.Invoke("Update");
        foreach (Behaviour part in running.Where(part => part.enabled)) part.Invoke("LateUpdate");
        foreach (Graphic graphic in Object.FindObjectsOfType<Graphic>()) graphic.Rebuild();
    }

    /// <summary>Runs frames of the given length until the given seconds have passed.</summary>
    public static void Run(float seconds, float deltaTime = 0.05f)
    {
        for (float left = seconds; left > 1e-4f; left -= deltaTime) Step(Mathf.Min(deltaTime, left));
    }
}
