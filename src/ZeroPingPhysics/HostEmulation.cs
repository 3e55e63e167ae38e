/*
 * Harmony transpiler helpers that rewrite IL call sites, plus the MethodInfo handles for the
 * game's three host checks and the two gates. Each helper streams the instructions, rewrites every
 * matching call and logs a warning if none matched. Since these are lazy iterators, that warning
 * is written only once the caller has enumerated the whole sequence.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

internal static class HostEmulation
{
    /// <summary>
    /// Each call to the instance getter becomes ldarg_0 plus a static call, so the replacement
    /// receives (receiver, this). For example, transform.rotation in PhysGrabCart.FixedUpdate
    /// becomes CartRotation(transform, cart).
    /// </summary>
    internal static IEnumerable<CodeInstruction> ReplaceGetter(
        IEnumerable<CodeInstruction> instructions, MethodInfo original, MethodInfo replacement, string where)
    {
        var replaced = 0;
        foreach (var i in instructions)
        {
            if (!i.Calls(original))
            {
                yield return i;
                continue;
            }

            /* Receiver already on the stack; the original is an instance getter. */
            var gate = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception-block markers move to the first new instruction, so branches
            // and try regions that started at the old call still start here.
            gate.MoveLabelsFrom(i);
            gate.MoveBlocksFrom(i);
            yield return gate;
            yield return new CodeInstruction(OpCodes.Call, replacement);
            replaced++;
        }

        if (replaced == 0)
            Plugin.Logger.LogWarning($"[ZeroPingPhysics] Found no {original.DeclaringType?.Name}.{original.Name} in {where}; the game may have changed.");
    }

    /// <summary>
    /// The replacement takes over the call site with the same stack arguments and leaves its result
    /// in place of the original's.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ReplaceCall(
        IEnumerable<CodeInstruction> instructions, MethodInfo original, MethodInfo replacement, string where)
    {
        var replaced = 0;
        foreach (var i in instructions)
        {
            if (!i.Calls(original))
            {
                yield return i;
                continue;
            }

            var gate = new CodeInstruction(OpCodes.Call, replacement);
            gate.MoveLabelsFrom(i);
            gate.MoveBlocksFrom(i);
            yield return gate;
            replaced++;
        }

        if (replaced == 0)
            Plugin.Logger.LogWarning($"[ZeroPingPhysics] Found no {original.DeclaringType?.Name}.{original.Name} in {where}; the game may have changed.");
    }

    internal static readonly MethodInfo IsMasterClientOrSingleplayer =
        AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMasterClientOrSingleplayer));
    internal static readonly MethodInfo IsMasterClient =
        AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMasterClient));
    internal static readonly MethodInfo IsMasterClientGetter =
        AccessTools.PropertyGetter(typeof(PhotonNetwork), nameof(PhotonNetwork.IsMasterClient));
    internal static readonly MethodInfo[] AllHostChecks =
        [IsMasterClientOrSingleplayer, IsMasterClient, IsMasterClientGetter];

    internal static readonly MethodInfo WhilePredicted =
        AccessTools.Method(typeof(HostEmulationGate), nameof(HostEmulationGate.WhilePredicted));
    internal static readonly MethodInfo WhileHeldPredicted =
        AccessTools.Method(typeof(HostEmulationGate), nameof(HostEmulationGate.WhileHeldPredicted));

    /// <summary>
    /// Each host-check call stays, then ldarg_0 and the gate are appended. The bool answer and the
    /// patched method's instance become gate(isHost, self), and the gate's result replaces the
    /// answer. Targets must be instance methods whose this is a Component.
    /// </summary>
    internal static IEnumerable<CodeInstruction> InsertGates(
        IEnumerable<CodeInstruction> instructions, MethodInfo[] hostChecks, MethodInfo gate, string where)
    {
        var replaced = 0;
        foreach (var i in instructions)
        {
            if (!hostChecks.Any(i.Calls))
            {
                yield return i;
                continue;
            }

            /* The host's condition stays; its answer and the instance are handed to the gate. */
            yield return i;
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call, gate);
            replaced++;
        }

        if (replaced == 0)
            Plugin.Logger.LogWarning($"[ZeroPingPhysics] Found no host check in {where}; that object keeps its smoothing.");
    }
}
