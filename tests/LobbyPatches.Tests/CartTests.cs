/*
 * Tests client-side cart prediction in a CartScene. Each test builds a cart and some bodies, grabs
 * with our beam and runs fixed steps. It then checks physics materials, masses, prediction states,
 * velocities or the debug log. The last two tests call CartMode, CargoGeometry and RiderLoad
 * directly. Every test instance resets the shared plugin host and builds a fresh scene, and
 * Dispose puts back the two feature settings the tests change before tearing the scene down. Tests
 * in the Plugin collection do not run in parallel with each other.
 */
using CartModeKind = PhysGrabCart.State;
using LobbyPatches.Features.ZeroPingPhysics;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static LobbyPatches.Tests.CartScene;

namespace LobbyPatches.Tests;

/// <summary>Predicted carts, their cargo and their cannon, on a client that isn't the host.</summary>
[Collection("Plugin")]
public sealed class CartTests : IDisposable
{
    private readonly CartScene _scene;

    public CartTests(PluginHost host)
    {
        // The host is reset before the scene is built, so each test starts from the plugin's reset
        // state.
        host.Reset();
        _scene = new CartScene();
    }

    public void Dispose()
    {
        // These are the values the other tests assume: debug logging off and cart prediction on.
        ZeroPingPhysicsFeature.DebugLog.Value = false;
        ZeroPingPhysicsFeature.PredictCarts.Value = true;
        _scene.Dispose();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GrabbedCart_PredictsModeAndMaterials_ClaimsTheHandle_UntilReleaseOrHandBack(bool otherPlayerGrabs)
    {
        var cart = _scene.Cart(Vector3.zero);
        var o = cart.physGrabObject;
        Collider capsule = cart.capsuleColliders[0], floor = cart.cartInside[0];
        // The live list of grabbers on the cart's handle, read again after each run of steps.
        var handle = cart.physGrabObjectGrabArea.listOfAllGrabbers;

        // V(0, 1, -1) is the handle's centre, so this is a grab on the handle.
        _scene.Grab(o, V(0f, 1f, -1f));
        Steps(1);
        // One step in, our unconfirmed grab already claims the handle, while the capsule still has
        // the Normal material of Locked mode.
        Assert.Equal([_scene.Grabber], handle);
        Assert.Same(cart.physMaterialNormal, capsule.sharedMaterial);
        Steps(13); // past 0.25 s of grab: dragged, before the host says so
        Assert.Same(cart.physMaterialALilSlippery, capsule.sharedMaterial);
        // In Dragged mode both the capsule and the cart's floor take the a-little-slippery
        // material.
        Assert.Same(cart.physMaterialALilSlippery, floor.sharedMaterial);
        Steps(23); // unconfirmed past 2 × 0.1 s delay + 0.25 s: the host's Locked again
        Assert.Same(cart.physMaterialNormal, capsule.sharedMaterial);
        cart.cartActive = true; // switched on while we hold it: handled, and it stays on
        Steps(5);
        Assert.True(cart.cartActive);
        Assert.Same(cart.physMaterialSlippery, capsule.sharedMaterial);
        // In Handled mode the capsule is Slippery, but the floor takes the general grab-object
        // material.
        Assert.Same(SemiFunc.PhysicMaterialPhysGrabObject(), floor.sharedMaterial);

        // Either way we stop holding the cart: the host reports player 902 grabbing it, or we
        // release it ourselves.
        if (otherPlayerGrabs)
        {
            var them = _scene.Make("them");
            them.AddComponent<PhotonView>().ViewID = 902;
            them.AddComponent<PhysGrabber>();
            o.GrabPlayerAddRPC(902, new PhotonMessageInfo(_scene.Host, 0, null));
        }
        else _scene.Grabber.ReleaseObject();
        Steps(1);
        // The handle is freed in both cases.
        Assert.Empty(handle);
        Assert.DoesNotContain(_scene.Grabber, o.playerGrabbing);
        // Our prediction is dropped only when another player holds the cart; after our own release
        // it is kept.
        Assert.Equal(otherPlayerGrabs, Prediction.Get(o) == null);
        Assert.Equal(otherPlayerGrabs, cart.cartActive); // ours alone, nobody holding it, it turns itself off
        Assert.Same(cart.physMaterialNormal, capsule.sharedMaterial);
    }

    [Fact]
    public void Cargo_RidesAtTheHostsSpotInOurCart_LoadsIt_AndLeavesDynamicWhenWeLiftItOut()
    {
        var cart = _scene.Cart(Vector3.zero);
        var crate = _scene.Body("crate", V(0.3f, 0.5f, 0f));
        var player = _scene.Body("tumbling", V(-0.3f, 0.5f, 0f));
        _scene.Tumbling(player);
        // Both bodies are listed as cargo before the grab, so the grab starts them riding.
        cart.itemsInCart.AddRange([crate, player]);
        _scene.Grab(cart.physGrabObject, V(0f, 1f, -1f));
        Steps(2);
        Assert.Equal(PredictionState.Riding, Prediction.StateOf(crate));
        Assert.Equal(PredictionState.Riding, Prediction.StateOf(player));
        Assert.True(crate.rb.isKinematic);
        // Riders are kinematic and ignore collisions with the cart's capsule, so they cannot push
        // against it.
        Assert.True(Physics.GetIgnoreCollision(crate.GetComponent<Collider>(), cart.capsuleColliders[0]));
        // 24 is the cart's 20 kg plus the crate's and the tumbling player's 2 kg each.
        Assert.Equal(24f, cart.rb.mass); // in the air, the riders' mass joins the cart's

        // The crate sat 0.3 m along +x from the host's cart; after a 90° yaw that offset points
        // along -z, so at x = 1 it rides at (1, 0.5, -0.3).
        cart.transform.SetPositionAndRotation(V(1f, 0f, 0f), Yaw(90f));
        Steps(1);
        Near(V(1f, 0.5f, -0.3f), crate.rb.position); // the host's offset, in our cart's frame

        var ground = _scene.Make("ground").AddComponent<BoxCollider>();
        // A ground contact under the cart with an upward normal counts as standing.
        Physics.ReportContact(cart.capsuleColliders[0], ground, V(1f, 0f, 0f), Vector3.up);
        Steps(2);
        Assert.Equal(20f, cart.rb.mass); // standing, their weight presses on its floor instead
        Assert.True(cart.rb.linearVelocity.y < 0f);

        // Once the contact ends, the cart moves at 2 m/s along x, and lifting the crate out must
        // keep that speed.
        Physics.EndContact(cart.capsuleColliders[0], ground);
        cart.rb.linearVelocity = V(2f, 0f, 0f);
        _scene.Grab(crate, crate.rb.position);
        Steps(1);
        Assert.Equal(PredictionState.Local, Prediction.StateOf(crate));
        Assert.False(crate.rb.isKinematic);
        Near(V(2f, 0f, 0f), crate.rb.linearVelocity);
    }

    [Fact]
    public void ItemInOurCartCopy_ButOutsideItOnTheHost_EndsByJumpingToTheHost()
    {
        // inCart spans x from -0.5 to 0.5, so the crate at 0.45 is inside it and 0.7 is outside.
        _scene.Cart(Vector3.zero);
        var crate = _scene.Body("crate", V(0.45f, 0.5f, 0f));
        // Grabbing and releasing at once leaves the crate with a prediction that the loop waits to
        // end.
        _scene.Grab(crate, crate.rb.position);
        _scene.Grabber.ReleaseObject();
        var outside = V(0.7f, 0.5f, 0f);
        // At most 30 steps (0.6 s): each step pins our copy at 0.45 and has the host report 0.7.
        for (int step = 0; step < 30 && Prediction.Get(crate) != null; step++)
        {
            crate.rb.position = V(0.45f, 0.5f, 0f); // the cart's wall holds our copy in
            _scene.HostState(crate, outside);
            Steps(1);
        }

        Assert.Null(Prediction.Get(crate));
        // The prediction ends by jumping to the host's position, checked to within 1 mm.
        Near(outside, crate.rb.position);
    }

    [Fact]
    public void BeamPull_OnALoadedCart_RunsAtTheCartsOwnMass()
    {
        var cart = _scene.Cart(Vector3.zero);
        // The 2 kg crate brings the cart's reported mass to 22.
        cart.itemsInCart.Add(_scene.Body("crate", V(0f, 0.5f, 0f)));
        _scene.Grab(cart.physGrabObject, V(0f, 1f, -1f));
        Steps(2);
        var beam = _scene.Grabber;
        (beam.springConstant, beam.forceConstant, beam.forceMax) = (1f, 1f, 10f);
        // The puller sits 1 m along x from the grab point; with these constants the test expects a
        // 1 N pull.
        beam.physGrabPointPullerPosition = beam.physGrabPoint.position + V(1f, 0f, 0f);
        // Velocity is zeroed so that only this one step's pull is measured.
        cart.rb.linearVelocity = Vector3.zero;

        Steps(1);

        // 1 N for a step moves the cart's own 20 kg, though it weighs 22 with its rider.
        Assert.Equal(0.02f / 20f, cart.rb.linearVelocity.x, 6);
        Assert.Equal(22f, cart.rb.mass);
    }

    [Fact]
    public void CartCannon_KeepsItsHeadingInTheCart_AndAimsByOurCameraOnItsHandle()
    {
        var cart = _scene.Cart(Vector3.zero);
        var cannon = _scene.Body("cannon", V(0f, 0.5f, 0f));
        cannon.gameObject.AddComponent<ItemCartCannonMain>().stateCurrent = ItemCartCannonMain.States.Active;
        // The cannon's handle is a 0.2 m box at (0, 0.3, -0.3) from its centre.
        var (area, handle) = (cannon.gameObject.AddComponent<PhysGrabObjectGrabArea>(), Child(cannon, "cannon handle", V(0f, 0.3f, -0.3f), Vector3.one * 0.2f));
        area.grabAreas.Add(new() { grabAreaColliders = { handle } });
        // The grab at (0, 0.5, 0.1) is away from the handle, so the first part checks a grab that
        // is not on the handle.
        _scene.Grab(cannon, V(0f, 0.5f, 0.1f));
        Steps(1);

        var turned = Yaw(90f);
        cart.transform.rotation = turned;
        _scene.HostState(cart.physGrabObject, Vector3.zero, turned);
        // Spin is zeroed before the step, so any y spin after it comes from turning with the cart.
        cannon.rb.angularVelocity = Vector3.zero;
        Steps(1);
        Assert.True(cannon.rb.angularVelocity.y > 0.5f); // turned with the cart
        Assert.Empty(area.listOfAllGrabbers);

        // Moving our grab point onto the handle makes this a handle grab, which the area then
        // lists.
        _scene.Grabber.physGrabPoint.position = handle.transform.position;
        // The camera's yaw of -90° is the opposite way from the cart's turn.
        _scene.Avatar.localCamera.transform.rotation = Quaternion.Euler(10f, -90f, 0f);
        // The mass is set to 5 so that the step can be seen to put back the 2 kg that Body gave.
        cannon.rb.mass = 5f;
        cannon.rb.angularVelocity = Vector3.zero;
        Steps(1);
        Assert.Contains(_scene.Grabber, area.listOfAllGrabbers);
        Assert.True(cannon.rb.angularVelocity.y < -0.5f); // toward our camera's yaw
        Assert.Equal(2f, cannon.rb.mass);
        Assert.Equal(0f, cannon.overrideGrabStrength);
    }

    [Theory]
    [InlineData(true, @"cart: host state at .*, cart: mass 22\.0, cargo 1 items 2\.0 kg, .*, mode Locked, wheels off the ground .*, lift: can pull")]
    [InlineData(false, @"cart: not predicted, held by our beam: host velocity 0\.00 m/s.*, lift: can pull")]
    public void DebugLog_WritesAGrabbedCartsLine_PredictedOrNot(bool predicted, string line)
    {
        ZeroPingPhysicsFeature.DebugLog.Value = true;
        ZeroPingPhysicsFeature.PredictCarts.Value = predicted;
        // The log's length before this test runs, so only lines written from here on are matched.
        long from = DebugLength();
        var cart = _scene.Cart(Vector3.zero);
        cart.itemsInCart.Add(_scene.Body("crate", V(0f, 0.5f, 0f)));
        _scene.Grab(cart.physGrabObject, V(0f, 1f, -1f));
        Steps(3);
        _scene.HostState(cart.physGrabObject, Vector3.zero);

        Assert.Matches(line, DebugSince(from));
    }

    [Fact]
    public void CartMode_DraggedAfterAQuarterSecond_ActiveWins_HostsWhenUnconfirmed()
    {
        var (mode, locked, dragged, handled) = (new CartMode(CartModeKind.Locked), CartModeKind.Locked, CartModeKind.Dragged, CartModeKind.Handled);
        // Steps one shared CartMode at 0.02 s per step with a 0.45 s limit, and returns the last
        // mode shown (the host's when steps is 0).
        CartModeKind Run(int steps, bool active, bool grabbed, CartModeKind host)
        {
            var shown = host;
            for (int i = 0; i < steps; i++) shown = mode.Step(0.02f, active, grabbed, host, 0.45f);
            return shown;
        }

        // 12 steps are 0.24 s of grab, still under 0.25 s.
        Assert.Equal(locked, Run(12, false, true, locked));
        // The 13th step reaches 0.26 s, past 0.25 s.
        Assert.Equal(dragged, Run(1, false, true, locked));
        // Steps 14 to 34 stay Dragged.
        Assert.Equal(dragged, Run(21, false, true, locked));
        // Step 35 is the 23rd step showing Dragged, 0.46 s, which is over the 0.45 s limit.
        Assert.Equal(locked, Run(1, false, true, locked)); // 0.46 s unconfirmed
        Assert.Equal(handled, Run(1, true, true, locked)); // a new prediction, a new clock
        // Active and released, the mode stays Handled while the host agrees.
        Assert.Equal(handled, Run(30, true, false, handled));
        // Inactive and released, the mode follows the host's Locked at once.
        Assert.Equal(locked, Run(1, false, false, locked));
        // A fresh CartMode that starts in Dragged shows Dragged when the host agrees.
        Assert.Equal(dragged, new CartMode(dragged).Step(0.02f, false, true, dragged, 0.45f));
    }

    [Fact]
    public void CargoGeometry_AndRiderLoad()
    {
        // 1 m ahead of the host's cart, turned 90°, is 1 m ahead of ours.
        Near(V(0f, 0f, 1f), CargoGeometry.OnOurCart(V(6f, 0f, 0f), V(5f, 0f, 0f),
            Yaw(90f), Vector3.zero, Quaternion.identity));

        Assert.False(RiderLoad.OnCartMass(0f, 10f, false, 0f, 9.81f));
        Assert.True(RiderLoad.OnCartMass(50f, 10f, false, 0f, 9.81f));
        // With the flag set, 588 gives false and 589 gives true; 60 × 9.81 = 588.6 lies between
        // them.
        Assert.False(RiderLoad.OnCartMass(50f, 10f, true, 588f, 9.81f));
        Assert.True(RiderLoad.OnCartMass(50f, 10f, true, 589f, 9.81f));
        Near(V(1.5f, 2f, 3f), RiderLoad.SpringForce(V(1f, 2f, 2f), 20f, 10f));
    }

    /// <summary>
    /// Passes within 1 mm and prints the actual vector when it fails.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{actual}");
}
