// Stand-in for the game's HUDManager (keeps the control tips it is given), GameNetworkManager
// (the local player, the save file, saving the ship's items) and StartOfRound (the item list,
// loading the ship's items). Ship items are saved as positions, then ids that index the item list.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public sealed class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public string[] controlTips = [];
    private void Awake() => Instance = this;
    /// <summary>
    /// The lines are only stored here, and holdingItem and itemProperties are ignored, whereas the
    /// game writes the lines to its HUD text.
    /// </summary>
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) => controlTips = allLines;
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    private void Awake() => Instance = this;

    public void SaveItemsInShip()
    {
        GrabbableObject[] items = FindObjectsOfType<GrabbableObject>().Where(item => item.IsSpawned && item.isInShipRoom && !item.isHeld).ToArray();
        List<Item> list = StartOfRound.Instance.allItemsList.itemsList;
        ES3.Save("shipGrabbableItemPos", items.Select(item => item.transform.position).ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemIDs", items.Select(item => list.IndexOf(item.itemProperties)).ToArray(), currentSaveFileName);
    }
}

public sealed class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = [];
}

public sealed class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AllItemsList allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
    private void Awake() => Instance = this;

    public void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        if (!ES3.KeyExists("shipGrabbableItemIDs", file)) return;
        int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", file);
        Vector3[] positions = ES3.Load<Vector3[]>("shipGrabbableItemPos", file);
        for (int i = 0; i < ids.Length && i < positions.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count) continue;
            GameObject spawned = Instantiate(allItemsList.itemsList[ids[i]].spawnPrefab, positions[i], Quaternion.identity);
            spawned.GetComponent<GrabbableObject>().isInShipRoom = true;
            spawned.GetComponent<NetworkObject>().Spawn();
        }
    }
}
