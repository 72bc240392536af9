/*
 * Tracks one timed effect for the local player only. Start records the player and an unscaled
 * start time, so game time scale does not change the duration.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace Energos;

internal static class EnergyEffect
{
    internal const double BoostSeconds = 20;
    internal const double FatigueSeconds = 40;
    internal const float SprintFactor = 1.25f;
    internal const float FatigueFactor = 0.75f;
    private static PlayerControllerB _player;
    private static double _started;

    internal static bool IsLocal(PlayerControllerB player)
    {
        var manager = GameNetworkManager.Instance;
        return manager != null && manager.localPlayerController == player;
    }

    internal static void Start(PlayerControllerB player)
    {
        // An effect already running is not restarted.
        if (!IsLocal(player) || player.isPlayerDead || Phase(player) != EnergyPhase.None) return;
        _player = player;
        _started = Time.unscaledTimeAsDouble;
    }

    internal static EnergyPhase Phase(PlayerControllerB player) => Read(player, out _);

    internal static EnergyPhase Read(PlayerControllerB player, out double remaining)
    {
        remaining = 0;
        // A different or non-local player gets None without disturbing the record; a dead player
        // clears it.
        if (_player == null || _player != player || !IsLocal(player)) return EnergyPhase.None;
        if (player.isPlayerDead)
        {
            _player = null;
            return EnergyPhase.None;
        }
        EnergyPhase phase = Evaluate(Time.unscaledTimeAsDouble - _started, out remaining);
        if (phase == EnergyPhase.None) _player = null;
        return phase;
    }

    /// <summary>
    /// Maps elapsed seconds to phases. For example, elapsed 25 gives Fatigue with 35 remaining, and
    /// elapsed 60 gives None, which makes Read drop the player. Negative elapsed counts as 0.
    /// </summary>
    internal static EnergyPhase Evaluate(double elapsed, out double remaining)
    {
        elapsed = Math.Max(0, elapsed);
        if (elapsed < BoostSeconds)
        {
            remaining = BoostSeconds - elapsed;
            return EnergyPhase.Boost;
        }

        remaining = Math.Max(0, BoostSeconds + FatigueSeconds - elapsed);
        return remaining > 0 ? EnergyPhase.Fatigue : EnergyPhase.None;
    }
}
