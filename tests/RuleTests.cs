// The rules that the jobs rest on: the packed can state, the sip's gates and breaks, the effect's
// phases and the arc's fill steps.
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Energos.Tests;

/// <summary>
/// Checks the timing rules directly on numbers, then checks a few gates through a real player and
/// can with Game's helpers and the frame loop. Can state is a packed long that Stage, Elapsed and
/// HasBurp read back, and the effect's phase comes from elapsed seconds alone.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public void Timeline_reads_back_what_was_packed()
    {
        Assert.Equal(CanStage.Sealed, CanUseTimeline.Stage(0L));
        Assert.Equal(CanStage.Open, CanUseTimeline.Stage(1L));
        // Packed state 1, read at time 0.6, counts at least 0.58 s elapsed, which is enough to
        // pass the sip gate.
        Assert.True(CanUseTimeline.Elapsed(1L, 0.6) >= 0.58f);
        long drinking = CanUseTimeline.Action(CanStage.Drinking, 1234.567);
        Assert.Equal(CanStage.Drinking, CanUseTimeline.Stage(drinking));
        // Elapsed is now minus the packed start: 1237.067 − 1234.567 = 2.5, exact to three
        // decimals, so packing keeps millisecond precision at this size of time.
        Assert.Equal(2.5f, CanUseTimeline.Elapsed(drinking, 1237.067), 3);
        Assert.False(CanUseTimeline.HasBurp(drinking));
        // Finish with a second argument of 0.1 yields an empty can with a burp, and with 0.9 one
        // without, so that argument decides the burp.
        Assert.Equal(CanStage.Empty, CanUseTimeline.Stage(CanUseTimeline.Finish(10, 0.1f)));
        Assert.True(CanUseTimeline.HasBurp(CanUseTimeline.Finish(10, 0.1f)));
        Assert.False(CanUseTimeline.HasBurp(CanUseTimeline.Finish(10, 0.9f)));
    }

    [Fact]
    public void Tab_peaks_then_settles_and_the_sip_blends_in_and_out()
    {
        Assert.Equal(0f, CanUseTimeline.TabAngle(CanStage.Sealed, 3f));
        float peak = CanUseTimeline.TabAngle(CanStage.Open, 0.17f);
        // The tab rises to a peak near 0.17 s and has fallen again by 0.4 s.
        Assert.True(peak > CanUseTimeline.TabAngle(CanStage.Open, 0.08f) && peak > CanUseTimeline.TabAngle(CanStage.Open, 0.4f));
        // At 0.58 s open, the angle equals a drinking can's starting angle, so a sip begins
        // without a jump. After 9 s open, it matches the empty can's angle.
        Assert.Equal(CanUseTimeline.TabAngle(CanStage.Drinking, 0f), CanUseTimeline.TabAngle(CanStage.Open, 0.58f));
        Assert.Equal(CanUseTimeline.TabAngle(CanStage.Empty, 0f), CanUseTimeline.TabAngle(CanStage.Open, 9f));
        // SipBlend is 0 at both ends of the five-second sip and 1 at its midpoint.
        Assert.Equal([0f, 1f, 0f], [CanUseTimeline.SipBlend(0f), CanUseTimeline.SipBlend(2.5f), CanUseTimeline.SipBlend(5f)]);
    }

    [Fact]
    public void A_sip_needs_the_can_open_for_0_58_s_and_no_effect_running()
    {
        PlayerControllerB player = Game.Player();
        EnergosProp can = Game.Held(player);
        can.ItemActivate(true);
        // The second click comes 0.5 s after opening, short of 0.58 s, so the can stays open.
        Host.Run(0.5f);
        can.ItemActivate(true);
        Assert.Equal(CanStage.Open, Game.Stage(can));
        // By now 0.6 s have passed, clearing the time gate, but a running effect still blocks the
        // sip.
        EnergyEffect.Start(player);
        Host.Run(0.1f);
        can.ItemActivate(true);
        Assert.Equal(CanStage.Open, Game.Stage(can));
    }

    [Fact]
    public void A_sip_breaks_when_the_holder_dies()
    {
        PlayerControllerB player = Game.Player();
        EnergosProp can = Game.Sipping(player);
        // One frame after death the sip must fall back to open state 1 and the animation flag must
        // clear.
        player.isPlayerDead = true;
        Host.Step(0.05f);
        Assert.Equal(1L, Game.State(can));
        Assert.False(player.playerBodyAnimator.GetBool("useTZPItem"));
    }

    /// <summary>
    /// A negative elapsed time counts as boost with the full 20 s left. Boost ends at 20 s and
    /// fatigue at 60 s. Remaining counts down to the end of the current phase: at 20 s fatigue has
    /// 40 s left, and at 60 s nothing is left.
    /// </summary>
    [Theory]
    [InlineData(-5, (int)EnergyPhase.Boost, 20)]
    [InlineData(19.5, (int)EnergyPhase.Boost, 0.5)]
    [InlineData(20, (int)EnergyPhase.Fatigue, 40)]
    [InlineData(59.5, (int)EnergyPhase.Fatigue, 0.5)]
    [InlineData(60, (int)EnergyPhase.None, 0)]
    public void Effect_phases_change_at_20_and_60_seconds(double elapsed, int phase, double remaining)
    {
        Assert.Equal((EnergyPhase)phase, EnergyEffect.Evaluate(elapsed, out double left));
        Assert.Equal(remaining, left, 6);
    }

    [Fact]
    public void Arc_fill_keeps_any_positive_fraction_and_redraws_only_on_a_change()
    {
        Color32 green = new(131, 221, 65, 255), orange = new(233, 136, 47, 255);
        EnergyArc arc = Game.Arc();
        // A zero fraction draws only the track, and even a fraction of 0.0001 must add vertices to
        // it.
        int track = Game.Draw(arc, 0f, green).positions.Count;
        VertexHelper sliver = Game.Draw(arc, 0.0001f, green);
        Assert.True(sliver.positions.Count > track);
        // Drawing the same fraction and colour again returns the same VertexHelper, so nothing was
        // rebuilt. A colour change alone must still redraw.
        Assert.Same(sliver, Game.Draw(arc, 0.0001f, green));
        Assert.Equal(orange, Game.Draw(arc, 0.0001f, orange).colors[^1]);
    }
}
