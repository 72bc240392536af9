// Stand-in for LethalLib's item modules: a network prefab goes to the network manager's prefab
// list, and a shop item joins the game's item list with its price.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules;

public static class NetworkPrefabs
{
    public static void RegisterNetworkPrefab(GameObject prefab) => NetworkManager.Singleton.AddNetworkPrefab(prefab);
}

public static class Items
{
    /// <summary>The registered shop items and their prices.</summary>
    public static readonly Dictionary<Item, int> shopItems = [];

    public static void RegisterShopItem(Item shopItem, int price)
    {
        shopItems[shopItem] = price;
        StartOfRound.Instance.allItemsList.itemsList.Add(shopItem);
    }
}
