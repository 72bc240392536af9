/*
 * Tracks the can's whole use state in one server-clocked long, read and written through
 * CanUseTimeline as a stage plus a start time. The owning instance advances it: a click opens a
 * sealed can or starts a sip. LateUpdate then finishes the sip after five seconds and starts the
 * local energy effect, or writes 1 when the sip is broken. Every client derives the lid pose,
 * sounds, drink gesture and control tips from that value and the server time. A separate Harmony
 * patch wraps the game's saving and loading of ship item ids. It stores a fingerprinted identity
 * record so that saved ids pointing at the can are remapped or skipped when the item list changes.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Energos;

internal sealed class EnergosProp : PhysicsProp
{
    /// <summary>
    /// Shared packed state that every client reads and only the owner (the holder) writes; it starts
    /// at 0 on spawn.
    /// </summary>
    private readonly NetworkVariable<long> _can = new(
        0L,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Owner);
    private CanAppearance _appearance;
    private AudioSource _audio;
    /// <summary>
    /// Player whose body animator currently has the drink flag set, kept so that exact flag can be
    /// cleared later.
    /// </summary>
    private PlayerControllerB _animatedPlayer;
    /// <summary>
    /// The starter and the exact value written for this sip; LateUpdate aborts the sip when either
    /// no longer matches.
    /// </summary>
    private PlayerControllerB _sipStarter;
    private long _localSip;
    /// <summary>
    /// Makes the sip sound play at most once per drinking value; a new drinking value resets it.
    /// </summary>
    private bool _sipAudioPlayed;
    /// <summary>
    /// True only when SetDrinkGesture itself set activatingItem, so it clears only what it set.
    /// </summary>
    private bool _lockedLocalAction;
    /// <summary>
    /// Marks a despawn so that a later respawn of the same object restores its grab, collider and
    /// mesh state.
    /// </summary>
    private bool _despawned;
    private CanAppearance Appearance => _appearance ??= GetComponent<CanAppearance>();
    private AudioSource Audio => _audio ??= GetComponent<AudioSource>();

    private static readonly string[] OpenTip = ["Open can: [LMB]"];
    private static readonly string[] DrinkTip = ["Drink: [LMB]"];

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // On a respawn the collider is enabled only when the can is not held, and the meshes are
        // shown unless it is pocketed.
        if (_despawned)
        {
            _despawned = false;
            deactivated = false;
            grabbable = true;
            GetComponent<BoxCollider>().enabled = !isHeld;
            EnableItemMeshes(!isPocketed);
        }
        _can.OnValueChanged += OnCanChanged;
        // Applies the lid from the current value at once, because no change event fires for a
        // value already present at spawn.
        ApplyLid(_can.Value, CanUseTimeline.Elapsed(_can.Value, NetworkManager.ServerTime.Time));
    }

    public override void OnNetworkDespawn()
    {
        _can.OnValueChanged -= OnCanChanged;
        ClearSip();
        base.OnNetworkDespawn();
        _despawned = true;
        deactivated = true;
        grabbable = false;
        GetComponent<BoxCollider>().enabled = false;
        EnableItemMeshes(false);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        PlayerControllerB player = playerHeldBy;
        // Only the owning instance of the local holder reacts, and only on button press while the
        // can is in hand.
        if (!buttonDown || !IsSpawned || !IsOwner || !isHeld || isPocketed || player == null || !EnergyEffect.IsLocal(player)) return;
        double time = NetworkManager.ServerTime.Time;
        long state = _can.Value;
        CanStage stage = CanUseTimeline.Stage(state);
        if (stage == CanStage.Sealed)
        {
            // Opening returns right away, so a single click never both opens the can and starts a
            // sip.
            _can.Value = CanUseTimeline.Action(CanStage.Open, time);
            return;
        }
        // A sip needs an Open stage at least 0.58 s old and no boost or fatigue on the player. For
        // example, a can opened at t=10.0 and clicked at t=10.3 has elapsed 0.3, so the click is
        // ignored.
        if (stage != CanStage.Open || CanUseTimeline.Elapsed(state, time) < 0.58f || EnergyEffect.Phase(player) != EnergyPhase.None) return;
        _sipStarter = player;
        _localSip = CanUseTimeline.Action(CanStage.Drinking, time);
        _can.Value = _localSip;
    }

    public override void SetControlTipsForItem()
    {
        if (HUDManager.Instance == null) return;
        // Drinking and Empty show no tips, so the HUD offers nothing to click during or after a
        // sip.
        string[] tips = CanUseTimeline.Stage(_can.Value) switch
        {
            CanStage.Open => DrinkTip,
            CanStage.Sealed => OpenTip,
            _ => Array.Empty<string>()
        };
        HUDManager.Instance.ChangeControlTipMultiple(tips, true, itemProperties);
    }

    public override void PocketItem()
    {
        // Cancels the sip while the can is still held, so the shared state does not stay in
        // Drinking once it leaves the hand.
        InterruptSip();
        base.PocketItem();
    }

    public override void DiscardItem()
    {
        InterruptSip();
        base.DiscardItem();
    }

    public override void OnPlaceObject()
    {
        base.OnPlaceObject();
        InterruptSip();
        Appearance.RestoreWorldPose();
        StandUpright();
    }

    public override void LateUpdate()
    {
        if (!IsSpawned) return;
        base.LateUpdate();
        PlayerControllerB player = playerHeldBy;
        // A pocketed can, or one held by a dead player or a player without a camera, counts as not
        // held.
        bool held = isHeld && !isPocketed && player != null && !player.isPlayerDead && player.gameplayCamera != null;
        long state = _can.Value;
        CanStage stage = CanUseTimeline.Stage(state);
        double time = IsSpawned ? NetworkManager.ServerTime.Time : double.PositiveInfinity;
        float elapsed = CanUseTimeline.Elapsed(state, time);
        // The owner supervises a running sip. It resets the sip when the can leaves the hand,
        // passes to another holder or the value was replaced, and finishes it at 5 s.
        if (stage == CanStage.Drinking && IsSpawned && IsOwner)
        {
            if (!held || _sipStarter != player || _localSip != state) _can.Value = 1L;
            else if (elapsed >= 5f)
            {
                // A random value goes into the finished state together with the time, and
                // OnCanChanged later asks HasBurp of that value.
                _can.Value = CanUseTimeline.Finish(time, UnityEngine.Random.value);
                EnergyEffect.Start(player);
            }
            // Rereads the state because it may have just been written, so this frame draws the new
            // stage.
            state = _can.Value;
            stage = CanUseTimeline.Stage(state);
            elapsed = CanUseTimeline.Elapsed(state, time);
        }
        ApplyLid(state, elapsed);
        if (held)
        {
            bool drinking = stage == CanStage.Drinking && elapsed < 5f;
            SetDrinkGesture(drinking ? player : null);
            // The sip sound fires once when elapsed passes 0.56 s, but only if it is still under
            // 0.94 s. If a frame hitch jumps elapsed from 0.5 to 1.0, the flag is set and the
            // sound is skipped rather than starting mid-sip.
            if (drinking && !_sipAudioPlayed && elapsed >= 0.56f)
            {
                _sipAudioPlayed = true;
                if (elapsed < 0.94f) Audio.PlayOneShot(CanAppearance.Assets.SipSound, 0.61f);
            }
            Appearance.HoldAt(transform.position, player.gameplayCamera.transform, drinking ? CanUseTimeline.SipBlend(elapsed) : 0f, drinking ? elapsed : 0f);
            return;
        }
        // The gesture and sip audio are cleared once the can is no longer in hand.
        if (_animatedPlayer != null) ClearSip();
        Appearance.RestoreWorldPose();
        // The can is stood upright only when it rests free in the world and has landed.
        if (!isHeld && !isPocketed && !isHeldByEnemy && parentObject == null && reachedFloorTarget) StandUpright();
    }

    /// <summary>
    /// Runs on every client for each change. It drives the one-off sounds, and each sound is
    /// dropped when the change arrives too long after its timestamp.
    /// </summary>
    private void OnCanChanged(long previous, long current)
    {
        CanStage next = CanUseTimeline.Stage(current);
        CanStage old = CanUseTimeline.Stage(previous);
        float elapsed = CanUseTimeline.Elapsed(current, NetworkManager.ServerTime.Time);
        if (next == CanStage.Drinking) _sipAudioPlayed = false;
        else if (old == CanStage.Drinking) ClearSip();
        // The open sound plays only if the change is under 0.45 s old, so a delayed update does
        // not play a stale sound.
        if (old == CanStage.Sealed && next == CanStage.Open && elapsed < 0.45f) Audio.PlayOneShot(CanAppearance.Assets.OpenSound, 0.79f);
        // The burp needs a Drinking to Empty change under 1 s old and a finished value for which
        // HasBurp is true.
        if (old == CanStage.Drinking && next == CanStage.Empty && elapsed < 1f && CanUseTimeline.HasBurp(current)) Audio.PlayOneShot(CanAppearance.Assets.BurpSound, 0.28f);
        ApplyLid(current, elapsed);
        if (IsOwner && isHeld && !isPocketed) SetControlTipsForItem();
    }

    /// <summary>
    /// The lid counts as opened for Drinking and Empty. For Open it counts only after 0.17 s, so a
    /// can opened 0.1 s ago still shows a closed lid with the tab at TabAngle(Open, 0.1).
    /// </summary>
    private void ApplyLid(long state, float age)
    {
        CanStage stage = CanUseTimeline.Stage(state);
        bool opened = stage is CanStage.Drinking or CanStage.Empty || (stage == CanStage.Open && age >= 0.17f);
        Appearance.MoveLid(opened, CanUseTimeline.TabAngle(stage, age));
    }

    private void InterruptSip()
    {
        // Only the owner writes the reset; every other instance just clears its local sip state.
        if (IsSpawned && IsOwner && CanUseTimeline.Stage(_can.Value) == CanStage.Drinking) _can.Value = 1L;
        ClearSip();
    }

    private void ClearSip()
    {
        _localSip = 0;
        _sipStarter = null;
        if (_sipAudioPlayed) Audio.Stop();
        _sipAudioPlayed = false;
        SetDrinkGesture(null);
    }

    /// <summary>
    /// Calling this again with the same holder does nothing. Otherwise it clears the previous
    /// player's animator flag, then flags the new holder. activatingItem is set only on the owner
    /// and only when it was not already set.
    /// </summary>
    private void SetDrinkGesture(PlayerControllerB holder)
    {
        if (_animatedPlayer == holder) return;
        if (_animatedPlayer != null)
        {
            _animatedPlayer.playerBodyAnimator?.SetBool("useTZPItem", false);
            if (_lockedLocalAction) _animatedPlayer.activatingItem = false;
        }
        _animatedPlayer = holder;
        _lockedLocalAction = false;
        if (holder == null) return;
        holder.playerBodyAnimator?.SetBool("useTZPItem", true);
        if (IsOwner && !holder.activatingItem)
        {
            holder.activatingItem = true;
            _lockedLocalAction = true;
        }
    }

    private void StandUpright()
    {
        // A can already within about 0.26° of upright is left alone; otherwise the code keeps its
        // yaw and zeroes pitch and roll.
        if (Vector3.Dot(transform.up, Vector3.up) >= 0.99999f) return;
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
    }
}

internal static class EnergosShipSave
{
    private const string ItemIds = "shipGrabbableItemIDs";
    private const string ItemPositions = "shipGrabbableItemPos";
    private const string IdentityKey = "com.ralrovio.energos.ship-items.v1";
    private const string CanIdentity = "com.ralrovio.energos";
    /// <summary>
    /// int.MaxValue, outside any item list index, is written in place of a can id that cannot be
    /// verified.
    /// </summary>
    private const int SkipItem = int.MaxValue;
    private static ManualLogSource _log;

    internal static void Install(ManualLogSource log)
    {
        _log = log;
        HarmonyLib.Harmony harmony = new("com.ralrovio.energos.ship-save");
        harmony.Patch(
            HarmonyLib.AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveItemsInShip)),
            transpiler: new HarmonyLib.HarmonyMethod(typeof(EnergosShipSave), nameof(PatchSave)));
        harmony.Patch(
            HarmonyLib.AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems)),
            transpiler: new HarmonyLib.HarmonyMethod(typeof(EnergosShipSave), nameof(PatchLoad)));
    }

    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> PatchSave(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code) =>
        RedirectItemIds(code, nameof(ES3.Save), nameof(SaveIds), [typeof(string), typeof(int[]), typeof(string)]);

    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> PatchLoad(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code) =>
        RedirectItemIds(code, nameof(ES3.Load), nameof(LoadIds), [typeof(string), typeof(string)]);

    /// <summary>
    /// Rewrites a call only when it is a static Call to the generic ES3 method with an int[] type
    /// argument, a return type matching the hook and the exact parameter list. That way the hook
    /// takes the same stack arguments. A warning is logged when nothing matched.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> RedirectItemIds(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code,
        string method,
        string hook,
        Type[] parameters)
    {
        System.Reflection.MethodInfo redirect = HarmonyLib.AccessTools.Method(typeof(EnergosShipSave), hook);
        bool matched = false;
        foreach (HarmonyLib.CodeInstruction instruction in code)
        {
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Call &&
                instruction.operand is System.Reflection.MethodInfo call &&
                call.DeclaringType == typeof(ES3) &&
                call.Name == method &&
                call.IsGenericMethod &&
                call.GetGenericArguments()[0] == typeof(int[]) &&
                call.ReturnType == redirect.ReturnType &&
                call.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(parameters))
            {
                instruction.operand = redirect;
                matched = true;
            }
            yield return instruction;
        }
        if (!matched) _log.LogWarning($"Energos could not hook ES3.{method} for ship items in this game build.");
    }

    /// <summary>
    /// Writes the game's ids first, so saving behaves as before even if the record fails. It then
    /// stores a record whose entry 0 fingerprints ids and positions and whose entry i+1 is the
    /// identity of ids[i]; three items give four entries. Positions are read back from the same
    /// file, and no record is written if their count differs.
    /// </summary>
    private static void SaveIds(string key, int[] ids, string file)
    {
        ES3.Save(key, ids, file);
        if (key != ItemIds) return;
        try
        {
            Vector3[] positions = ES3.Load<Vector3[]>(ItemPositions, file);
            if (positions == null || positions.Length != ids.Length) return;
            string[] catalog = Catalog();
            string[] records = new string[ids.Length + 1];
            records[0] = Fingerprint(ids, positions);
            for (int i = 0; i < ids.Length; i++) records[i + 1] = GetIdentity(catalog, ids[i]);
            ES3.Save(IdentityKey, records, file);
        }
        catch (Exception exception)
        {
            _log.LogWarning($"Energos could not record saved ship item identities: {exception.Message}");
        }
    }

    private static int[] LoadIds(string key, string file)
    {
        int[] ids = ES3.Load<int[]>(key, file);
        // Ids are returned untouched unless the key is the ship id key, the array is non-empty and
        // the current catalog contains the can.
        if (key != ItemIds || ids == null || ids.Length == 0) return ids;
        string[] catalog = Catalog();
        if (Array.IndexOf(catalog, CanIdentity) < 0) return ids;
        string[] records = null;
        try
        {
            if (ES3.KeyExists(IdentityKey, file))
            {
                string[] loaded = ES3.Load<string[]>(IdentityKey, file);
                Vector3[] positions = ES3.Load<Vector3[]>(ItemPositions, file);
                // The record is used only when its length and fingerprint match the loaded ids and
                // positions, which shows it was written with this exact save.
                if (loaded != null && loaded.Length == ids.Length + 1 && positions != null && positions.Length == ids.Length
                    && loaded[0] == Fingerprint(ids, positions)) records = loaded;
            }
        }
        catch (Exception exception)
        {
            _log.LogWarning($"Energos could not read saved ship item identities: {exception.Message}");
        }
        return Reconcile(ids, catalog, records);
    }

    /// <summary>
    /// An entry recorded as the can maps to the can's current index. An entry whose current id now
    /// lands on the can is remapped to the single catalog entry with its recorded identity, or
    /// skipped if none or several match. For example, if id 70 was saved as another item,
    /// catalog[70] is now the can, and that item's identity appears only at 12, the id becomes 12.
    /// Without records, every id now landing on the can is skipped.
    /// </summary>
    private static int[] Reconcile(int[] ids, string[] catalog, string[] records)
    {
        int canId = Array.IndexOf(catalog, CanIdentity);
        int[] repaired = (int[])ids.Clone();
        int skipped = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            string recorded = records != null ? records[i + 1] : null;
            if (recorded == CanIdentity)
            {
                repaired[i] = canId >= 0 ? canId : SkipItem;
                continue;
            }
            if (GetIdentity(catalog, ids[i]) != CanIdentity) continue;
            int match = string.IsNullOrEmpty(recorded) ? -1 : Array.IndexOf(catalog, recorded);
            if (match >= 0 && match == Array.LastIndexOf(catalog, recorded))
            {
                repaired[i] = match;
            }
            else
            {
                repaired[i] = SkipItem;
                skipped++;
            }
        }
        if (skipped > 0) _log.LogWarning($"Energos skipped {skipped} unverified can candidate(s) in this ship save.");
        return repaired;
    }

    /// <summary>
    /// The identity per index is CanIdentity for any prefab with EnergosProp, an empty string when
    /// the item or prefab is missing, and otherwise three names joined by newlines.
    /// </summary>
    private static string[] Catalog()
    {
        var list = StartOfRound.Instance?.allItemsList?.itemsList;
        if (list == null) return Array.Empty<string>();
        string[] catalog = new string[list.Count];
        for (int i = 0; i < catalog.Length; i++)
        {
            Item item = list[i];
            GameObject prefab = item != null ? item.spawnPrefab : null;
            catalog[i] = prefab == null
                ? string.Empty
                : prefab.GetComponent<EnergosProp>() != null ? CanIdentity
                : item.name + "\n" + item.itemName + "\n" + prefab.name;
        }
        return catalog;
    }

    private static string GetIdentity(string[] catalog, int id) => id >= 0 && id < catalog.Length ? catalog[id] : string.Empty;

    /// <summary>
    /// SHA-256 over each id and its x, y, z in order, as Base64. positions must be at least as long
    /// as ids; both callers check equal length. The hash is read inside the writer's block, before
    /// disposing the writer closes the stream.
    /// </summary>
    private static string Fingerprint(int[] ids, Vector3[] positions)
    {
        using var stream = new System.IO.MemoryStream();
        using (var writer = new System.IO.BinaryWriter(stream))
        {
            for (int i = 0; i < ids.Length; i++)
            {
                writer.Write(ids[i]);
                writer.Write(positions[i].x);
                writer.Write(positions[i].y);
                writer.Write(positions[i].z);
            }
            writer.Flush();
            stream.Position = 0;
            using var sha = System.Security.Cryptography.SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(stream));
        }
    }
}
