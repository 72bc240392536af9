// The host's part for the tests, as in the example: the game's objects and the plug-in, loaded once
// through its Awake; a new local player per test, holding cans made from the registered prefab.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Energos.Tests;

internal static class Game
{
    internal static readonly Item Can;

    static Game()
    {
        new GameObject("Network", typeof(NetworkManager));
        new GameObject("Game", typeof(StartOfRound), typeof(HUDManager), typeof(GameNetworkManager));
        new GameObject("BepInEx").AddComponent<EnergosPlugin>();
        Can = StartOfRound.Instance.allItemsList.itemsList.Single();
    }

    internal static List<Item> Items => StartOfRound.Instance.allItemsList.itemsList;

    internal static PlayerControllerB Player()
    {
        PlayerControllerB player = new GameObject("Player", typeof(PlayerControllerB)).GetComponent<PlayerControllerB>();
        GameNetworkManager.Instance.localPlayerController = player;
        return player;
    }

    internal static GrabbableObject Spawn(Item item, Vector3 position = default)
    {
        GameObject spawned = Object.Instantiate(item.spawnPrefab, position, Quaternion.identity);
        spawned.GetComponent<NetworkObject>().Spawn();
        return spawned.GetComponent<GrabbableObject>();
    }

    internal static EnergosProp Held(PlayerControllerB player)
    {
        EnergosProp can = (EnergosProp)Spawn(Can);
        player.GrabObject(can);
        return can;
    }

    /// <summary>Opens a held can, waits until a sip may start and clicks again.</summary>
    internal static void StartSip(EnergosProp can)
    {
        can.ItemActivate(true);
        Host.Run(0.6f);
        can.ItemActivate(true);
    }

    /// <summary>A can that the player has been sipping for one second.</summary>
    internal static EnergosProp Sipping(PlayerControllerB player)
    {
        EnergosProp can = Held(player);
        StartSip(can);
        Host.Run(1f);
        return can;
    }

    internal static long State(EnergosProp can) =>
        ((NetworkVariable<long>)typeof(EnergosProp).GetField("_can", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(can)).Value;

    internal static CanStage Stage(EnergosProp can) => CanUseTimeline.Stage(State(can));

    internal static Transform Part(Component can, string name) => can.GetComponentsInChildren<Transform>(true).SingleOrDefault(part => part.name == name);

    /// <summary>An arc on a rect the size of the stamina image.</summary>
    internal static EnergyArc Arc()
    {
        GameObject surface = new("Arc", typeof(RectTransform));
        ((RectTransform)surface.transform).sizeDelta = new Vector2(120, 120);
        return surface.AddComponent<EnergyArc>();
    }

    internal static VertexHelper Draw(EnergyArc arc, float fraction, Color32 fill)
    {
        arc.SetTime(fraction, fill);
        Host.Step(0f);
        return arc.drawn;
    }
}
