/*
 * Keeps one static energy timer for the local player. Start records the player and an unscaled
 * start time, and Read and Phase turn elapsed time into 20 s of boost, then 40 s of fatigue, then
 * nothing. The record is cleared when the player dies or the timer runs out, so only one effect
 * exists at a time.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace Energos
{
    internal static class EnergyEffect
    {
        internal const double BoostSeconds = 20.0;
        internal const double FatigueSeconds = 40.0;
        internal const float SprintFactor = 1.25f;
        internal const float FatigueFactor = 0.75f;

        private static PlayerControllerB _player;
        private static double _started;

        internal static bool IsLocal(PlayerControllerB player)
        {
            GameNetworkManager manager = GameNetworkManager.Instance;
            return manager != null && manager.localPlayerController == player;
        }

        internal static void Start(PlayerControllerB player)
        {
            // A second drink during boost or fatigue does not restart or extend the effect.
            if (!IsLocal(player) || player.isPlayerDead || Phase(player) != EnergyPhase.None)
            {
                return;
            }
            _player = player;
            _started = Time.unscaledTimeAsDouble;
        }

        internal static EnergyPhase Phase(PlayerControllerB player)
        {
            double ignored;
            return Read(player, out ignored);
        }

        internal static EnergyPhase Read(PlayerControllerB player, out double remaining)
        {
            remaining = 0.0;
            // Any player other than the recorded local one reads as None.
            if (_player == null || _player != player || !IsLocal(player))
            {
                return EnergyPhase.None;
            }
            if (player.isPlayerDead)
            {
                _player = null;
                return EnergyPhase.None;
            }
            // Unscaled time is unaffected by Time.timeScale.
            EnergyPhase phase = Evaluate(Time.unscaledTimeAsDouble - _started, out remaining);
            if (phase == EnergyPhase.None)
            {
                _player = null;
            }
            return phase;
        }

        /// <summary>
        /// Examples: elapsed 5 gives Boost with 15 remaining, 30 gives Fatigue with 30 remaining,
        /// and 60 or more gives None. Negative elapsed counts as 0.
        /// </summary>
        internal static EnergyPhase Evaluate(double elapsed, out double remaining)
        {
            elapsed = Math.Max(0.0, elapsed);
            if (elapsed < BoostSeconds)
            {
                remaining = BoostSeconds - elapsed;
                return EnergyPhase.Boost;
            }
            remaining = Math.Max(0.0, (BoostSeconds + FatigueSeconds) - elapsed);
            return remaining > 0.0 ? EnergyPhase.Fatigue : EnergyPhase.None;
        }
    }
}
