// Stand-in for the game's player: a camera with an item holder, a body animator, the stamina meter
// image, the move and sprint actions, and an Update that sprints from the "Sprint" action, spends
// and refills stamina and moves by vector * sprintMultiplier.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff;

public sealed class PlayerControllerB : MonoBehaviour
{
    public Camera gameplayCamera;
    public Transform localItemHolder;
    public Animator playerBodyAnimator;
    public Image sprintMeterUI;
    public readonly Dictionary<string, InputAction> playerActions = new() { ["Move"] = new("Move"), ["Sprint"] = new("Sprint") };
    public bool isPlayerDead, activatingItem, isSprinting, isExhausted, inTerminalMenu;
    public float sprintMeter = 1f, sprintTime = 11f, movementSpeed = 4.6f, sprintMultiplier = 1f;

    private void Awake()
    {
        gameplayCamera = new GameObject("Player camera", typeof(Camera)).GetComponent<Camera>();
        gameplayCamera.transform.SetParent(transform, false);
        gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
        localItemHolder = new GameObject("Item holder").transform;
        localItemHolder.SetParent(gameplayCamera.transform, false);
        localItemHolder.localPosition = new Vector3(0.2f, -0.25f, 0.4f);
        playerBodyAnimator = gameObject.AddComponent<Animator>();
        sprintMeterUI = new GameObject("Sprint meter", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        sprintMeterUI.rectTransform.sizeDelta = new Vector2(120, 120);
    }

    /// <summary>The game's grab: the item is held in the hand and shows its tips.</summary>
    public void GrabObject(GrabbableObject item)
    {
        item.isHeld = true;
        item.isPocketed = false;
        item.playerHeldBy = this;
        item.parentObject = localItemHolder;
        item.EnableItemMeshes(true);
        item.SetControlTipsForItem();
    }

    private void Update()
    {
        if (isPlayerDead) return;
        Vector2 move = playerActions["Move"].ReadValue<Vector2>();
        float sprint = playerActions["Sprint"].ReadValue<float>();
        isSprinting = sprint > 0.3f && !isExhausted && sprintMeter > 0f;
        sprintMeter = Mathf.Clamp01(sprintMeter + Time.deltaTime / (isSprinting ? -sprintTime : sprintTime + 4f));
        if (sprintMeter <= 0f) isExhausted = true;
        else if (isExhausted && sprintMeter > 0.2f) isExhausted = false;
        sprintMultiplier = Mathf.Lerp(sprintMultiplier, isSprinting ? 2.25f : 1f, Time.deltaTime * 4f);
        Vector3 vector = transform.rotation * new Vector3(move.x, 0, move.y);
        transform.position += vector * sprintMultiplier * (movementSpeed * Time.deltaTime);
    }
}
