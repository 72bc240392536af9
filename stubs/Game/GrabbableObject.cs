// Stand-in for the game's item classes: Item (an item's data), GrabbableObject (an item in the
// world that a player holds, pockets, drops or places) and PhysicsProp. Held items follow their
// parent object each frame.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public sealed class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
}

public abstract class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, deactivated, isHeld, isPocketed, isHeldByEnemy, isInShipRoom, reachedFloorTarget;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void SetControlTipsForItem() => HUDManager.Instance.ChangeControlTipMultiple([], true, itemProperties);

    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
    }

    public virtual void DiscardItem()
    {
        isHeld = isPocketed = false;
        playerHeldBy = null;
        parentObject = null;
    }

    public virtual void OnPlaceObject() { }

    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.position = parentObject.position;
        transform.rotation = parentObject.rotation;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = enable;
    }
}

public class PhysicsProp : GrabbableObject;
