/*
 * Harmony postfixes on the orb and drone item updates repeat, on this client, the drag, angular
 * drag, zero-gravity and mass overrides those items put on the props they affect. They act only on
 * objects Prediction reports as predicted, and never on the effect item's own object except in
 * DroneSelf. Each patch does nothing while Prediction is inactive. Every body runs inside a try
 * whose catch passes the exception to the feature's error report, so a failure never escapes into
 * the game's own update.
 */
using HarmonyLib;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

// Mirrors the orb and drone effects on props this client predicts, so the prediction gets the same
// drag, gravity and mass overrides the effects apply.
[HarmonyPatch]
internal static class EffectPatches
{
    /// <summary>
    /// With no feature instance the null-conditional call does nothing, so the exception is
    /// dropped.
    /// </summary>
    private static void Report(string site, System.Exception e) => ZeroPingPhysicsFeature.Instance?.ReportError(site, e);

    private static bool Active => Prediction.Active;

    /// <summary>
    /// The effect item's own object is excluded by comparing against source; DroneSelf passes null,
    /// so there the drone's own object can qualify.
    /// </summary>
    private static bool Predicted(PhysGrabObject o, PhysGrabObject source)
        => o && o != source && Prediction.IsPredicting(o);

    [HarmonyPostfix, HarmonyPatch(typeof(ItemOrbZeroGravity), nameof(ItemOrbZeroGravity.Update))]
    private static void OrbZeroGravity(ItemOrbZeroGravity __instance)
    {
        if (!Active) return;
        try
        {
            var orb = __instance.itemOrb;
            // An inactive orb gets nothing, so the override calls stop as soon as the orb is
            // switched off.
            if (!orb || !orb.itemActive) return;

            foreach (var o in orb.objectAffected)
                if (Predicted(o, __instance.physGrabObject))
                {
                    // The values are the same ones the zero-gravity effect applies: 0.5 drag, 0.5
                    // angular drag and no gravity. Each call passes 0.1f as its second argument,
                    // and the call is repeated on every update.
                    o.OverrideDrag(0.5f, 0.1f);
                    o.OverrideAngularDrag(0.5f, 0.1f);
                    o.OverrideZeroGravity(0.1f);
                }
        }
        catch (System.Exception e) { Report(nameof(OrbZeroGravity), e); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ItemOrbFeather), nameof(ItemOrbFeather.Update))]
    private static void OrbFeather(ItemOrbFeather __instance)
    {
        if (!Active) return;
        try
        {
            var orb = __instance.itemOrb;
            if (!orb || !orb.itemActive) return;

            foreach (var o in orb.objectAffected)
                if (Predicted(o, __instance.physGrabObject)) ApplyFeather(o, 0.05f);
        }
        catch (System.Exception e) { Report(nameof(OrbFeather), e); }
    }

    // Pulls affected props toward the orb and carries them with it.
    [HarmonyPostfix, HarmonyPatch(typeof(ItemOrbMagnet), nameof(ItemOrbMagnet.FixedUpdate))]
    private static void OrbMagnet(ItemOrbMagnet __instance)
    {
        if (!Active) return;
        try
        {
            var orb = __instance.itemOrb;
            var effect = __instance.physGrabObject;
            if (!orb || !orb.itemActive || !effect) return;

            foreach (var o in orb.objectAffected)
                if (Predicted(o, effect))
                {
                    var toward = effect.transform.position - o.transform.position;
                    // Props within 0.45 m get no pull. For the rest the force is mass times 10,
                    // clamped to 0.2 to 5. For example, mass 0.3 gives 3, mass 2 gives 20 and is
                    // cut to 5, and mass 0.01 gives 0.1 and is raised to 0.2.
                    if (toward.magnitude > 0.45f)
                        o.rb.AddForce(toward.normalized * Mathf.Clamp(o.rb.mass * 10f, 0.2f, 5f));

                    // The velocity is overwritten with the orb's own, so the prop travels with the
                    // orb. The pull added above is applied on top of that copied velocity in the
                    // next physics step.
                    o.rb.linearVelocity = effect.rb.linearVelocity;
                    o.OverrideZeroGravity(0.1f);
                }
        }
        catch (System.Exception e) { Report(nameof(OrbMagnet), e); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ItemDrone), nameof(ItemDrone.Update))]
    private static void DroneSelf(ItemDrone __instance)
    {
        if (!Active) return;
        try
        {
            var o = __instance.physGrabObject;
            // The drone overrides itself only while it is activated, not equipped, and predicted
            // here.
            if (!__instance.itemActivated || PickedUp(__instance.itemEquippable) || !Predicted(o, null)) return;

            o.OverrideZeroGravity(0.1f);
            o.OverrideDrag(1f, 0.1f);
            o.OverrideAngularDrag(10f, 0.1f);
        }
        catch (System.Exception e) { Report(nameof(DroneSelf), e); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ItemDroneZeroGravity), nameof(ItemDroneZeroGravity.Update))]
    private static void DroneZeroGravity(ItemDroneZeroGravity __instance)
    {
        if (!Active) return;
        try
        {
            // MagnetTarget returns null in every case where the magnet isn't holding anything, and
            // Predicted rejects null.
            var o = MagnetTarget(__instance.itemDrone, __instance.itemEquippable);
            if (!Predicted(o, __instance.myPhysGrabObject)) return;

            o.OverrideDrag(0.1f, 0.1f);
            o.OverrideAngularDrag(0.1f, 0.1f);
            o.OverrideZeroGravity(0.1f);
        }
        catch (System.Exception e) { Report(nameof(DroneZeroGravity), e); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ItemDroneFeather), nameof(ItemDroneFeather.FixedUpdate))]
    private static void DroneFeather(ItemDroneFeather __instance)
    {
        if (!Active) return;
        try
        {
            var o = MagnetTarget(__instance.itemDrone, __instance.itemEquippable);
            if (Predicted(o, __instance.myPhysGrabObject)) ApplyFeather(o, 0.5f);
        }
        catch (System.Exception e) { Report(nameof(DroneFeather), e); }
    }

    // The prop an active drone's magnet holds, while the drone isn't equipped.
    private static PhysGrabObject MagnetTarget(ItemDrone drone, ItemEquippable equippable)
        => drone && drone.itemActivated && drone.magnetActive && !PickedUp(equippable)
            ? drone.magnetTargetPhysGrabObject
            : null;

    /// <summary>
    /// A missing equippable counts as not picked up.
    /// </summary>
    private static bool PickedUp(ItemEquippable equippable)
        => equippable && equippable.isEquipped;

    // The feather effect, for a player or for a prop.
    private static void ApplyFeather(PhysGrabObject o, float playerMass)
    {
        // Only a player object that also has a PlayerTumble takes the player branch. A player
        // without one is treated like a prop.
        var tumble = o.isPlayer ? o.GetComponent<PlayerTumble>() : null;
        if (tumble)
        {
            tumble.DisableCustomGravity(0.1f);
            o.OverrideMass(playerMass, 0.1f);
        }
        else
        {
            o.OverrideMass(1f, 0.1f);
            o.OverrideDrag(1f, 0.1f);
            o.OverrideAngularDrag(5f, 0.1f);
        }
    }
}
