/*
 * Each transpiler wraps one game method's host check with WhilePredicted. The two cart patches
 * then pass the gated instructions through ReplaceGetter, so every Transform.forward read in
 * CartSteer and every Transform.rotation read in the cart's FixedUpdate goes to a gate method.
 * That method returns the rigidbody's value only for the cart's own transform while it is
 * predicted.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/* Runs the host's own logic for objects this client predicts: the ownership timers,
   the cart and the vehicle. The cart's reads of its transform are redirected to the
   predicted body through HostEmulationGate. */
[HarmonyPatch]
internal static class HostLogicPatches
{
    [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.OverrideTimersTick))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> OverrideTimersTick(IEnumerable<CodeInstruction> instructions)
        => HostEmulation.InsertGates(instructions,
            new[] { HostEmulation.IsMasterClientOrSingleplayer },
            HostEmulation.WhilePredicted, "PhysGrabObject.OverrideTimersTick");

    /// <summary>
    /// The inserted gate instructions contain no Transform.forward call, so running ReplaceGetter
    /// after InsertGates rewrites only the game's own reads.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabCart), nameof(PhysGrabCart.CartSteer))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> CartSteer(IEnumerable<CodeInstruction> instructions)
        => HostEmulation.ReplaceGetter(
            HostEmulation.InsertGates(instructions, new[] { HostEmulation.IsMasterClientOrSingleplayer },
                HostEmulation.WhilePredicted, "PhysGrabCart.CartSteer"),
            TransformForwardGetter, CartForward, "PhysGrabCart.CartSteer");

    /// <summary>
    /// Only the PhotonNetwork.IsMasterClient getter is gated here; any other host check in this
    /// method is left as it is.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabCart), nameof(PhysGrabCart.FixedUpdate))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> CartFixedUpdate(IEnumerable<CodeInstruction> instructions)
        => HostEmulation.ReplaceGetter(
            HostEmulation.InsertGates(instructions, new[] { HostEmulation.IsMasterClientGetter },
                HostEmulation.WhilePredicted, "PhysGrabCart.FixedUpdate"),
            TransformRotationGetter, CartRotation, "PhysGrabCart.FixedUpdate");

    [HarmonyPatch(typeof(ItemVehicle), nameof(ItemVehicle.FixedUpdate))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> VehicleFixedUpdate(IEnumerable<CodeInstruction> instructions)
        => HostEmulation.InsertGates(instructions,
            new[] { HostEmulation.IsMasterClientOrSingleplayer },
            HostEmulation.WhilePredicted, "ItemVehicle.FixedUpdate");

    /// <summary>
    /// Resolved when the class initializes, before the transpilers run.
    /// </summary>
    private static readonly MethodInfo TransformRotationGetter
        = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.rotation));
    private static readonly MethodInfo CartRotation
        = AccessTools.Method(typeof(HostEmulationGate), nameof(HostEmulationGate.CartRotation));
    private static readonly MethodInfo TransformForwardGetter
        = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.forward));
    private static readonly MethodInfo CartForward
        = AccessTools.Method(typeof(HostEmulationGate), nameof(HostEmulationGate.CartForward));
}
