/*
 * Models a drinkable can whose whole use state is one networked long, written only by the owner
 * and read by every peer. The holding owner's clicks move it from Sealed to Open to Drinking.
 * Every frame on every client, LateUpdate turns that value into the lid pose, the hold pose, the
 * drink gesture and the sip sound. After five seconds of drinking, the owner resolves the drink
 * and starts the local energy effect. OnCanChanged plays transition sounds and refreshes tips.
 * Subscribing in OnNetworkSpawn and unsubscribing in OnNetworkDespawn keeps the callback bound
 * only while spawned.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace Energos
{
    internal sealed class EnergosProp : PhysicsProp
    {
        /// <summary>
        /// Only the owner may write, so only the holding client can advance the can; every stage
        /// and its timestamp are read back from this one value through CanUseTimeline.
        /// </summary>
        private readonly NetworkVariable<long> _can = new NetworkVariable<long>(0L,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public EnergosProp()
        {
        }


        private CanAppearance _appearance;
        private AudioSource _audio;
        private PlayerControllerB _animatedPlayer;
        /// <summary>
        /// Together with _localSip, this records who started the current drink and the exact value
        /// written for it. LateUpdate can then cancel a drink whose holder changed or whose value
        /// was replaced.
        /// </summary>
        private PlayerControllerB _sipStarter;
        private long _localSip;
        /// <summary>
        /// Ensures the sip sound is started at most once per drink. OnCanChanged rearms it on
        /// entering Drinking, and ClearSip rearms it.
        /// </summary>
        private bool _sipAudioPlayed;
        private static readonly string[] OpenTip = { "Open can: [LMB]" };
        private static readonly string[] DrinkTip = { "Drink: [LMB]" };
        /// <summary>
        /// True only when this prop itself set activatingItem, so SetDrinkGesture clears just the
        /// flag it raised.
        /// </summary>
        private bool _lockedLocalAction;

        /// <summary>
        /// Looked up once and cached, since LateUpdate reads these every frame.
        /// </summary>
        private CanAppearance Appearance { get { return _appearance ?? (_appearance = GetComponent<CanAppearance>()); } }
        private AudioSource Audio { get { return _audio ?? (_audio = GetComponent<AudioSource>()); } }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            _can.OnValueChanged += OnCanChanged;
            // Sets the lid from the current value straight away, so a client that spawns the can
            // mid-use shows the right lid before any change arrives.
            ApplyLid(_can.Value, CanUseTimeline.Elapsed(_can.Value, (double)NetworkManager.ServerTime.Time));
        }

        public override void OnNetworkDespawn()
        {
            _can.OnValueChanged -= OnCanChanged;
            ClearSip();
            base.OnNetworkDespawn();
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            PlayerControllerB who = playerHeldBy;
            // Only the local owning holder, with the can in hand and the button going down, may
            // act; button releases are ignored.
            if (!buttonDown || !IsSpawned || !IsOwner || !isHeld || isPocketed || who == null || !EnergyEffect.IsLocal(who))
            {
                return;
            }

            // Server time is used so the timestamps stored in the value mean the same on every
            // peer.
            double time = (double)NetworkManager.ServerTime.Time;
            long state = _can.Value;
            switch (CanUseTimeline.Stage(state))
            {
                case CanStage.Sealed:
                    _can.Value = CanUseTimeline.Action(CanStage.Open, time);
                    break;
                case CanStage.Open:
                    // Drinking needs 0.58 s after opening and no running energy phase. Example:
                    // opened at server time 10.0, a click at 10.5 is ignored and a click at 10.6
                    // starts the drink. A second can cannot start during boost or fatigue.
                    if (CanUseTimeline.Elapsed(state, time) >= 0.58f && EnergyEffect.Phase(who) == EnergyPhase.None)
                    {
                        _sipStarter = who;
                        _localSip = CanUseTimeline.Action(CanStage.Drinking, time);
                        _can.Value = _localSip;
                    }
                    break;
            }
        }

        public override void SetControlTipsForItem()
        {
            if (HUDManager.Instance == null)
            {
                return;
            }
            // Drinking and Empty show no tip.
            string[] tips;
            switch (CanUseTimeline.Stage(_can.Value))
            {
                case CanStage.Open:
                    tips = DrinkTip;
                    break;
                case CanStage.Sealed:
                    tips = OpenTip;
                    break;
                default:
                    tips = Array.Empty<string>();
                    break;
            }
            HUDManager.Instance.ChangeControlTipMultiple(tips, true, itemProperties);
        }

        public override void PocketItem()
        {
            // Cancels any drink before the base class moves the item away; DiscardItem does the
            // same.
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
            // A placed can drops the hand pose and is levelled.
            Appearance.RestoreWorldPose();
            StandUpright();
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            PlayerControllerB holder = playerHeldBy;
            bool held = isHeld && !isPocketed && holder != null && !holder.isPlayerDead && holder.gameplayCamera != null;
            long state = _can.Value;
            CanStage stage = CanUseTimeline.Stage(state);
            // Before spawn the server clock is not read, and infinity is passed in its place.
            double time = IsSpawned ? (double)NetworkManager.ServerTime.Time : double.PositiveInfinity;
            float age = CanUseTimeline.Elapsed(state, time);
            // Only the owner resolves a drink. It writes 1L to cancel when the can is no longer
            // held, the holder differs from the starter, or the value is not the one this client
            // wrote. Otherwise, after 5 s, it stores Finish with a random value and starts the
            // effect.
            if (stage == CanStage.Drinking && IsSpawned && IsOwner)
            {
                if (!held || _sipStarter != holder || _localSip != state)
                {
                    _can.Value = 1L;
                }
                else if (age >= 5f)
                {
                    _can.Value = CanUseTimeline.Finish(time, UnityEngine.Random.value);
                    EnergyEffect.Start(holder);
                }
                // Re-reads the value so this frame's visuals already use what the owner just
                // wrote.
                state = _can.Value;
                stage = CanUseTimeline.Stage(state);
                age = CanUseTimeline.Elapsed(state, time);
            }
            ApplyLid(state, age);
            if (held)
            {
                // The gesture and sip blend apply only during the first 5 s of Drinking.
                bool sipping = stage == CanStage.Drinking && age < 5f;
                SetDrinkGesture(sipping ? holder : null);
                if (sipping && !_sipAudioPlayed && age >= 0.56f)
                {
                    // Never translate an old state into late audio.
                    _sipAudioPlayed = true;
                    // A client that first sees the drink late, for example at age 1.2 s, marks the
                    // sound as played but stays silent.
                    if (age < 0.94f)
                    {
                        Audio.PlayOneShot(CanAppearance.Assets.SipSound, 0.61f);
                    }
                }
                Appearance.HoldAt(transform.position, holder.gameplayCamera.transform,
                    sipping ? CanUseTimeline.SipBlend(age) : 0f, sipping ? age : 0f);
            }
            else
            {
                // Releases the gesture once the can leaves the hand, including on death or
                // pocketing.
                if (_animatedPlayer != null)
                {
                    ClearSip();
                }
                Appearance.RestoreWorldPose();
                // The can is only levelled when it rests freely on the floor, not while parented,
                // carried or falling.
                if (!isHeld && !isPocketed && !isHeldByEnemy && parentObject == null && reachedFloorTarget)
                {
                    StandUpright();
                }
            }
        }

        /// <summary>
        /// Runs on every peer, the owner included, whenever the shared value changes.
        /// </summary>
        private void OnCanChanged(long previous, long current)
        {
            CanStage now = CanUseTimeline.Stage(current);
            CanStage before = CanUseTimeline.Stage(previous);
            float age = CanUseTimeline.Elapsed(current, (double)NetworkManager.ServerTime.Time);
            // Entering Drinking rearms the sip sound; leaving Drinking by any path clears the
            // gesture and local sip data.
            if (now == CanStage.Drinking)
            {
                _sipAudioPlayed = false;
            }
            else if (before == CanStage.Drinking)
            {
                ClearSip();
            }
            // Sounds play only for fresh transitions: the opening within 0.45 s and the burp
            // within 1 s, and only if HasBurp holds for the new value. A late sync stays silent.
            if (before == CanStage.Sealed && now == CanStage.Open && age < 0.45f)
            {
                Audio.PlayOneShot(CanAppearance.Assets.OpenSound, 0.79f);
            }
            if (before == CanStage.Drinking && now == CanStage.Empty && age < 1f
                && CanUseTimeline.HasBurp(current))
            {
                Audio.PlayOneShot(CanAppearance.Assets.BurpSound, 0.28f);
            }
            ApplyLid(current, age);
            // Only the holding owner's HUD shows this can's tips.
            if (IsOwner && isHeld && !isPocketed)
            {
                SetControlTipsForItem();
            }
        }

        private void ApplyLid(long state, float age)
        {
            CanStage stage = CanUseTimeline.Stage(state);
            // The tab counts as curled during Drinking and Empty, or from 0.17 s after opening.
            bool curled = stage == CanStage.Drinking || stage == CanStage.Empty
                || (stage == CanStage.Open && age >= 0.17f);
            Appearance.MoveLid(curled, CanUseTimeline.TabAngle(stage, age));
        }

        private void InterruptSip()
        {
            // Only the owner writes the cancel value; other peers just clear their local sip data.
            if (IsSpawned && IsOwner && CanUseTimeline.Stage(_can.Value) == CanStage.Drinking)
            {
                _can.Value = 1L;
            }
            ClearSip();
        }

        private void ClearSip()
        {
            // Resets local fields only; the shared value is untouched.
            _localSip = 0L;
            _sipStarter = null;
            if (_sipAudioPlayed)
            {
                Audio.Stop();
            }
            _sipAudioPlayed = false;
            SetDrinkGesture(null);
        }

        private void SetDrinkGesture(PlayerControllerB holder)
        {
            // Returns early when nothing changes, so LateUpdate can call this every frame.
            if (_animatedPlayer == holder)
            {
                return;
            }
            if (_animatedPlayer != null)
            {
                // Turns off the previous player's animation and clears activatingItem only if this
                // prop had set it.
                _animatedPlayer.playerBodyAnimator?.SetBool("useTZPItem", false);
                if (_lockedLocalAction)
                {
                    _animatedPlayer.activatingItem = false;
                }
            }
            _animatedPlayer = holder;
            _lockedLocalAction = false;
            if (holder != null)
            {
                holder.playerBodyAnimator?.SetBool("useTZPItem", true);
                // Only the owner locks activatingItem, and only if it was not already set by
                // something else.
                if (IsOwner && !holder.activatingItem)
                {
                    holder.activatingItem = true;
                    _lockedLocalAction = true;
                }
            }
        }

        private void StandUpright()
        {
            // Rewrites the rotation only when it is tilted past a small tolerance, keeping the
            // yaw.
            if (Vector3.Dot(transform.up, Vector3.up) < 0.99999f)
            {
                transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            }
        }
    }
}
