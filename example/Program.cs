// Plays the host's part for the Energos plug-in in one process: it loads the plug-in the way BepInEx
// would, then does what the game does with the can that the plug-in registered (spawning, holding,
// clicking, frames, saving and loading the ship) and prints what the plug-in's code gave.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

// The managers' Awake methods set their static instances, so the network manager has to exist
// before GameItem registers prefabs, and StartOfRound has to exist before the plug-in adds its
// shop item.
new GameObject("Network", typeof(NetworkManager));
new GameObject("Game", typeof(StartOfRound), typeof(HUDManager), typeof(GameNetworkManager));
List<Item> items = StartOfRound.Instance.allItemsList.itemsList;
// Two items go in first, so the can that the plug-in appends below lands at index 2.
items.AddRange([GameItem("Flashlight"), GameItem("Shovel")]);

Console.WriteLine("Load");
Type pluginType = Assembly.Load("Energos").GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
new GameObject("BepInEx").AddComponent(pluginType);
// Adding the component runs the plug-in's Awake, which appends its item, so the last entry of the
// list is the can.
Item energos = items.Last();
Console.WriteLine($"   {pluginType.GetCustomAttribute<BepInPlugin>().GUID} registered \"{energos.itemName}\" as item {items.Count - 1}, shop price {LethalLib.Modules.Items.shopItems[energos]}");
Console.WriteLine($"   patched: {string.Join(", ", Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name))}");
// This item is added after the can, at index 3, which the ship save below spawns as items[3].
items.Add(GameItem("Walkie-talkie"));

PlayerControllerB player = new GameObject("Player", typeof(PlayerControllerB)).GetComponent<PlayerControllerB>();
GameNetworkManager.Instance.localPlayerController = player;
// Moving (0, 1) walks forward, and Speed turns sprinting on, so this line measures the stub
// player's sprint with no can drunk.
player.playerActions["Move"].value = new Vector2(0, 1);
Console.WriteLine($"   sprint speed before any can: {Speed(1f):0.00} m/s");
player.playerActions["Move"].value = Vector2.zero;

Console.WriteLine("Open");
GrabbableObject can = Spawn(energos, new Vector3(1, 0, 0));
player.GrabObject(can);
Host.Step(0.05f);
Show("held", can);
Click(can);
Host.Step(0.05f);
Show("clicked, 0.05 s", can);
Host.Run(0.25f);
Show("0.30 s later", can);

Console.WriteLine("Drink");
// At 0.30 s the tab has not reached the settled age of 0.58 s in CanUseTimeline, which the label
// calls too early.
Click(can);
Show("clicked too early (0.30 s)", can);
// 0.30 s plus 0.3 s gives the 0.60 s of the next label, past the 0.58 s settle.
Host.Run(0.3f);
Click(can);
Host.Step(0.05f);
Show("clicked at 0.60 s", can);
// At 1.5 s, SipBlend clamps both 1.5 / 0.5 and 3.5 / 0.6 to 1, so the blend toward the mouth pose
// is full.
Host.Run(1.5f);
Show("1.5 s into the sip", can);
// 0.05 + 1.5 + 3.5 reaches the sip's 5 s, where (5 − elapsed) / 0.6 is no longer positive and
// SipBlend falls to 0.
Host.Run(3.5f);
Show("5 s", can);

Console.WriteLine("Effect on movement, and the HUD");
player.playerActions["Move"].value = new Vector2(0, 1);
player.sprintMeter = 0.5f;
Console.WriteLine($"   boost: sprint speed {Speed(2f):0.00} m/s, stamina {player.sprintMeter:0.00}, {Arc()}");
player.inTerminalMenu = true;
Host.Step(0.05f);
Console.WriteLine($"   boost with the terminal open: {Arc()}");
player.inTerminalMenu = false;
Host.Run(20f);
Console.WriteLine($"   fatigue: sprint speed {Speed(2f):0.00} m/s, sprinting {player.isSprinting}, stamina {player.sprintMeter:0.00}, {Arc()}");
Host.Run(40f);
Console.WriteLine($"   after 60 s: sprint speed {Speed(2f):0.00} m/s, {Arc()}");
player.playerActions["Move"].value = Vector2.zero;
// A null value reads as 0 through InputAction.ReadValue, which turns off the sprinting that Speed
// left on.
player.playerActions["Sprint"].value = null;

Console.WriteLine("Broken sip");
GrabbableObject second = Spawn(energos, new Vector3(2, 0, 0));
player.GrabObject(second);
Click(second);
Host.Run(0.6f);
Click(second);
Host.Run(1f);
Show("second can, 1 s into its sip", second);
second.PocketItem();
Host.Step(0.05f);
Show("pocketed", second);
player.GrabObject(second);
Click(second);
Host.Step(0.05f);
Show("taken out, clicked at once", second);
second.DiscardItem();
Host.Run(5f);
Show("dropped, 5 s later", second);
Console.WriteLine($"   effect after the broken sips: {Arc()}");

Console.WriteLine("Despawn and respawn");
can.DiscardItem();
// Passing false keeps the object, so the same can is spawned again below and its OnNetworkSpawn
// runs a second time.
can.NetworkObject.Despawn(false);
Console.WriteLine($"   despawned: grabbable {can.grabbable}, collider {can.GetComponent<BoxCollider>().enabled}, meshes {Meshes(can)}");
can.NetworkObject.Spawn();
Console.WriteLine($"   respawned: grabbable {can.grabbable}, collider {can.GetComponent<BoxCollider>().enabled}, meshes {Meshes(can)}");
Show("respawned, before any frame", can);

Console.WriteLine("Upright");
can.transform.rotation = Quaternion.Euler(70, 30, 10);
can.reachedFloorTarget = true;
Host.Step(0.05f);
Console.WriteLine($"   landed tipped over at (70, 30, 10): now {can.transform.eulerAngles}, up {can.transform.up}");

Console.WriteLine("Ship save");
GrabbableObject walkie = Spawn(items[3], new Vector3(3, 0, 0));
// All four objects are in the ship and spawned, and none is held because both cans were discarded,
// so SaveItemsInShip keeps each of them.
foreach (GrabbableObject item in new[] { Spawn(items[0], new Vector3(4, 0, 0)), can, second, walkie }) item.isInShipRoom = true;
string file = GameNetworkManager.Instance.currentSaveFileName;
GameNetworkManager.Instance.SaveItemsInShip();
Console.WriteLine($"   items: {string.Join(", ", items.Select(item => item.itemName))}");
Console.WriteLine($"   saved ids [{string.Join(", ", ES3.Load<int[]>("shipGrabbableItemIDs", file))}] with an identity record of {ES3.Load<string[]>("com.ralrovio.energos.ship-items.v1", file).Length} entries");
// Moving the can from index 2 to the end turns the list into Flashlight, Shovel, Walkie-talkie,
// Energos, so the saved ids 2 and 3 now name different items than they did at save time.
items.Remove(energos);
items.Add(energos);
Console.WriteLine($"   items after a change of load order: {string.Join(", ", items.Select(item => item.itemName))}");
GrabbableObject[] before = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
StartOfRound.Instance.LoadShipGrabbableItems();
GrabbableObject[] loaded = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Except(before).ToArray();
Console.WriteLine($"   loaded: {string.Join(", ", loaded.Select(item => $"{item.itemProperties.itemName} ({items.IndexOf(item.itemProperties)})"))}");
Show("a loaded can, before any frame", loaded.First(item => item.itemProperties == energos));

Item GameItem(string name)
{
    Item item = ScriptableObject.CreateInstance<Item>();
    item.name = item.itemName = name;
    item.spawnPrefab = new GameObject(name, typeof(NetworkObject), typeof(PhysicsProp));
    item.spawnPrefab.GetComponent<PhysicsProp>().itemProperties = item;
    NetworkManager.Singleton.AddNetworkPrefab(item.spawnPrefab);
    return item;
}

GrabbableObject Spawn(Item item, Vector3 position)
{
    GameObject spawned = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.identity);
    spawned.GetComponent<NetworkObject>().Spawn();
    return spawned.GetComponent<GrabbableObject>();
}

void Click(GrabbableObject item) => item.ItemActivate(true);

float Speed(float seconds)
{
    // Sprinting stays on after the call. The first second lets sprintMultiplier climb toward 2.25
    // before the distance is measured, and the stub player alone tops out at 4.6 × 2.25 = 10.35
    // m/s.
    player.playerActions["Sprint"].value = 1f;
    Host.Run(1f);
    Vector3 start = player.transform.position;
    Host.Run(seconds);
    return Vector3.Distance(start, player.transform.position) / seconds;
}

string Arc()
{
    // This takes the first Graphic under the stamina meter other than the meter itself, counting
    // inactive ones too.
    Graphic arc = player.sprintMeterUI.GetComponentsInChildren<Graphic>(true).FirstOrDefault(graphic => graphic != player.sprintMeterUI);
    if (arc == null || !arc.gameObject.activeSelf) return "arc hidden";
    // _steps is private, so it is read by reflection and shown against 432.
    int steps = (int)arc.GetType().GetField("_steps", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(arc);
    return $"arc fill {steps}/432 in {arc.drawn.colors.Last()}";
}

string Meshes(GrabbableObject item) => string.Join("/", item.GetComponentsInChildren<MeshRenderer>(true).Select(renderer => renderer.enabled ? "on" : "off"));

void Show(string moment, GrabbableObject item)
{
    // _can is a private network variable holding a long. Its value goes through
    // CanUseTimeline.Stage, so 0 prints Sealed and 1 prints Open.
    object state = item.GetType().GetField("_can", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(item);
    long value = (long)state.GetType().GetProperty("Value").GetValue(state);
    object stage = item.GetType().Assembly.GetType("Energos.CanUseTimeline").GetMethod("Stage", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [value]);
    Transform[] parts = item.GetComponentsInChildren<Transform>(true);
    Transform model = parts.FirstOrDefault(part => part.name == "Energos can"), tab = parts.FirstOrDefault(part => part.name == "Energos pull tab");
    // MoveLid turns the tab by −angle about x, which localEulerAngles reports as 360 − angle. A
    // 12° tab reads 348, and (360 − 348) % 360 gives back 12, while a flat tab gives 360 % 360 =
    // 0.
    string lid = tab == null ? "lid not built" : $"tab {(360 - tab.localEulerAngles.x) % 360:0.0}°, opening {(parts.First(part => part.name == "Energos dark opening").gameObject.activeSelf ? "shown" : "hidden")}";
    // The pose is printed only for a can held in the hand, because a pocketed or dropped can has
    // no hand pose.
    string hold = item.isHeld && !item.isPocketed && model != null ? $", can {Vector3.Distance(model.position, player.gameplayCamera.transform.position):0.00} m from the eyes, gesture {player.playerBodyAnimator.GetBool("useTZPItem")}, activatingItem {player.activatingItem}" : "";
    AudioSource audio = item.GetComponent<AudioSource>();
    // Tips are printed only while the can is held. The sounds list every clip this can's source
    // has played, in order.
    Console.WriteLine($"   {moment}: {stage}, {lid}{hold}, tips [{(item.isHeld ? string.Join(" | ", HUDManager.Instance.controlTips) : "")}], sounds [{string.Join(", ", audio.played.Select(clip => clip.name))}]");
}
