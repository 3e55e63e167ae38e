/*
 * Finds at patch time every instance method on a MonoBehaviour in the game's assembly whose body
 * both calls one of the host checks and either calls a listed PhysGrabObject pose method or stores
 * into a listed PhysGrabber pose field. It adds the fixed extra targets and patches them all with
 * one transpiler, prefix and finalizer. The transpiler keeps each host check and passes its answer
 * and the instance to WhileHeldPredicted, which turns it true for a predicted object held locally
 * and sets Impersonating. The prefix saves the previous Impersonating value in Harmony's state and
 * the finalizer puts it back, so the flag is reset after every patched call, including one that
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Item scripts that set a held item's grab pose behind a host check run that code
/// locally too while this client holds the predicted item.
/// </summary>
[HarmonyPatch]
internal static class HeldItemPatches
{
    private static readonly string[] PoseMethods =
    [
        nameof(PhysGrabObject.TurnXYZ), nameof(PhysGrabObject.TorqueToTarget),
        nameof(PhysGrabObject.OverrideGrabVerticalPosition),
        nameof(PhysGrabObject.OverrideGrabHorizontalPosition),
        nameof(PhysGrabObject.OverrideTorqueStrength),
        nameof(PhysGrabObject.OverrideTorqueStrengthX),
        nameof(PhysGrabObject.OverrideTorqueStrengthY),
        nameof(PhysGrabObject.OverrideTorqueStrengthZ),
        nameof(PhysGrabObject.OverrideGrabStrength),
        nameof(PhysGrabObject.OverrideMinGrabStrength),
        nameof(PhysGrabObject.OverrideMinTorqueStrength),
        nameof(PhysGrabObject.OverrideExtraGrabStrengthDisable),
        nameof(PhysGrabObject.OverrideExtraTorqueStrengthDisable),
    ];
    private static readonly string[] PoseFields =
    [
        nameof(PhysGrabber.cameraRelativeGrabbedForward),
        nameof(PhysGrabber.cameraRelativeGrabbedUp),
        nameof(PhysGrabber.cameraRelativeGrabbedRight),
    ];

    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Sets give quick name lookups during the scan. A name the game lacks is only logged and
        // still goes in; it simply never matches.
        var poseMethods = new HashSet<string>(PoseMethods);
        foreach (var m in PoseMethods)
        {
            if (AccessTools.Method(typeof(PhysGrabObject), m) is null)
                Plugin.Logger.LogWarning($"[ZeroPingPhysics] PhysGrabObject.{m} not found; items using it keep their vanilla grab pose. The game may have changed.");
        }
        var poseFields = new HashSet<string>(PoseFields);
        foreach (var f in PoseFields)
        {
            if (AccessTools.Field(typeof(PhysGrabber), f) is null)
                Plugin.Logger.LogWarning($"[ZeroPingPhysics] PhysGrabber.{f} not found; items setting it keep their vanilla grab pose. The game may have changed.");
        }

        // found rather than listed: any script on the game's own assembly that writes
        // the held pose behind the host check is run locally too.
        var found = new HashSet<MethodBase>();
        // Only types from the assembly that declares PhysGrabObject are scanned, so scripts in
        // other assemblies are never picked up by the scan.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(PhysGrabObject).Assembly))
        {
            // Open generic types are skipped, and so are PhysGrabObject's own methods.
            if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.ContainsGenericParameters
                || type == typeof(PhysGrabObject))
                continue;
            foreach (var m in AccessTools.GetDeclaredMethods(type))
            {
                // Static methods are skipped because the inserted gate loads argument 0 as the
                // Component instance. Abstract methods have no body.
                if (m.IsStatic || m.IsAbstract) continue;
                if (!SetsPoseBehindHostCheck(m, poseMethods, poseFields)) continue;
                found.Add(m);
            }
        }

        // The extra targets are added whatever the scan decided, and the set drops a duplicate. A
        // missing one is only logged.
        foreach (var (type, name) in ExtraTargets)
        {
            var method = AccessTools.DeclaredMethod(type, name);
            if (method is not null)
                found.Add(method);
            else
                Plugin.Logger.LogWarning($"[ZeroPingPhysics] {type.Name}.{name} not found; that item may keep its vanilla grab pose. The game may have changed.");
        }

        // With nothing found, nothing is yielded and no method is returned for patching.
        if (found.Count == 0)
        {
            Plugin.Logger.LogWarning("[ZeroPingPhysics] Found no item that sets its grab pose on the host; held items keep their vanilla pose. The game may have changed.");
            yield break;
        }

        Plugin.Logger.LogInfo($"[ZeroPingPhysics] Running the grab pose code of {found.Count} item methods locally: "
            + string.Join(", ", found.Select(m => $"{m.DeclaringType?.Name}.{m.Name}").OrderBy(s => s)));
        foreach (var m in found)
            yield return m;
    }

    /// <summary>
    /// Returns true once the body holds both a host-check call and a pose write anywhere, in either
    /// order. It does not test that the write sits inside the checked branch.
    /// </summary>
    private static bool SetsPoseBehindHostCheck(
        MethodInfo method, HashSet<string> poseMethods, HashSet<string> poseFields)
    {
        try
        {
            if (method.GetMethodBody() is null) return false;
            var hostCheck = false;
            var posesHeldItem = false;
            foreach (var (opcode, value) in PatchProcessor.ReadMethodBody(method))
            {
                if (value is MethodInfo called)
                {
                    // Array.IndexOf compares by MethodInfo equality, so only calls to exactly
                    // these three methods count. A host-check call is never also counted as a pose
                    // call.
                    if (Array.IndexOf(HostEmulation.AllHostChecks, called) >= 0)
                        hostCheck = true;
                    else if (called.DeclaringType == typeof(PhysGrabObject)
                             && poseMethods.Contains(called.Name))
                        posesHeldItem = true;
                }
                else if (opcode == OpCodes.Stfld && value is FieldInfo field
                         && field.DeclaringType == typeof(PhysGrabber)
                         && poseFields.Contains(field.Name))
                {
                    // Only stores (Stfld) to the pose fields count; reads of them leave the flag
                    // unset.
                    posesHeldItem = true;
                }

                // Returning here stops decoding the rest of the body.
                if (hostCheck && posesHeldItem) return true;
            }
        }
        catch (Exception)
        {
            // A body Harmony cannot decode is skipped exactly like a body without the two.
        }
        return false;
    }

    private static readonly (Type type, string method)[] ExtraTargets =
    [
        (typeof(ItemMelee), nameof(ItemMelee.FixedUpdate)),
    ];

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        => HostEmulation.InsertGates(instructions, HostEmulation.AllHostChecks,
            HostEmulation.WhileHeldPredicted,
            $"{__originalMethod.DeclaringType?.Name}.{__originalMethod.Name}");

    // The prior value is stashed in the state rather than in a static, so nested
    // calls restore it correctly.
    [HarmonyPrefix]
    private static void Prefix(out bool __state) => __state = HostEmulationGate.Impersonating;

    /// <summary>
    /// Runs after the method even when it throws. Returning the exception unchanged lets it
    /// propagate as it would have anyway.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception? Finalizer(bool __state, Exception __exception)
    {
        HostEmulationGate.Impersonating = __state;
        return __exception;
    }
}
