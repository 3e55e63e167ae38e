/*
 * Covers ZeroPingPhysics prediction for a client who isn't the host. Grabbing or pushing turns a
 * body live here, host states are eased toward or shift the hold, and the body is blended back or
 * snapped to the host when a hand-back rule fires. The pure helpers are covered too: BlendMotion,
 * HostTimeline, ConnectionGate, IgnoredPairs and StateHistory. Each test resets the plugin host,
 * builds a PredictionScene, turns on the debug log and reads only the log text written after its
 * start. Time moves through PredictionScene.Step, and outcomes are read from Prediction.StateOf,
 * rigidbody fields and the debug log.
 */
using LobbyPatches.Features.ZeroPingPhysics;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zpp = LobbyPatches.Features.ZeroPingPhysics.ZeroPingPhysicsFeature;

namespace LobbyPatches.Tests;

/// <summary>ZeroPingPhysics predicting objects, as a client who isn't the host.</summary>
[Collection("Plugin")]
public sealed class PredictionTests : IDisposable
{
    /// <summary>
    /// At is where bodies start; X is one metre along x, used to space bodies apart.
    /// </summary>
    private static readonly Vector3 At = new(0f, 1f, 0f), X = new(1f, 0f, 0f);
    private readonly PredictionScene _scene;
    /// <summary>
    /// The debug text's length when the test starts, so Log holds only lines written by this test.
    /// </summary>
    private readonly int _logStart;

    public PredictionTests(PluginHost host)
    {
        host.Reset();
        _scene = new PredictionScene();
        Zpp.DebugLog.Value = true;
        _logStart = PredictionScene.DebugText().Length;
    }

    public void Dispose() => _scene.Dispose();

    private string Log => PredictionScene.DebugText()[_logStart..];

    /// <summary>A box we grabbed at <see cref="At"/> and the host confirmed, a few steps in.</summary>
    private PhysGrabObject Held(Vector3 pull = default)
    {
        var box = _scene.Body("Box", At);
        _scene.Grab(box, pull);
        _scene.HostAdds(box);
        PredictionScene.Step(10);
        return box;
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(400, false)]
    [InlineData(0, true)]
    public void Grab_TurnsTheBodyLiveAndClaimsIt_UntilTheHostConfirmsOrTheWaitRunsOut(int ping, bool confirmed)
    {
        PhotonNetwork.Ping = ping;
        var box = _scene.Body("Box", At);
        _scene.HostState(box, At, new Vector3(1f, 0f, 0f));
        // The body starts kinematic, as the host's copy would be, so the test can show the grab
        // making it live and taking the host's velocity.
        box.rb.isKinematic = true;

        _scene.Grab(box);

        Assert.False(box.rb.isKinematic);
        Assert.Equal(new Vector3(1f, 0f, 0f), box.rb.linearVelocity);
        Assert.Equal(RigidbodyInterpolation.Interpolate, box.rb.interpolation);
        Assert.Equal(CollisionDetectionMode.ContinuousSpeculative, box.rb.collisionDetectionMode);
        Assert.Equal([_scene.Grabber], box.playerGrabbing);
        if (confirmed) _scene.HostAdds(box);
        // The wait for the host's confirmation is the larger of 1 s and ping × 0.004 s; at 400 ms
        // that is 1.6 s, or 80 steps at a 0.02 s step. Two steps before it runs out the body is
        // still Local; two steps after it, an unconfirmed grab has been dropped and is Blending.
        int steps = (int)Math.Round(Math.Max(1f, ping * 0.004f) / Time.fixedDeltaTime);
        PredictionScene.Step(steps - 2);
        Assert.Equal(PredictionState.Local, Prediction.StateOf(box));
        PredictionScene.Step(4);

        Assert.Equal(confirmed ? [_scene.Grabber] : [], box.playerGrabbing);
        Assert.Equal(confirmed ? PredictionState.Local : PredictionState.Blending, Prediction.StateOf(box));
        Assert.Equal(!confirmed, Log.Contains("Box: the host never accepted our grab"));
    }

    [Theory]
    [InlineData("enemy", "enemy")]
    [InlineData("hinge", "on a hinge")]
    [InlineData("dead", "dead")]
    [InlineData("cart", "cart prediction is off")]
    [InlineData("player", "player that isn't tumbling, or is seated")]
    public void Grab_LeavesWhatCantBePredictedToTheHost_WithItsReason(string kind, string reason)
    {
        // Each kind is something prediction leaves to the host. The body stays kinematic, its
        // state stays None, and the log names the reason.
        var box = _scene.Body("Box", At);
        box.rb.isKinematic = true;
        switch (kind)
        {
            case "enemy": box.isEnemy = true; break;
            case "hinge": box.hasHinge = true; box.hinge = box.gameObject.AddComponent<PhysGrabHinge>(); break;
            case "dead": box.dead = true; break;
            case "cart":
                Zpp.PredictCarts.Value = false;
                box.isCart = true;
                box.physGrabCart = box.gameObject.AddComponent<PhysGrabCart>();
                break;
            case "player":
                Zpp.PredictTumblingPlayers.Value = false;
                box.isPlayer = true;
                var tumble = box.gameObject.AddComponent<PlayerTumble>();
                tumble.isTumbling = true;
                tumble.playerAvatar = _scene.Add<PlayerAvatar>("Bob");
                tumble.playerAvatar.isTumbling = true;
                break;
        }

        _scene.Grab(box);

        Assert.Equal(PredictionState.None, Prediction.StateOf(box));
        Assert.True(box.rb.isKinematic);
        Assert.Contains($"Box: grabbed, not predicted: {reason}", Log);
    }

    [Fact]
    public void HostStates_AreMeasuredAndWalkedOffWithoutOvershoot_OrShiftTheHoldWhileHeld()
    {
        var box = Held();
        _scene.Release();
        PredictionScene.Step();
        var host = At + new Vector3(0.5f, 0f, 0f);

        // The host state is 0.5 m off. The body doesn't jump to it; over 30 steps x only rises,
        // never passes the host's x, and ends within 0.031 m of it.
        _scene.HostState(box, host);

        Assert.Equal(At, box.rb.position);
        float last = 0f;
        for (int i = 0; i < 30; i++)
        {
            PredictionScene.Step();
            float x = box.rb.position.x;
            Assert.InRange(x, last, host.x);
            last = x;
        }
        Assert.InRange(last, host.x - 0.031f, host.x);

        // Held again, an error moves where the beam pulls, not the body.
        _scene.Grab(box);
        _scene.HostAdds(box);
        PredictionScene.Step(10);
        var held = box.rb.position;
        for (int i = 0; i < 5; i++)
        {
            _scene.HostState(box, held + new Vector3(0f, 0f, 0.3f));
            PredictionScene.Step(5);
        }
        Assert.Equal(held, box.rb.position);
        Assert.True(Prediction.Get(box).HoldOffset.z > 0.1f);
        Assert.True(box.rb.linearVelocity.z > 0f);
        Assert.Equal(held, _scene.Grabber.physGrabPointPullerPosition);
        Assert.False(box.isMaster);
    }

    [Fact]
    public void Release_ThrowsAtOurUpgradedStrength_ThenBlendsBackAndHandsOver()
    {
        var stats = StatsManager.instance = _scene.Add<StatsManager>("Stats");
        stats.statsSynced = true;
        stats.playerUpgradeThrow["me"] = 2;
        var box = _scene.Body("Box", At);
        box.rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
        box.dragOriginal = 0.5f;
        // The grab records the body's mass and collision mode. Mass and damping changed afterwards
        // are set back at the end to mass 1 and damping dragOriginal 0.5, not to 3 and 2.
        _scene.Grab(box, new Vector3(0f, 0f, 1f));
        _scene.HostAdds(box);
        PredictionScene.Step(5);
        box.rb.mass = 3f;
        box.rb.linearDamping = 2f;
        box.rb.linearVelocity = Vector3.zero;

        _scene.Release();
        PredictionScene.Step();

        Assert.DoesNotContain(_scene.Grabber, box.playerGrabbing);
        // 1 m of pull × max(1.5 × 3 kg, 1) × (0.5 + 0.6 of two upgrades), over 3 kg.
        Assert.Equal(1.65f, box.rb.linearVelocity.z, 3);
        // The throw uses the upgrade directly and then leaves the grabber's throwStrength at 0.
        Assert.Equal(0f, _scene.Grabber.throwStrength);
        var host = At + new Vector3(0f, 0f, 0.2f);
        _scene.HostState(box, host, new Vector3(0f, 0f, 0.1f));
        // The body stays Local for 73 steps after release and is Blending by 76. While blending it
        // is kinematic.
        PredictionScene.Step(73);
        Assert.Equal(PredictionState.Local, Prediction.StateOf(box));
        PredictionScene.Step(3);
        Assert.Equal(PredictionState.Blending, Prediction.StateOf(box));
        Assert.True(box.rb.isKinematic);
        PredictionScene.Step(60);

        // Sixty steps later prediction has ended: the body is live again with the host's velocity,
        // its smoothed position is within 0.02 m of the host's, and the recorded mass, damping and
        // collision mode are back.
        Assert.Null(Prediction.Get(box));
        Assert.False(box.rb.isKinematic);
        Assert.Equal(new Vector3(0f, 0f, 0.1f), box.rb.linearVelocity);
        Assert.InRange((box.photonTransformView.smoothedPosition - host).magnitude, 0f, 0.02f);
        Assert.Equal(CollisionDetectionMode.Discrete, box.rb.collisionDetectionMode);
        Assert.Equal(1f, box.rb.mass);
        Assert.Equal(0.5f, box.rb.linearDamping);
        Assert.Contains("Box: ended (handed back to the host)", Log);
    }

    /// <summary>
    /// Each row triggers one hand-back rule and checks the reason, whether it ended at once
    /// (snapped or handed back) or is still blending, and whether the view was told to teleport.
    /// The off-by amounts in the reasons come from the loop below.
    /// </summary>
    [Theory]
    [InlineData("remote", "another player grabbed it", "ended (handed back to the host)", false)]
    [InlineData("far", "too far from the host's", "ended (snapped to the host)", true)]
    [InlineData("teleport", "the host teleported it", "ended (snapped to the host)", true)]
    [InlineData("host kinematic", "the host has it kinematic", "ended (snapped to the host)", false)]
    [InlineData("kinematic here", "game logic made it kinematic here", "ended (snapped to the host)", false)]
    [InlineData("settled", "settled", null, false)]
    [InlineData("0.5 m off", "can't get to where the host has it (0.57 m off for 0.30 s)", null, false)]
    [InlineData("0.3 m off", "can't get to where the host has it (0.37 m off for 0.60 s)", null, false)]
    public void HandBack_FollowsLifecyclesRules(string rule, string reason, string ended, bool teleport)
    {
        var box = Held();
        var view = box.photonTransformView;
        switch (rule)
        {
            case "remote": _scene.HostAdds(box, _scene.Remote()); _scene.HostState(box, At); break;
            case "far": _scene.HostState(box, At + new Vector3(4f, 0f, 0f)); break;
            case "teleport": _scene.HostState(box, At, teleport: true); break;
            case "host kinematic":
                _scene.HostState(box, At, kinematic: true);
                PredictionScene.Step(10);
                Assert.Equal(PredictionState.Local, Prediction.StateOf(box));
                PredictionScene.Step();
                break;
            case "kinematic here": box.rb.isKinematic = true; PredictionScene.Step(); break;
            case "settled": _scene.Release(); _scene.HostState(box, At, sleeping: true); PredictionScene.Step(2); break;
            default:
                _scene.Release();
                // After release, each round puts the host 0.6 or 0.4 m ahead of the body and runs
                // five steps. The loop stops once the body leaves Local, or after eight rounds.
                var off = new Vector3(rule == "0.5 m off" ? 0.6f : 0.4f, 0f, 0f);
                for (int i = 0; i < 8 && Prediction.StateOf(box) == PredictionState.Local; i++)
                {
                    _scene.HostState(box, box.rb.position + off);
                    PredictionScene.Step(5);
                }
                break;
        }

        Assert.Equal(teleport, view.teleport);
        Assert.Contains("Box: " + reason, Log);
        if (ended != null) Assert.Contains("Box: " + ended, Log);
        Assert.Equal(ended != null ? PredictionState.None : PredictionState.Blending, Prediction.StateOf(box));
    }

    [Fact]
    public void Resume_PredictsWhatOurGrabberStillHoldsAgain()
    {
        var box = Held();
        // A host teleport snaps the body and ends prediction, but our grabber still holds it, so
        // within two steps it is predicted again.
        _scene.HostState(box, At, teleport: true);
        Assert.Equal(PredictionState.None, Prediction.StateOf(box));

        PredictionScene.Step(2);

        Assert.Equal(PredictionState.Local, Prediction.StateOf(box));
        Assert.Contains("Box: held, predicting it again", Log);
    }

    [Fact]
    public void Contacts_PushedByOurBodyOrAPredictedOne_AreaPredictedTwoDeep_NeverCarts()
    {
        var a = _scene.Body("A", At);
        var b = _scene.Body("B", At + X);
        var c = _scene.Body("C", At + 2 * X);
        var cart = _scene.Body("Cart", At - X);
        cart.isCart = true;
        cart.physGrabCart = cart.gameObject.AddComponent<PhysGrabCart>();
        Collider Of(Component o) => o.GetComponent<Collider>();
        // The player body touches A, A touches B, B touches C, and A also touches the cart.
        Physics.ReportContact(Of(_scene.PlayerBody), Of(a), At, -X);
        Physics.ReportContact(Of(a), Of(b), At, -X);
        Physics.ReportContact(Of(b), Of(c), At, -X);
        Physics.ReportContact(Of(a), Of(cart), At, X);
        // At 0.2 m/s nothing is predicted yet; at 0.5 m/s A and B become Local, while C, three
        // deep, and the cart are left alone.
        _scene.PlayerBody.linearVelocity = new Vector3(0f, 0f, 0.2f);
        PredictionScene.Step(4);
        Assert.Equal(PredictionState.None, Prediction.StateOf(a));

        _scene.PlayerBody.linearVelocity = new Vector3(0f, 0f, 0.5f);
        PredictionScene.Step(4);

        Assert.Equal([PredictionState.Local, PredictionState.Local, PredictionState.None, PredictionState.None],
            new[] { a, b, c, cart }.Select(Prediction.StateOf));
        // After the player's contact with A ends, A stays Local for 35 steps and is None by step
        // 40.
        Physics.EndContact(Of(_scene.PlayerBody), Of(a));
        PredictionScene.Step(35);
        Assert.Equal(PredictionState.Local, Prediction.StateOf(a));
        PredictionScene.Step(5);
        Assert.Equal(PredictionState.None, Prediction.StateOf(a));
    }

    [Fact]
    public void HostCode_RunsHereForPredictedBodies_WithOurUpgradedStrength()
    {
        var stats = StatsManager.instance = _scene.Add<StatsManager>("Stats");
        stats.statsSynced = true;
        stats.playerUpgradeStrength["me"] = 3;
        var other = _scene.Body("Other", At + X);
        var box = Held(new Vector3(0f, 0f, 1f));
        box.rb.linearVelocity = other.rb.linearVelocity = Vector3.zero;
        other.playerGrabbing.Add(_scene.Grabber);
        box.OverrideTorqueStrength(1f, 1f);
        other.OverrideTorqueStrength(1f, 1f);

        PredictionScene.Step();

        // The torque override timer counts down one 0.02 s step on the predicted box, but not on
        // the other body, which is left to the host.
        Assert.Equal(0.98f, box.overrideTorqueStrengthTimer, 4);
        Assert.Equal(1f, other.overrideTorqueStrengthTimer);
        // A 1 N spring at 1.6 (three upgrades) for one step of a 1 kg body; the host's copy pulls the other.
        Assert.Equal(0.032f, box.rb.linearVelocity.z, 4);
        Assert.Equal(Vector3.zero, other.rb.linearVelocity);
        // The strength upgrade is applied to the pull without being written into the grabber's
        // grabStrength.
        Assert.Equal(1f, _scene.Grabber.grabStrength);
    }

    [Fact]
    public void NetworkSmoothing_StaysOffPredictedBodies()
    {
        var box = Held();
        var other = _scene.Body("Other", At + X);
        box.photonTransformView.throttleDisableTimer = 1f;
        box.rb.linearVelocity = new Vector3(0f, 0f, 2f);

        // A host state for a predicted body changes nothing at once, not even its kinematic flag.
        // The unpredicted body is moved to the host's position on the next step.
        _scene.HostState(box, At + Vector3.up, kinematic: true);
        _scene.HostState(other, At + Vector3.up);

        Assert.Equal((At, false, new Vector3(0f, 0f, 2f)), (box.rb.position, box.rb.isKinematic, box.rb.linearVelocity));
        PredictionScene.Step();
        Assert.Equal(At + Vector3.up, other.rb.position);
        Assert.NotEqual(At + Vector3.up, box.rb.position);
        // The throttle timer still counts down one step on the predicted body.
        Assert.Equal(0.98f, box.photonTransformView.throttleDisableTimer, 4);
    }

    [Fact]
    public void ConnectionGate_PausesAboveMaxPing_HandsBack_AndResumesWellBelow()
    {
        var box = Held();
        PhotonNetwork.Ping = 401;
        // Ping 401 stays above the 400 ms limit. After 74 steps prediction still runs; by step 76,
        // about 1.5 s in, it pauses and hands every body back.
        PredictionScene.Step(74);
        Assert.Equal(PredictionState.Local, Prediction.StateOf(box));
        PredictionScene.Step(2);

        Assert.Null(Prediction.Get(box));
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("[ZeroPingPhysics] Paused: ping 401 ms has stayed above 400 ms"));
        Assert.Contains("[ZeroPingPhysics] Paused: ping 401 ms", Log);
        Assert.Contains("Box: ended (handed back to the host)", Log);
        // 299 ms is under three quarters of 400. Prediction is still paused after 149 steps and is
        // back by step 152, about 3 s in, picking the held box up again.
        PhotonNetwork.Ping = 299;
        PredictionScene.Step(149);
        Assert.Null(Prediction.Get(box));
        PredictionScene.Step(3);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("[ZeroPingPhysics] Resumed: ping 299 ms is back below 300 ms."));
        Assert.Equal(PredictionState.Local, Prediction.StateOf(box));
    }

    [Theory]
    [InlineData("leave")]
    [InlineData("host")]
    [InlineData("pause")]
    [InlineData("off")]
    public void SessionEnd_HandsEveryBodyBack_AndCollidesIgnoredPairsAgain(string how)
    {
        var box = _scene.Body("Box", At);
        box.rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
        _scene.Grab(box);
        _scene.HostAdds(box);
        var other = _scene.Body("Other", At);
        // The test itself claims the pair so that ending the session must give the collision back.
        Prediction.CollisionPairs.Claim(this, box.GetComponent<Collider>(), other.GetComponent<Collider>());
        Assert.True(Physics.GetIgnoreCollision(box.GetComponent<Collider>(), other.GetComponent<Collider>()));

        switch (how)
        {
            case "leave": PhotonNetwork.LeaveRoom(); break;
            case "host": PhotonNetwork.SwitchMasterClient(_scene.Me); break;
            // Ping 1000 for 80 steps passes the 1.5 s needed to pause.
            case "pause": PhotonNetwork.Ping = 1000; PredictionScene.Step(80); break;
            case "off": Zpp.Instance.Enabled.Value = false; break;
        }
        PredictionScene.Step();

        Assert.Empty(Prediction.All);
        Assert.Equal(CollisionDetectionMode.Discrete, box.rb.collisionDetectionMode);
        Assert.False(Physics.GetIgnoreCollision(box.GetComponent<Collider>(), other.GetComponent<Collider>()));
    }

    [Fact]
    public void ServerGhost_DrawsTheMeshAtTheHostsPose_Eased_AtTheSetOpacity()
    {
        Zpp.ShowServerGhost.Value = true;
        Zpp.GhostOpacity.Value = 0.3f;
        // A shader by this name exists while the ghost draws and is destroyed afterwards.
        var shader = new Shader { name = "Unlit/Transparent" };
        var box = _scene.Body("Box", At);
        var mesh = new Mesh();
        box.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        box.gameObject.AddComponent<MeshRenderer>();
        _scene.Grab(box);
        _scene.HostAdds(box);
        _scene.HostState(box, At + Vector3.up);
        Graphics.drawnMeshes.Clear();

        PredictionScene.Step();
        _scene.HostState(box, At + 2 * Vector3.up);
        PredictionScene.Step();

        UnityEngine.Object.Destroy(shader);
        var drawn = Graphics.drawnMeshes.Where(d => d.mesh == mesh).Select(d => new Vector3(d.matrix.m03, d.matrix.m13, d.matrix.m23)).ToList();
        // The first step draws at the host's pose. After the host moves up a further metre, the
        // next step covers 1 − e^−0.5 ≈ 0.39 of the gap, so it draws at At + up × (2 − e^−0.5).
        Assert.Equal([At + Vector3.up, At + Vector3.up * (2f - Mathf.Exp(-0.5f))], drawn);
        // The ghost material's texture carries the 0.3 opacity in its alpha.
        Assert.Equal(0.3f, ((Texture2D)Graphics.drawnMeshes[^1].material.mainTexture).GetPixel(0, 0).a, 4);
    }

    [Fact]
    public void DebugLog_WritesHostStatesThrowsAndEndings()
    {
        var box = Held();
        _scene.HostState(box, At + new Vector3(0.2f, 0f, 0f));
        _scene.Release();
        PredictionScene.Step();
        _scene.HostState(box, At, teleport: true);

        var lines = Log.Split('\n');
        // A host state logged while held includes the offset, a held-here note, and mass and grab
        // strength.
        Assert.Contains(lines, l => l.Contains("Box: host state at ") && l.Contains("off 0.200 m") && l.Contains(", held here")
            && l.Contains(", mass 1.00 (original 1.00), grab strength 1.00"));
        Assert.Contains(lines, l => l.Contains("Box: released: velocity "));
        Assert.Contains(lines, l => l.Contains("Box: the host teleported it"));
        Assert.Contains(lines, l => l.Contains("Box: ended (snapped to the host)"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BlendMotion_ArrivesOnTheTarget_NeverPastIt(bool exact)
    {
        Vector3 position = Vector3.zero, target = X;
        var rotation = Quaternion.identity;
        bool arrived = false;
        for (int i = 0; i < 200 && !arrived; i++)
        {
            // Walks from x = 0 toward 1 with a 30° turn in 0.02 s steps, never moving backwards or
            // past the target. Exact arrival lands on x = 1; otherwise it stops between 0.0001 and
            // 0.02 short.
            arrived = BlendMotion.Step(position, rotation, target, Quaternion.Euler(0f, 30f, 0f), Vector3.zero, Vector3.zero,
                exact, 0.02f, out var next, out rotation);
            Assert.InRange(next.x, position.x, 1f);
            position = next;
        }

        Assert.True(arrived);
        Assert.InRange(1f - position.x, exact ? 0f : 1e-4f, exact ? 0f : 0.02f);
    }

    /// <summary>
    /// The rows give delays of 0.2 s and 0.13 s, and 2000 ms of ping is capped at 0.6 s.
    /// </summary>
    [Theory]
    [InlineData(100, 0, 10, 0.2)]
    [InlineData(100, 60, 20, 0.13)]
    [InlineData(2000, 0, 10, 0.6)]
    public void HostTimeline_DelayIsBothInputLegsAndOneSend_Capped(int ping, int hostPing, int rate, double delay)
    {
        var timeline = new HostTimeline();
        timeline.SetConnection(1, ping, hostPing, rate);
        Assert.Equal(delay, timeline.Delay, 6);
    }

    [Fact]
    public void HostTimeline_OffsetIsTheSmallestOfEightGapsLessTheLegs_ForgottenWithTheHost()
    {
        var timeline = new HostTimeline();
        timeline.SetConnection(1, 100, 0, 10);
        // Seven observations leave the offset at 0. With the eighth, host time 5 maps to local
        // 5.14.
        for (int i = 0; i < 7; i++) timeline.Observe(10 + i, 10 + i - 0.3 + 0.01 * i);
        Assert.Equal(0, timeline.Offset);
        timeline.Observe(20, 19.75);
        Assert.Equal(5.14, timeline.ToLocal(5), 6);
        // A connection with a different first argument forgets the offset.
        timeline.SetConnection(2, 100, 0, 10);
        Assert.Equal(0, timeline.Offset);
    }

    /// <summary>
    /// Each update is 0.5 s. Three updates above the limit pause on the third, at 1.5 s. Six
    /// updates below three quarters of the limit resume on the sixth, at 3 s, so 299 resumes and
    /// 300 doesn't. A ping equal to the limit, or a limit of 0, never pauses.
    /// </summary>
    [Theory]
    [InlineData(400, 401, 299, true, true)]
    [InlineData(400, 401, 300, true, false)]
    [InlineData(400, 400, 0, false, false)]
    [InlineData(0, 5000, 0, false, false)]
    public void ConnectionGate_Pauses1_5sAbove_Resumes3sBelowThreeQuarters(int limit, int high, int low, bool pauses, bool resumes)
    {
        var gate = new ConnectionGate();
        for (int i = 0; i < 3; i++) Assert.Equal(pauses && i == 2, gate.Update(0.5f, high, limit));
        for (int i = 0; i < 6; i++) Assert.Equal(resumes && i == 5, gate.Update(0.5f, low, limit));
        Assert.Equal(pauses && !resumes, gate.Paused);
    }

    /// <summary>
    /// A fake collision world. A pair is keyed by joining the two names in either order, and every
    /// pair reports the same overlap, Depth.
    /// </summary>
    private sealed class World : ICollisionWorld<string>
    {
        public readonly HashSet<string> Off = new();
        public float Depth;
        public bool Exists(string c) => true;
        public bool Ignored(string a, string b) => Off.Contains(a + b) || Off.Contains(b + a);
        /// <summary>
        /// Removes the reversed key first, so a pair is stored under one order only.
        /// </summary>
        public void SetIgnored(string a, string b, bool ignored) { Off.Remove(b + a); if (ignored) Off.Add(a + b); else Off.Remove(a + b); }
        public float Overlap(string a, string b) => Depth;
    }

    [Fact]
    public void IgnoredPairs_CollideAgainAfterTheLastOwnerOnceApart_LeavingTheScenesOwn()
    {
        var world = new World();
        var pairs = new IgnoredPairs<string>(world);
        world.SetIgnored("s", "t", true);
        // A pair the scene already ignores is refused and never owned. A pair claimed by two
        // owners in opposite orders counts as one pair.
        Assert.False(pairs.Claim(1, "t", "s"));
        Assert.True(pairs.Claim(1, "a", "b") && pairs.Claim(2, "b", "a"));

        // Releasing owner 1 restores nothing because owner 2 still holds the pair. Releasing owner
        // 2 hands back one pair, but it stays ignored while the bodies overlap by 0.03; at 0.02
        // they collide again.
        Assert.Equal(0, pairs.Release(1));
        Assert.True(world.Ignored("a", "b"));
        world.Depth = 0.03f;
        Assert.Equal(1, pairs.Release(2));
        pairs.Tick();
        Assert.True(world.Ignored("a", "b"));
        world.Depth = 0.02f;
        pairs.Tick();
        Assert.False(world.Ignored("a", "b"));

        pairs.Claim(3, "c", "d");
        world.Depth = 1f;
        // Clear restores owned pairs at once, even at an overlap of 1, and leaves only the scene's
        // own "st".
        pairs.Clear();
        Assert.Equal(["st"], world.Off);
    }

    [Fact]
    public void StateHistory_SamplesBetweenStates_ClampsAtTheEnds_AndRestartsWhenTheClockJumpsBack()
    {
        var history = new StateHistory();
        BodyState State(float x) => new(new Vector3(x, 0f, 0f), Quaternion.identity, Vector3.zero, Vector3.zero);
        float X(double time) => history.Sample(time, out var entry) ? entry.State.Position.x : float.NaN;
        // Sampling an empty history fails, which shows as NaN.
        Assert.Equal(float.NaN, X(1));
        history.Record(1.0, State(0f), false, Vector3.zero);
        history.Record(1.1, State(1f), true, Vector3.zero);
        // The second record at time 1.1 is ignored, so sampling at 2 still clamps to x = 1, not 5.
        history.Record(1.1, State(5f), true, Vector3.zero);

        // Halfway between 1.0 and 1.1 gives x = 0.5; times before the first and after the last
        // clamp to 0 and 1.
        Assert.Equal([0.5f, 0f, 1f], new[] { X(1.05), X(0.5), X(2) }.Select(x => MathF.Round(x, 4)));
        Assert.True(history.Sample(1.06, out var held) && held.SpringHeld);
        // A record earlier than the last one restarts the history, leaving only that entry.
        history.Record(0.8, State(3f), false, Vector3.zero);
        Assert.Equal((1, 3f), (history.Count, X(1)));
    }
}
