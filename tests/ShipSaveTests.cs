// The ship save job and its branches: saved can ids are kept on the can, ids that now land on the
// can are remapped or skipped, and a missing or mismatched record skips every id on the can.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Energos.Tests;

/// <summary>
/// Each test gets a fresh save name and a copy of the shared item list. It rearranges that list,
/// saves spawned items, and loads them back through the game's patched methods. Dispose then puts
/// the list back. Saved ids are indexes into the item list, as the raw id 2 below shows, so
/// reordering the list between Save and Load changes what each id means.
/// </summary>
public sealed class ShipSaveTests : IDisposable
{
    /// <summary>
    /// Created once for all tests and registered as network prefabs. They join the item list only
    /// when Arrange puts them there.
    /// </summary>
    private static readonly Item Can = Game.Can, Flashlight = GameItem("Flashlight"), Shovel = GameItem("Shovel"), Walkie = GameItem("Walkie-talkie");
    private readonly List<Item> _items = Game.Items;
    private readonly Item[] _original;
    /// <summary>
    /// A new GUID per test keeps each test's ES3 data apart. It is also set as the game's current
    /// save file name.
    /// </summary>
    private readonly string _file = GameNetworkManager.Instance.currentSaveFileName = Guid.NewGuid().ToString();

    /// <summary>
    /// Copied before any test reorders the list, so Dispose can restore it for later tests.
    /// </summary>
    public ShipSaveTests() => _original = [.. _items];

    public void Dispose() => Arrange(_original);

    [Fact]
    public void Loading_after_the_item_list_changed_keeps_every_item()
    {
        Save([Flashlight, Shovel, Can, Walkie], Flashlight, Can, Walkie);
        // The plug-in's record holds one entry per item in the list at save time, four here, even
        // though only three items were in the ship.
        Assert.Equal(4, ES3.Load<string[]>("com.ralrovio.energos.ship-items.v1", _file).Length);
        // Saved ids are 0, 2 and 3. In the load list the walkie-talkie is 2 and the can is 3, so
        // without remapping the two would swap. The names show each came back as itself.
        Assert.Equal(["Energos", "Flashlight", "Walkie-talkie"], Load(Flashlight, Shovel, Walkie, Can));
    }

    [Fact]
    public void An_id_on_the_can_whose_item_is_gone_is_skipped()
    {
        Save([Flashlight, Can, Walkie], Can, Walkie);
        // Saved ids are 1 (the can) and 2 (the walkie-talkie). In the load list the can is 2 and
        // the walkie-talkie is gone, so its id, which now lands on the can, is skipped.
        Assert.Equal(["Energos"], Load(Flashlight, Shovel, Can));
    }

    [Fact]
    public void Without_a_record_an_id_on_the_can_is_skipped()
    {
        // Only the game's own keys are written, with no plug-in record, so id 2, which is the can
        // in this list, is dropped.
        ES3.Save("shipGrabbableItemPos", new[] { Vector3.zero }, _file);
        ES3.Save("shipGrabbableItemIDs", new[] { 2 }, _file);
        Assert.Empty(Load(Flashlight, Shovel, Can));
    }

    [Fact]
    public void A_record_of_another_save_is_not_trusted()
    {
        Save([Flashlight, Can], Flashlight, Can);
        // Overwriting the positions after saving makes the record disagree with the save. Id 1 on
        // the can is skipped, while the flashlight's id 0 still loads.
        ES3.Save("shipGrabbableItemPos", new[] { Vector3.up, Vector3.up }, _file);
        Assert.Equal(["Flashlight"], Load(Flashlight, Can));
    }

    private void Arrange(IEnumerable<Item> items)
    {
        Item[] list = [.. items];
        // The list is changed in place because _items is the game's own item list.
        _items.Clear();
        _items.AddRange(list);
    }

    /// <summary>Spawns the items in the ship, saves it and takes them away again.</summary>
    private void Save(Item[] list, params Item[] inShip)
    {
        Arrange(list);
        // Each item spawns at x equal to its index, so the saved positions differ.
        GrabbableObject[] spawned = inShip.Select((item, index) => Game.Spawn(item, new Vector3(index, 0, 0))).ToArray();
        foreach (GrabbableObject item in spawned) item.isInShipRoom = true;
        GameNetworkManager.Instance.SaveItemsInShip();
        // Despawned after saving, so loading cannot mistake them for items it loaded.
        foreach (GrabbableObject item in spawned) item.NetworkObject.Despawn();
    }

    private string[] Load(params Item[] list)
    {
        Arrange(list);
        GrabbableObject[] before = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        StartOfRound.Instance.LoadShipGrabbableItems();
        // Objects present before loading are excluded, leaving only what LoadShipGrabbableItems
        // spawned.
        GrabbableObject[] loaded = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Except(before).ToArray();
        foreach (GrabbableObject item in loaded) item.NetworkObject.Despawn();
        // Sorted so the assertions do not depend on spawn order.
        return [.. loaded.Select(item => item.itemProperties.itemName).Order()];
    }

    private static Item GameItem(string name)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        // A plain PhysicsProp prefab whose itemProperties points back at this item.
        item.spawnPrefab = new GameObject(name, typeof(NetworkObject), typeof(PhysicsProp));
        item.spawnPrefab.GetComponent<PhysicsProp>().itemProperties = item;
        NetworkManager.Singleton.AddNetworkPrefab(item.spawnPrefab);
        return item;
    }
}
