/*
 * Tests how ZeroPingPhysics treats effects on a body it predicts, and how it handles held melee
 * weapons. Each test gets a fresh CartScene, which is disposed after the test. The effect theory
 * grabs a prop, points an orb and a drone on one source object at it, adds one effect component
 * and takes one physics step. It then checks the prop's damping, gravity and mass; after the
 * source is destroyed, the prop must be back on its defaults six steps later. The melee and
 * HoldSteering tests check how held items turn against the host's rotation corrections.
 */
using LobbyPatches.Features.ZeroPingPhysics;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static LobbyPatches.Tests.CartScene;

namespace LobbyPatches.Tests;

/// <summary>Orb and drone effects on what we predict; held items' pose code.</summary>
[Collection("Plugin")]
public sealed class EffectTests : IDisposable
{
    private readonly CartScene _scene;

    public EffectTests(PluginHost host)
    {
        host.Reset();
        // The scene is built after the reset, so it starts from the plugin's reset state.
        _scene = new CartScene();
    }

    public void Dispose() => _scene.Dispose();

    /// <summary>
    /// Each row gives the effect, whether the prop is a tumbling player, and then the drag, angular
    /// drag, gravity and mass expected after one step; the defaults are 0, 0.05, gravity on and 2
    /// kg.
    /// </summary>
    [Theory]
    [InlineData("orb zero gravity", false, 0.5f, 0.5f, false, 2f)]
    [InlineData("orb feather", false, 1f, 5f, true, 1f)]
    [InlineData("orb feather", true, 0f, 0.05f, true, 0.05f)]
    [InlineData("orb magnet", false, 0f, 0.05f, false, 2f)]
    [InlineData("drone", false, 1f, 10f, false, 2f)]
    [InlineData("drone zero gravity", false, 0.1f, 0.1f, false, 2f)]
    [InlineData("drone feather", false, 1f, 5f, true, 1f)]
    [InlineData("drone feather", true, 0f, 0.05f, true, 0.5f)]
    public void Effect_IsMirroredOnABodyWePredict_AndLapsesOnceItIsGone(string effect, bool player, float drag, float angularDrag, bool gravity, float mass)
    {
        var prop = _scene.Body("prop", Vector3.zero);
        // Player rows give the prop a tumble component, whose custom gravity timer is checked
        // after the step.
        var tumble = player ? _scene.Tumbling(prop) : null;
        _scene.Grab(prop, Vector3.zero);
        var source = _scene.Body("effect", V(1f, 0f, 0f));
        source.rb.linearVelocity = V(0f, 0f, 3f);
        var go = source.gameObject;
        // The orb and the drone both target the prop, so the added effect component alone decides
        // which acts; in the plain "drone" row the drone's own body is the prop.
        var orb = go.AddComponent<ItemOrb>();
        orb.itemActive = true;
        orb.objectAffected.Add(prop);
        var drone = go.AddComponent<ItemDrone>();
        (drone.physGrabObject, drone.itemActivated, drone.magnetActive, drone.magnetTargetPhysGrabObject) =
            (effect == "drone" ? prop : source, true, true, prop);
        switch (effect)
        {
            case "orb zero gravity": (go.AddComponent<ItemOrbZeroGravity>().itemOrb) = orb; break;
            case "orb feather": (go.AddComponent<ItemOrbFeather>().itemOrb) = orb; break;
            case "orb magnet": var magnet = go.AddComponent<ItemOrbMagnet>(); (magnet.itemOrb, magnet.physGrabObject) = (orb, source); break;
            case "drone zero gravity": (go.AddComponent<ItemDroneZeroGravity>().itemDrone) = drone; break;
            case "drone feather": (go.AddComponent<ItemDroneFeather>().itemDrone) = drone; break;
        }

        Steps(1);

        Assert.Equal((drag, angularDrag, gravity, mass), (prop.rb.linearDamping, prop.rb.angularDamping, prop.rb.useGravity, prop.rb.mass));
        if (effect == "orb magnet") Assert.True(V(0.05f, 0f, 3f) == prop.rb.linearVelocity); // the orb's, plus 5 N toward it for a step on 2 kg
        if (player) Assert.True(tumble.customGravityOverrideTimer > 0f);

        // Destroying the source object removes the orb, the drone and the effect together.
        UnityEngine.Object.Destroy(go);
        Steps(6);
        Assert.Equal((0f, 0.05f, true, 2f), (prop.rb.linearDamping, prop.rb.angularDamping, prop.rb.useGravity, prop.rb.mass)); // lapsed with the effect gone
    }

    [Fact]
    public void HeldMelee_RunsItsHostCodeHere_WithoutItsRpcs_AndTurnsWithTheHostsRotationCorrection()
    {
        var weapon = _scene.Body("melee", Vector3.zero);
        var melee = weapon.gameObject.AddComponent<ItemMelee>();
        melee.photonView = weapon.gameObject.AddComponent<PhotonView>();
        (melee.turnWeapon, melee.usesForceRotation, melee.currentTurnAngle) = (true, true, 30f);
        _scene.Grabber.cameraRelativeGrabbedForward = V(0f, 0f, 1f);
        _scene.Grab(weapon, Vector3.zero);
        _scene.Confirm(weapon);
        // Ten steps let the 30 degree turn angle settle into the weapon's yaw.
        Steps(10);
        Assert.Equal(30f, melee.currentYRotation.eulerAngles.y, 2);
        Assert.DoesNotContain(PhotonNetwork.SentRpcs, rpc => rpc.MethodName == "TurnWeaponRPC"); // the host's own send is held back

        // The host reports the weapon at 30 degrees, and one step later the turn angle passes 30
        // and the grabbed forward tilts toward +x.
        _scene.HostState(weapon, Vector3.zero, Yaw(30f));
        Steps(1);
        Assert.True(melee.currentTurnAngle > 30f);
        Assert.True(_scene.Grabber.cameraRelativeGrabbedForward.x > 0f);
    }

    [Fact]
    public void HoldSteering_CapsTurnAt40Degrees_LeaksIt20PerSecond_OffsetAtHalfAMetre()
    {
        // 30 degrees is accepted, a further 15 would reach 45 (past the 40 cap) and is refused,
        // and -5 leaves 25; a leak of 20 per second then takes 20 and, a second later, the last 5.
        var steering = new HoldSteering();
        Assert.True(steering.TurnWith(Quaternion.identity, Yaw(30f), out _));
        Assert.False(steering.TurnWith(Quaternion.identity, Yaw(15f), out _));
        Assert.True(steering.TurnWith(Quaternion.identity, Yaw(-5f), out _));
        Assert.Equal(20f, Quaternion.Angle(Quaternion.identity, steering.Leak(1f)), 1);
        Assert.Equal(5f, Quaternion.Angle(Quaternion.identity, steering.Leak(1f)), 1);
        Assert.False(steering.HasTurn);

        // A 2 m host error on x: the steered target is capped at 0.5 m, and the rest comes back in
        // the direct correction, so its x exceeds 1.
        var direct = steering.OnHostError(0, V(2f, 0f, 0f), Vector3.zero, Vector3.zero, Vector3.zero, 10);
        Assert.Equal(0.5f, steering.Target.magnitude, 3);
        Assert.True(direct.x > 1f); // what the steered target can't hold is corrected directly
    }
}
