/*
 * The BepInEx entry point. Awake builds the can's prefab in code: a network object with a
 * collider, an audio source, its appearance and the EnergosProp item. It registers the prefab
 * with the game as a network prefab and a shop item, then installs the movement and ship save
 * patches.
 */
using BepInEx;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace Energos;

[BepInPlugin(Id, "Energos", "1.0.0")]
internal sealed class EnergosPlugin : BaseUnityPlugin
{
    private const string Id = "com.ralrovio.energos";
    private const int Price = 25;

    private void Awake()
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.itemName = "Energos";
        GameObject prefab = new("Energos", typeof(NetworkObject), typeof(BoxCollider), typeof(AudioSource), typeof(CanAppearance), typeof(EnergosProp));
        prefab.GetComponent<EnergosProp>().itemProperties = item;
        item.spawnPrefab = prefab;
        NetworkPrefabs.RegisterNetworkPrefab(prefab);
        Items.RegisterShopItem(item, Price);
        EnergyMovement.Install(Id, Logger);
        EnergosShipSave.Install(Logger);
    }
}
