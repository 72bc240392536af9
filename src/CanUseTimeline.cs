/*
 * Packs a can's use state into one long: the stage in the low two bits, the burp flag in bit 2 and
 * the server time of the last action, in milliseconds, above them. 0 is a sealed can and 1 an open
 * can stamped at time 0, long before any sip could start. Every client reads the same long and
 * derives the lid pose and the sip's progress from its stamp and the server time.
 */
using System;
using UnityEngine;

namespace Energos;

internal static class CanUseTimeline
{
    private const long StageMask = 3;
    private const long BurpFlag = 4;
    private const int StampShift = 3;
    private const float BurpChance = 0.3f;
    /// <summary>
    /// The tab lifts to its peak angle by 0.17 s after opening and settles back by 0.58 s.
    /// </summary>
    private const float PeakAge = 0.17f;
    private const float SettledAge = 0.58f;
    private const float PeakAngle = 75f;
    private const float SettledAngle = 12f;
    /// <summary>
    /// The can reaches the mouth 0.5 s into the sip and leaves it over the last 0.6 s of 5.
    /// </summary>
    private const float RaiseSeconds = 0.5f;
    private const float LowerSeconds = 0.6f;
    private const float SipSeconds = 5f;

    internal static CanStage Stage(long state) => (CanStage)(state & StageMask);

    internal static float Elapsed(long state, double serverTime) => (float)(serverTime - (state >> StampShift) / 1000d);

    internal static long Action(CanStage stage, double time) => ((long)Math.Round(time * 1000) << StampShift) | (long)stage;

    /// <summary>
    /// An Empty value stamped at time, which burps when random falls under the burp chance.
    /// </summary>
    internal static long Finish(double time, float random) => Action(CanStage.Empty, time) | (random < BurpChance ? BurpFlag : 0);

    internal static bool HasBurp(long state) => (state & BurpFlag) != 0;

    internal static float TabAngle(CanStage stage, float age) => stage switch
    {
        CanStage.Sealed => 0f,
        CanStage.Open when age < PeakAge => Mathf.SmoothStep(0f, PeakAngle, age / PeakAge),
        CanStage.Open => Mathf.SmoothStep(PeakAngle, SettledAngle, (age - PeakAge) / (SettledAge - PeakAge)),
        _ => SettledAngle
    };

    internal static float SipBlend(float elapsed) =>
        Mathf.SmoothStep(0f, 1f, elapsed / RaiseSeconds) * Mathf.SmoothStep(0f, 1f, (SipSeconds - elapsed) / LowerSeconds);
}
