// One short test for each of the plug-in's jobs, run through the can that the plug-in registered.
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Energos.Tests;

/// <summary>
/// Drives the registered can through the frame loop: each test makes a fresh player with
/// Game.Player and moves time with Host.Run or Host.Step. It then reads the can's packed state, the
/// HUD tips, the sounds played and the transforms of named parts. The plug-in loads once in Game's
/// static constructor, so all tests share one scene and one item list. The test that flips the
/// global IsServer flag puts it back in a finally block.
/// </summary>
public sealed class JobTests
{
    [Fact]
    public void Load_registers_the_can_and_installs_both_patches()
    {
        // Same checks reference identity, so the prefab's EnergosProp must point at the very Item
        // that was registered, not a copy.
        Assert.Same(Game.Can, Game.Can.spawnPrefab.GetComponent<EnergosProp>().itemProperties);
        Assert.Contains(Game.Can, StartOfRound.Instance.allItemsList.itemsList);
        Assert.True(LethalLib.Modules.Items.shopItems.ContainsKey(Game.Can));
        Assert.True(Game.Spawn(Game.Can).IsSpawned);
        // Names are sorted before comparing, so the order in which patches were installed does not
        // matter. An extra patched method would still fail the test.
        string[] patched = Harmony.GetAllPatchedMethods().Select(method => method.Name).ToArray();
        Assert.Equal(["LoadShipGrabbableItems", "SaveItemsInShip", "Update"], patched.Order());
    }

    [Fact]
    public void Open_on_a_client_opens_the_can_and_moves_the_lid()
    {
        // Runs as a client, not a host. The finally block restores the flag because every later
        // test uses this same NetworkManager.
        NetworkManager.Singleton.IsServer = false;
        try
        {
            EnergosProp can = Game.Held(Game.Player());
            Assert.Equal(["Open can: [LMB]"], HUDManager.Instance.controlTips);
            // Stage, sound and tip are read right after the click with no frame run, so the client
            // must apply them at once.
            can.ItemActivate(true);
            Assert.Equal(CanStage.Open, Game.Stage(can));
            Assert.Equal([CanAppearance.Assets.OpenSound], can.GetComponent<AudioSource>().played);
            Assert.Equal(["Drink: [LMB]"], HUDManager.Instance.controlTips);
            // A fifth of a second of frames lets the opening animation show the dark opening and
            // turn the pull tab.
            Host.Run(0.2f);
            Assert.True(Game.Part(can, "Energos dark opening").gameObject.activeSelf);
            Assert.NotEqual(Quaternion.identity, Game.Part(can, "Energos pull tab").localRotation);
        }
        finally
        {
            NetworkManager.Singleton.IsServer = true;
        }
    }

    [Fact]
    public void Drink_runs_a_five_second_sip_then_starts_the_effect()
    {
        PlayerControllerB player = Game.Player();
        // Game.Sipping clicks, waits 0.6 s, clicks again and runs 1 s, so the sip is 1 s in here.
        EnergosProp can = Game.Sipping(player);
        Assert.Equal(CanStage.Drinking, Game.Stage(can));
        Assert.True(player.playerBodyAnimator.GetBool("useTZPItem") && player.activatingItem);
        Assert.Single(can.GetComponent<AudioSource>().played, CanAppearance.Assets.SipSound);
        // While sipping, the can body must sit within 0.2 units of the camera.
        Assert.True(Vector3.Distance(Game.Part(can, "Energos can").position, player.gameplayCamera.transform.position) < 0.2f);
        // 4.1 s more takes the sip from 1 s to 5.1 s, just past its five seconds. The can must be
        // empty, the animation flags off and the boost running.
        Host.Run(4.1f);
        Assert.Equal(CanStage.Empty, Game.Stage(can));
        Assert.False(player.playerBodyAnimator.GetBool("useTZPItem") || player.activatingItem);
        Assert.Equal(EnergyPhase.Boost, EnergyEffect.Phase(player));
    }

    [Fact]
    public void Broken_sip_leaves_the_can_open_and_drinkable_at_once()
    {
        PlayerControllerB player = Game.Player();
        EnergosProp can = Game.Sipping(player);
        // Pocketing the can mid-sip breaks the sip. State 1 is what Stage reads as Open in
        // RuleTests, so the can falls back to plain open.
        can.PocketItem();
        Assert.Equal(1L, Game.State(can));
        // Five seconds later no effect has begun, so a broken sip grants nothing.
        Host.Run(5f);
        Assert.Equal(EnergyPhase.None, EnergyEffect.Phase(player));
        player.GrabObject(can);
        // One click after grabbing again starts drinking, because the can has been open far longer
        // than the 0.58 s gate.
        can.ItemActivate(true);
        Assert.Equal(CanStage.Drinking, Game.Stage(can));
    }

    [Fact]
    public void Effect_boosts_then_tires_the_sprint()
    {
        PlayerControllerB player = Game.Player();
        Game.StartSip(Game.Held(player));
        // 5.1 s covers the five-second sip that StartSip began, so the boost is running when
        // sprinting starts.
        Host.Run(5.1f);
        player.playerActions["Move"].value = new Vector2(0, 1);
        player.playerActions["Sprint"].value = 1f;
        // A half-full meter shows whether the boost refills stamina: it must pass 0.99 within 2 s.
        player.sprintMeter = 0.5f;
        Host.Run(2f);
        // Stride is the frame's speed factor. Dividing out the game's sprintMultiplier leaves the
        // boost's own factor of 1.25.
        Assert.Equal(1.25f, Stride(player) / player.sprintMultiplier, 3);
        Assert.True(player.sprintMeter > 0.99f);
        // The effect began about 0.1 s before sprinting, so after 2 s, one Stride frame and 20 s
        // it is about 22 s in, past the 20 s boost and into fatigue.
        Host.Run(20f);
        // With 2.25 capped to 1, a stride of 0.75 means fatigue scales speed by 0.75.
        player.sprintMultiplier = 2.25f;
        // Fatigue caps the multiplier at 1 before scaling it.
        Assert.Equal(0.75f, Stride(player), 3);
        // Fatigue also stops sprinting while Sprint is still held.
        Assert.False(player.isSprinting);
    }

    [Fact]
    public void Hud_arc_shows_the_phase_and_hides()
    {
        PlayerControllerB player = Game.Player();
        Game.StartSip(Game.Held(player));
        // The sip began 0.6 s into StartSip, so after 10 s more the effect is about 5 s into its
        // 20 s boost.
        Host.Run(10f);
        EnergyArc arc = player.sprintMeterUI.GetComponentsInChildren<EnergyArc>(true).Single();
        EnergyEffect.Read(player, out double remaining);
        // The HUD arc must match a fresh arc drawn in green at the share of the boost still left,
        // so it shows time remaining.
        Assert.Equal(Game.Draw(Game.Arc(), (float)(remaining / EnergyEffect.BoostSeconds), new Color32(131, 221, 65, 255)).positions, arc.drawn.positions);
        Assert.Equal(new Color32(131, 221, 65, 255), arc.drawn.colors.Last());
        // Opening the terminal must hide the arc within one frame.
        player.inTerminalMenu = true;
        Host.Step(0.05f);
        Assert.False(arc.gameObject.activeSelf);
        player.inTerminalMenu = false;
        // This brings the effect just past 20 s (5 + 0.05 + 15), so it is in fatigue, which the
        // arc draws in orange.
        Host.Run(15f);
        Assert.True(arc.gameObject.activeSelf);
        Assert.Equal(new Color32(233, 136, 47, 255), arc.drawn.colors.Last());
        // 40 s more passes the 60 s end of the effect, so the arc hides.
        Host.Run(40f);
        Assert.False(arc.gameObject.activeSelf);
    }

    [Fact]
    public void Despawn_and_respawn_restore_the_can()
    {
        GrabbableObject can = Game.Spawn(Game.Can);
        // A freshly spawned can is sealed, so its dark opening starts hidden.
        Assert.False(Game.Part(can, "Energos dark opening").gameObject.activeSelf);
        // Despawning must make the can ungrabbable and turn off its collider. Spawning again must
        // restore both, and every renderer too.
        can.NetworkObject.Despawn(false);
        Assert.False(can.grabbable || can.GetComponent<BoxCollider>().enabled);
        can.NetworkObject.Spawn();
        Assert.True(can.grabbable && can.GetComponent<BoxCollider>().enabled);
        Assert.All(can.GetComponentsInChildren<MeshRenderer>(true), renderer => Assert.True(renderer.enabled));
    }

    [Fact]
    public void A_can_resting_on_the_floor_stands_upright()
    {
        GrabbableObject can = Game.Spawn(Game.Can);
        // Tilted 70° on X and 10° on Z with a 30° yaw. One frame resting on the floor must stand
        // it upright (up · world up = 1) and keep the yaw.
        can.transform.rotation = Quaternion.Euler(70, 30, 10);
        can.reachedFloorTarget = true;
        Host.Step(0.05f);
        Assert.Equal(1f, Vector3.Dot(can.transform.up, Vector3.up), 4);
        Assert.Equal(30f, can.transform.eulerAngles.y, 3);
    }

    /// <summary>One frame's distance over the distance that unscaled walking covers.</summary>
    private static float Stride(PlayerControllerB player)
    {
        Vector3 start = player.transform.position;
        Host.Step(0.05f);
        // Frame distance over movementSpeed × 0.05 is the speed factor. For example, with
        // movementSpeed 4, a frame that moves 0.25 instead of 0.2 gives 1.25.
        return Vector3.Distance(start, player.transform.position) / (player.movementSpeed * 0.05f);
    }
}
