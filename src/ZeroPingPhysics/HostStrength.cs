/*
 * Keeps the local grabber and its starting strengths from Start. It derives upgraded grab and
 * throw strengths from the synced per-player upgrade counts, and lets Scope swap them onto the
 * grabber between Enter and Exit.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Scales the strength the local player pulls and throws with to the upgrades that
/// player has picked up, while the host's grab code runs for a predicted object.
/// </summary>
[HarmonyPatch]
internal static class HostStrength
{
    /// <summary>
    /// Overwritten by each local grabber's Start. The base values are taken there, before any Scope
    /// could change them.
    /// </summary>
    private static PhysGrabber? _local;
    private static float _baseGrab;
    private static float _baseThrow;

    private static void Report(string site, System.Exception e)
        => ZeroPingPhysicsFeature.Instance?.ReportError(site, e);

    /* Remembers the local grabber and its base strengths. */
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.Start))]
    private static void Start_Postfix(PhysGrabber __instance)
    {
        try
        {
            if (!__instance.isLocal) return;
            _local = __instance;
            _baseGrab = __instance.grabStrength;
            _baseThrow = __instance.throwStrength;
        }
        catch (System.Exception e) { Report("HostStrength.Start", e); }
    }

    internal static bool TryGet(PhysGrabber? grabber, out float grab, out float throwStrength)
    {
        grab = throwStrength = 0f;
        // Only the remembered local grabber qualifies, and only once stats are synced and the
        // avatar has a steamID. A player with no upgrade entry counts as level 0.
        if (!grabber || grabber != _local) return false;

        var avatar = grabber!.playerAvatar;
        var stats = StatsManager.instance;
        if (!avatar || !stats || !stats.statsSynced || string.IsNullOrEmpty(avatar.steamID))
            return false;

        grab = UpgradeStrength.Grab(_baseGrab, stats.playerUpgradeStrength.GetValueOrDefault(avatar.steamID, 0));
        throwStrength = UpgradeStrength.Throw(_baseThrow, stats.playerUpgradeThrow.GetValueOrDefault(avatar.steamID, 0));
        return true;
    }

    internal struct Scope
    {
        private PhysGrabber? _grabber;
        private float _grab, _throw;

        internal void Enter(PhysGrabber? grabber)
        {
            // When TryGet declines, nothing is stored, so Exit finds no grabber and restores
            // nothing.
            if (!TryGet(grabber, out var grab, out var throwStrength)) return;
            _grabber = grabber;
            _grab = grabber!.grabStrength;
            _throw = grabber.throwStrength;
            grabber.grabStrength = grab;
            grabber.throwStrength = throwStrength;
        }

        internal readonly void Exit()
        {
            if (!_grabber) return;
            _grabber!.grabStrength = _grab;
            _grabber.throwStrength = _throw;
        }
    }
}
