/*
 * Tests how ZeroPingPhysics handles a gun we hold: the shot plays here at the click, while the
 * trigger RPC is held back and sent later. The pure helpers behind this (GunTrigger,
 * RevolverTrigger, TriggerQueue, ShotTiming, ShotTimer and AimLagMeter) are tested directly. The
 * constructor builds one gun body with a battery, a muzzle and a toggle on view 950, which
 * FromHost uses to address host RPCs to it. Hold must run before any Press so the gun is grabbed
 * and confirmed. Dispose resets the two feature settings some tests change, then disposes the
 * scene.
 */
using ExitGames.Client.Photon;
using LobbyPatches.Features.ZeroPingPhysics;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static LobbyPatches.Tests.CartScene;
using RevolverPhase = ItemGunRevolver.State;

namespace LobbyPatches.Tests;

/// <summary>Guns we hold and predict: shots played here, triggers held for the host, aim lag.</summary>
[Collection("Plugin")]
public sealed class GunTests : IDisposable
{
    private readonly CartScene _scene;
    private readonly PhysGrabObject _o;
    private readonly ItemGun _gun;
    private readonly ItemToggle _toggle;

    public GunTests(PluginHost host)
    {
        host.Reset();
        _scene = new CartScene();
        // The body is 2 kg, with a recoil of 4 and a muzzle 0.5 m ahead on z, which gives the -2
        // m/s along z asserted after each shot.
        _o = _scene.Body("gun", Vector3.zero);
        _gun = _o.gameObject.AddComponent<ItemGun>();
        _gun.physGrabObject = _o;
        (_gun.hasOneShot, _gun.gunRecoilForce) = (true, 4f);
        _gun.itemBattery = _o.gameObject.AddComponent<ItemBattery>();
        _gun.itemBattery.batteryLifeInt = 5;
        _gun.gunMuzzle = Child(_o, "muzzle", V(0f, 0f, 0.5f), Vector3.one * 0.05f).transform;
        _toggle = _o.gameObject.AddComponent<ItemToggle>();
        (_toggle.photonView, _toggle.physGrabObject) = (_o.gameObject.AddComponent<PhotonView>(), _o);
        // FromHost puts 950 in its RPC event, so host RPCs reach this toggle's view.
        _toggle.photonView.ViewID = 950;
    }

    public void Dispose()
    {
        // TimeGunShots goes back to true and DebugLog to false, so tests that changed them do not
        // leak into the next.
        ZeroPingPhysicsFeature.TimeGunShots.Value = true;
        ZeroPingPhysicsFeature.DebugLog.Value = false;
        _scene.Dispose();
    }

    /// <summary>
    /// Grabs and confirms the gun, then steps once so later presses find it held.
    /// </summary>
    private void Hold()
    {
        _scene.Grab(_o, Vector3.zero);
        _scene.Confirm(_o);
        Steps(1);
    }

    /// <summary>
    /// Yaw swings between -45 and 45 degrees once per unit of t, giving the aim lag tests a known
    /// motion.
    /// </summary>
    private static Quaternion Sweep(double t) => Yaw((float)(45 * Math.Sin(2 * Math.PI * t)));

    /// <summary>
    /// Toggles as the local avatar's view, the way a real press would.
    /// </summary>
    private void Press(bool on) => _toggle.ToggleItem(on, _scene.Avatar.photonView.ViewID);

    private static List<SentRpc> Sent() => PhotonNetwork.SentRpcs.Where(rpc => rpc.MethodName == "ToggleItemRPC").ToList();

    /// <summary>
    /// Builds an RPC event carrying view 950, the method name and the arguments, and runs it as
    /// sent by the host.
    /// </summary>
    private void FromHost(string rpc, params object[] args) =>
        PhotonNetwork.ExecuteRpc(new Hashtable { [(byte)0] = 950, [(byte)3] = rpc, [(byte)4] = args }, _scene.Host);

    [Fact]
    public void Press_FiresHereWithRecoil_HoldsTheRpcASendInterval_ThenOneAFrame()
    {
        Hold();
        Press(true);
        // The press toggles on and fires here at once with recoil, while no RPC has gone out yet.
        Steps(1);
        Assert.True(_toggle.toggleState);
        Assert.Equal(-2f, _o.rb.linearVelocity.z, 3); // 4 N·s of recoil on 2 kg, back from the muzzle
        Press(false);
        Assert.Empty(Sent());

        // Nothing is sent in three steps, and the loop then allows at most four more steps for the
        // held RPC to leave.
        Steps(3);
        Assert.Empty(Sent());
        for (int frame = 0; frame < 4 && Sent().Count == 0; frame++) Steps(1);
        var first = Assert.Single(Sent());
        // The release leaves one step after the press: held RPCs go one per frame, in order, to
        // Others, carrying true then false.
        Steps(1);
        Assert.Equal(2, Sent().Count);
        Assert.Equal((RpcTarget.Others, true, false), (first.Target, first.Parameters[0], Sent()[1].Parameters[0]));
    }

    [Theory]
    [InlineData("timing off")]
    [InlineData("release")]
    [InlineData("becoming the host")]
    public void HeldPresses_AllGoAtOnce(string when)
    {
        // Each case must flush both held presses in one step: timing switched off, letting go of
        // the gun, or becoming the master client ourselves.
        Hold();
        Press(true);
        Press(false);
        if (when == "timing off") ZeroPingPhysicsFeature.TimeGunShots.Value = false;
        if (when == "release") _scene.Grabber.ReleaseObject();
        if (when == "becoming the host") PhotonNetwork.SwitchMasterClient(_scene.Me);
        Steps(1);
        Assert.Equal(2, Sent().Count);
    }

    [Fact]
    public void Revolver_WaitsForTheHostsTriggerRpc_BeforeItsNextClickFiresHere()
    {
        // Aiming, with every chamber in loadedChambers set, so the first click fires here.
        var revolver = _o.gameObject.AddComponent<ItemGunRevolver>();
        (revolver.physGrabObject, revolver.currentState, revolver.loadedChambers) = (_o, RevolverPhase.Aiming, 0b111111);
        (revolver.alignmentTolerance, revolver.settlingSpeed) = (5f, 10f);
        _gun.itemGunRevolver = revolver;
        Hold();

        Press(true);
        Steps(1);
        Assert.Equal(-2f, _o.rb.linearVelocity.z, 3);
        _o.rb.linearVelocity = Vector3.zero;
        Press(true);
        Steps(1);
        Assert.Equal(0f, _o.rb.linearVelocity.z); // the first click still waits for the host's answer
        // Once the host's TriggerRPC arrives, the next click fires here again.
        FromHost("TriggerRPC");
        Press(true);
        Steps(1);
        Assert.Equal(-2f, _o.rb.linearVelocity.z, 3);
    }

    [Fact]
    public void AimLag_FromHostRotations_SetsTheHold_AndTheHostsShotQuietsIt()
    {
        // from marks the debug log's length, so DebugSince returns only what this test wrote.
        ZeroPingPhysicsFeature.DebugLog.Value = true;
        long from = DebugLength();
        Hold();
        // Sixty steps with the host 150 ms behind must give a measured lag of 140 to 159 ms, and
        // the press plans its hold from that lag.
        for (int step = 0; step < 60; step++) Turn(lag: 0.15);
        Assert.Matches(@"aim lag 1[45]\d ms at", DebugSince(from));
        Press(true);
        Assert.Matches(@"trigger held 1[45]\d ms: .* host gun 1[45]\d ms behind ours", DebugSince(from));

        // After the host's ShootRPC the host gun is kicking, so the next sample is not measured.
        FromHost("ShootRPC");
        from = DebugLength();
        Turn(lag: 0.15);
        Assert.Contains("aim lag: not measured, the host's gun is still kicking", DebugSince(from));
    }

    // We sweep the gun to and fro; the host's copy follows lag seconds behind.
    private void Turn(double lag)
    {
        // Our gun takes the sweep at now and the host state the sweep at now minus lag, so the
        // host trails by exactly lag seconds.
        double now = PhotonNetwork.Time;
        _o.rb.rotation = Sweep(now);
        _scene.HostState(_o, _o.rb.position, Sweep(now - lag));
        Steps(1);
    }

    [Fact]
    public void DebugLog_WritesTheClickPlan_TheSend_AndTheHostsBulletAgainstOurMuzzle()
    {
        ZeroPingPhysicsFeature.DebugLog.Value = true;
        long from = DebugLength();
        Hold();
        Press(true);
        // With no lag measured the plan is 100 ms, and the actual send must land between 100 and
        // 199 ms.
        Steps(7);
        // The host's bullet is aimed along +z, where our unturned muzzle pointed, so the logged
        // difference is 0.0 deg and 0.00 m.
        FromHost("ShootBulletRPC", V(0f, 0f, 10f), true);

        string log = DebugSince(from);
        Assert.Contains("trigger held 100 ms: turning at 0 deg/s, host gun not measured yet", log);
        Assert.Matches(@"trigger sent after 1\d\d ms \(planned 100 ms", log);
        Assert.Contains("host's shot 0.0 deg, 0.00 m from where ours pointed at the click", log);
    }

    /// <summary>
    /// Only the first row fires; each other row breaks one condition: kinematic, not one-shot, not
    /// idle, or no rounds.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, 1, true)]
    [InlineData(true, true, true, 1, false)]
    [InlineData(false, false, true, 1, false)]
    [InlineData(false, true, false, 1, false)]
    [InlineData(false, true, true, 0, false)]
    public void GunTrigger_PlainGun_FiresWhenIdleOneShotAndCharged(bool kinematic, bool oneShot, bool idle, int rounds, bool fires) =>
        Assert.Equal(fires, new GunTrigger().Click(0, GunState.Gun(kinematic, oneShot, idle, rounds)));

    /// <summary>
    /// Tolerance 5 and settling speed 10 are passed below, so spin 9 passes and 11 fails; the other
    /// failing rows change the phase, the angle, the loaded chambers, the cooldown or the blocked
    /// flag.
    /// </summary>
    [Theory]
    [InlineData(1, 0f, 0f, 63, 0.0, false, true)]
    [InlineData(2, 298f, 9f, 2, 0.0, false, true)]
    [InlineData(0, 0f, 0f, 63, 0.0, false, false)]
    [InlineData(1, 10f, 0f, 63, 0.0, false, false)]
    [InlineData(1, 120f, 0f, 47, 0.0, false, false)]
    [InlineData(1, 0f, 11f, 63, 0.0, false, false)]
    [InlineData(1, 0f, 0f, 63, 0.1, false, false)]
    [InlineData(1, 0f, 0f, 63, 0.0, true, false)]
    public void RevolverTrigger_FiresByPhaseAlignmentChamberSpinCooldown(int phase, float angle, float spin,
        int loaded, double cooldown, bool blocked, bool fires)
    {
        var revolver = new RevolverTrigger((RevolverPhase)phase, angle, spin, loaded, 5f, 10f, 1, cooldown, blocked);
        Assert.Equal(fires, revolver.Fires);
        // A click that fires blocks the next for a second, unless the host answers.
        var (trigger, state) = (new GunTrigger(), GunState.Revolving(false, revolver));
        // A firing click at 10 blocks the one at 10.9 but not the one at 12, and with true as
        // Revolving's first argument the click at 14 never fires.
        Assert.Equal(fires, trigger.Click(10, state));
        Assert.False(trigger.Click(10.9, state));
        Assert.Equal(fires, trigger.Click(12, state));
        Assert.False(trigger.Click(14, GunState.Revolving(true, revolver)));
    }

    [Fact]
    public void TriggerQueue_KeepsOrderAndSpacing_ShotTimer_FiresAtOnceOnlyWithNoHoldNorWaiting()
    {
        // Enqueue returns the due time: 1.0 plus a 0.1 hold gives 1.1, and the second item, queued
        // at 1.05 with no hold, still comes 0.05 after the first, at 1.15.
        var queue = new TriggerQueue<int>();
        Assert.Equal(1.1, queue.Enqueue(1.0, 0.1, 1), 6);
        Assert.Equal(1.15, queue.Enqueue(1.05, 0.0, 2), 6);
        Assert.False(queue.TryTakeDue(1.09, out _, out _));
        // Taken at 1.2, the first item reports 0.2 s held since it was queued at 1.0, and TryTake
        // then returns the next item without checking time.
        Assert.True(queue.TryTakeDue(1.2, out int first, out double heldFor));
        Assert.Equal((1, 0.2), (first, Math.Round(heldFor, 6)));
        Assert.True(queue.TryTake(out int second) && second == 2);

        // Hold(0.12, 0.05, 10) gives 0.12 minus 0.05 = 0.07, a lag of -1 gives 0.1, a lag of 1 is
        // capped at 0.3, and 0 minus 0.05 clamps to 0.
        Assert.Equal((0.07, 0.1, 0.3, 0.0), (Math.Round(ShotTiming.Hold(0.12, 0.05, 10), 6), ShotTiming.Hold(-1, 0, 10), ShotTiming.Hold(1, 0, 10), ShotTiming.Hold(0, 0.05, 10)));

        var timer = new ShotTimer<int>();
        var (fast, slow) = (new HostTimeline(), new HostTimeline());
        // With 1000 as the last connection argument the click fires at once, and with 10 it is
        // held 0.1 s; once a click waits, even the fast timeline's click queues behind it, leaving
        // two pending.
        fast.SetConnection(1, 0, 0, 1000);
        slow.SetConnection(1, 0, 0, 10);
        Assert.False(timer.Click(fast, null, 0, 0, 1, out _));
        Assert.True(timer.Click(slow, null, 0, 0, 2, out var plan));
        Assert.Equal(0.1, plan.Hold, 6);
        Assert.True(timer.Click(fast, null, 0, 0, 3, out _)); // behind a waiting one
        Assert.Equal(2, timer.Pending);
    }

    [Fact]
    public void AimLagMeter_FindsTheLagOfTheHostsSweep_OnlyWhileHeldWithATimedClock()
    {
        var (timeline, meter, track) = (new HostTimeline(), new AimLagMeter(), new AimTrack());
        timeline.SetConnection(1, 0, 0, 10);
        track.Record(0, Vector3.zero, Sweep(0));
        // Before the timeline has observed anything, the meter refuses with ClockNotTimed.
        Assert.Equal(AimLagReading.Outcome.ClockNotTimed, meter.OnHostState(timeline, track, 0, Sweep(0), true).Result);
        // Eight observations give the timeline a timed clock.
        for (int i = 0; i < 8; i++) timeline.Observe(i, i);

        AimLagReading reading = default;
        // Host states trail our track by 0.12 s over 60 samples 20 ms apart, and the meter must
        // recover 0.12.
        for (int i = 1; i < 60; i++)
        {
            track.Record(i * 0.02, Vector3.zero, Sweep(i * 0.02));
            reading = meter.OnHostState(timeline, track, i * 0.02, Sweep(i * 0.02 - 0.12), true);
        }
        Assert.Equal(AimLagReading.Outcome.Measured, reading.Result);
        Assert.Equal(0.12, reading.Lag, 2);
        Assert.Equal(0.12, meter.LagAt(timeline, 0f), 2);
        // A sample taken while the gun is not spring-held is refused with NotSpringHeld.
        Assert.Equal(AimLagReading.Outcome.NotSpringHeld, meter.OnHostState(timeline, track, 1.2, Sweep(1.1), false).Result);
    }
}
