using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// When a copy stops being maintained here, and what to say about each moment. Only the phase, the
/// two grace clocks, and the reasons for ending live here: the detached state (the copy's own world
/// state, its predictions, its channels) stays on the copy, and the applied state (kinematic, gravity,
/// a held item) stays on the host. Whoever pairs a copy with an object decides *when* to call these,
/// because what counts as the player releasing is the pairing's business.
/// </summary>
internal sealed class Lifecycle
{
    /// <summary>
    /// Starts Local from the constructor. Refresh never leaves Ended, and once it's reached End
    /// returns Skip.
    /// </summary>
    internal Phase Phase { get; private set; }

    /// <summary>False once the copy is being discarded, so nothing downstream looks at it again.</summary>
    internal bool IsLocal => Phase is Phase.Local or Phase.Riding;
    internal bool Ended => Phase == Phase.Ended;

    /// <summary>
    /// Walker levels we hold on the host above the point here where it stood still. 0 while held and
    /// after a release; once we let go, levels hold off the levels from when we grabbed, so the host
    /// never goes still on our levels and misses the one that lands.
    /// </summary>
    internal int Depth { get; private set; }

    /// <summary>
    /// How long the object may stay still, or refuse the host's forces, before handing back, seconds.
    /// 1.5 s while we hold it, so a long carry doesn't count.
    /// </summary>
    internal float Grace { get; private set; }

    /// <summary>Handing it back again once it comes to rest, rather than for good.</summary>
    internal bool BlendingForGood { get; private set; }

    /// <summary>We freed it; from then deeper levels are ours.</summary>
    internal const float ReleaseGraceSeconds = 1.5f;

    /// <summary>How long something it bumps may keep it still before it means the host's contact.</summary>
    internal const float ContactGraceSeconds = 0.75f;

    /// <summary>How long the host may hold a body kinematic before we count it its own.</summary>
    private const float HostKinematicToleranceSeconds = 0.2f;

    /// <summary>
    /// How long the host may keep a snapped body at rest before it's clearly done with it, on top of
    /// the state packets' own delay: it sends one per step while it moves, so a gap of that delay and
    /// a little more means the body has stopped there and hands handling back to us.
    /// </summary>
    private const float HostAsleepMarginSeconds = 0.25f;

    /// <summary>How long past the grace time we may spend easing back before letting the host snap it.</summary>
    internal const float MaxBlendSeconds = 1.5f;

    /// <summary>Half a metre off is already a different object; let the host decide.</summary>
    internal const float UnreachableDistance = 0.5f;

    /// <summary>Off that far for this long, and the object really is out of reach of us.</summary>
    internal const double UnreachableSeconds = 0.3;

    /// <summary>
    /// A few dozen centimetres, for a pose the host keeps rather than one it snaps you to: a player
    /// climbing or running along something, a ragdoll against a wall, an item set down and left.
    /// </summary>
    internal const float LingeringDistance = 0.3f;

    /// <summary>
    /// Lingering is 0.3 m or more for 0.6 s, while the stricter unreachable case (0.5 m or more)
    /// needs only 0.3 s.
    /// </summary>
    internal const double LingeringSeconds = 0.6;

    /// <summary>
    /// Seconds in a row that the host has reported the body kinematic; any Guard call where it
    /// isn't resets this to 0.
    /// </summary>
    private float _hostKinematicTimer;

    /// <summary>
    /// Seconds in a row that the host has had the body asleep while we aren't holding it.
    /// </summary>
    private float _hostAsleepTimer;

    /// <summary>How long we've been easing back, for the give-up timeout.</summary>
    private float _blendTimer;
    /// <summary>
    /// Seconds spent waiting for the host to accept our grab. Only a new local grab resets it, not
    /// EnterLocal.
    /// </summary>
    private float _grabConfirmTimer;

    /// <summary>When the copy and the host left each other reachable range, host time; NaN if they haven't.</summary>
    private double _farSince = double.NaN;

    /// <summary>When the copy and the host drifted apart and stayed there, host time; NaN if they haven't.</summary>
    private double _lingeringSince = double.NaN;

    /// <summary>
    /// When the copy and the host first disagreed about whether the object was loaded in the cart,
    /// host time; NaN while they agree, or they disagree about whether anything had been picked up,
    /// which is a grab or a release packet waiting to land rather than a standing disagreement.
    /// </summary>
    private double _cartDisagreedSince = double.NaN;

    internal Lifecycle(int depth, float grace)
    {
        // A new copy starts Local with every clock cleared.
        EnterLocal(depth, grace);
    }

    /// <param name="depth">
    /// How many walker levels we hold on the host above the point where it stood still, so when that
    /// stops its level sweep covers the levels from there up. 0 while we hold it; after releasing it
    /// becomes the levels already sent, and deeper ones are ours.
    /// </param>
    /// <param name="grace">How long the copy may stay still before handing back.</param>
    private void EnterLocal(int depth, float grace)
    {
        Phase = Phase.Local;
        Depth = depth;
        Grace = grace;
        // The far and lingering clocks are cleared too, so a resumed copy isn't handed back at
        // once on a streak measured earlier. The blend timer is reset when blending starts
        // instead.
        _hostKinematicTimer = 0;
        _hostAsleepTimer = 0;
        _farSince = double.NaN;
        _lingeringSince = double.NaN;
        BlendingForGood = false;
    }

    /// <summary>
    /// Renews our claim. While Local or Riding it only widens it: the shallowest depth and the
    /// longest grace win. For example, depth 3 with grace 0.5 refreshed with depth 1 and grace 1.5
    /// gives depth 1 and grace 1.5.
    /// </summary>
    internal RefreshResult Refresh(int depth, float grace)
    {
        switch (Phase)
        {
            // A handback for good (host asleep, or out of reach) isn't undone by a refresh deeper
            // than 0. Only depth 0, as from our own grab, resumes it.
            case Phase.Blending when BlendingForGood && depth > 0:
                return RefreshResult.Ignored;
            case Phase.Blending:
                EnterLocal(depth, grace);
                return RefreshResult.Resumed;
            case Phase.Ended:
                return RefreshResult.Ignored;
            default:
                // Local and Riding.
                Depth = Mathf.Min(Depth, depth);
                Grace = Mathf.Max(Grace, grace);
                return RefreshResult.Extended;
        }
    }

    /// <summary>
    /// Restart the confirm clock so the timeout counts from this grab. Depth 0 can resume even a
    /// handback for good.
    /// </summary>
    internal RefreshResult OnLocalGrabStarted()
    {
        _grabConfirmTimer = 0f;
        return Refresh(depth: 0, grace: ReleaseGraceSeconds);
    }

    internal bool OnLocalGrabEnded()
    {
        // Returns false while blending or ended and leaves those alone.
        if (!IsLocal)
            return false;

        Depth = 0;
        Grace = ReleaseGraceSeconds;
        return true;
    }

    /// <summary>
    /// What every simulation first wants to know, whichever object it is: can we still hold this copy,
    /// are we the one holding it, and has the host stopped treating its own as still in play?
    /// </summary>
    /// <param name="cannotPredict">Why we can't still hold it, or null if we can.</param>
    /// <param name="heldByRemotePlayer">Someone else's grab overrules ours.</param>
    internal Verdict Guard(float dt, string cannotPredict, bool heldByRemotePlayer, bool hostKinematic)
    {
        if (Ended)
            return Verdict.Skip;

        // Losing the ability to predict outranks every other check, and it snaps.
        if (cannotPredict != null)
            return End(snap: true, "can't predict it any more: " + cannotPredict);

        if (heldByRemotePlayer)
            return End(snap: false, reason: "another player grabbed it");

        // A short kinematic spell is tolerated; only an unbroken one longer than 0.2 s ends the
        // copy. At 0.03 s steps, the seventh in a row (0.21 s) ends it.
        if (hostKinematic)
        {
            _hostKinematicTimer += dt;
            if (_hostKinematicTimer > HostKinematicToleranceSeconds)
                return End(snap: true, reason: "the host has it kinematic");
        }
        else
        {
            _hostKinematicTimer = 0;
        }

        return Verdict.None;
    }

    /// <summary>
    /// Riding drops any blend, including one for good. Depth is kept no deeper than one level past
    /// the cart's: for example, depth 5 with cart depth 2 becomes 3.
    /// </summary>
    internal void EnterRide(int cartDepth)
    {
        Phase = Phase.Riding;
        BlendingForGood = false;
        Depth = Mathf.Min(Depth, cartDepth + 1);
    }

    internal void RideTick(float cartGrace)
    {
        // While riding, grace follows the cart's outright rather than taking the larger of the
        // two.
        Grace = cartGrace;
    }

    internal Verdict LeaveRide(bool heldLocally)
    {
        // Lifted out by our own hand goes back to Local, with a reason for the log but no
        // transition.
        if (heldLocally)
        {
            Phase = Phase.Local;
            return new Verdict(Transition.None, "lifted out of the cart");
        }

        return BeginBlend("stopped riding");
    }

    internal Verdict BlendTick(float dt, bool arrived)
    {
        _blendTimer += dt;

        // Arrival is checked before the timeout, so reaching the pose on the step that crosses 1.5
        // s still ends quietly, with no reason.
        if (arrived)
            return End(snap: false, reason: null);

        if (_blendTimer > MaxBlendSeconds)
            return End(snap: false, reason: $"didn't reach the host's pose in {MaxBlendSeconds:F1} s");

        return Verdict.None;
    }

    /// <summary>Everything an object checks about itself before simulating, the same ones for all of them.</summary>
    /// <param name="gates">How this particular object sees the world.</param>
    internal Verdict BeforeSimulation(float dt, in LocalGates gates)
    {
        // Game logic making the body kinematic here overrides any hold.
        if (gates.LocallyKinematic)
            return End(snap: true, "game logic made it kinematic here");

        if (gates.HeldLocally)
        {
            // While held, depth and grace are pinned every step, so the grace clock only starts
            // running down once we let go.
            Depth = 0;
            Grace = ReleaseGraceSeconds; // after letting go, in case the host's copy lands somewhere we can't reach
            if (gates.AwaitingGrabConfirm)
            {
                _grabConfirmTimer += dt;
                if (_grabConfirmTimer > gates.GrabConfirmTimeout)
                {
                    // The phase still becomes Blending, but the grab rejection is returned in
                    // place of BeginBlend's verdict.
                    BeginBlend(null);
                    return new Verdict(Transition.RejectGrab, "the host never accepted our grab");
                }
            }
        }
        else
        {
            // Grace counts down only while not held. AfterSimulation hands back once it reaches 0.
            Grace -= dt;
        }

        if (!gates.HeldLocally && gates.FlownByHost)
            return BeginBlend("switched-on drone released; the host flies it");

        if (gates.SteeredByTumbler)
            return BeginBlend("the tumbling player moves their own body");

        return Verdict.None;
    }

    /// <summary>Everything an object checks about itself after simulating.</summary>
    /// <param name="settled">How this object decides it has come to rest; this is one place every object shares.</param>
    internal Verdict AfterSimulation(float dt, bool heldLocally, bool settled, bool hostAsleep, double hostDelay)
    {
        // The reason is "settled" only when settling triggered the handback; if grace ran out
        // instead, there is no reason.
        if (!heldLocally && (Grace <= 0 || settled))
            return BeginBlend(settled ? "settled" : null);

        // Counts only while the host reports it asleep and we aren't holding it; anything else
        // resets it.
        _hostAsleepTimer = hostAsleep && !heldLocally ? _hostAsleepTimer + dt : 0f;

        // This waits two delays plus 0.25 s. With a 0.1 s delay, being asleep for more than 0.45 s
        // hands the body back for good.
        if (_hostAsleepTimer > 2 * hostDelay + HostAsleepMarginSeconds)
        {
            var verdict = BeginBlend("the host has it at rest; handing back");

            // Set after BeginBlend, so a later Refresh deeper than 0 is ignored.
            BlendingForGood = true;
            return verdict;
        }

        return Verdict.None;
    }

    /// <summary>What a state packet carries, which is the same whatever the object.</summary>
    /// <param name="heldByRemotePlayer">Someone else's grab overrules the host's packet here too; read the verdict without this one.</param>
    internal Verdict OnHostState(bool teleport, bool heldByRemotePlayer)
    {
        if (Ended)
            return Verdict.Skip;

        if (teleport)
            return End(snap: true, "the host teleported it");

        // Apart from a teleport, packets only matter to a Local copy; riding or blending copies
        // skip them.
        if (Phase != Phase.Local)
            return Verdict.Skip;

        if (heldByRemotePlayer)
            return End(snap: false, reason: "another player grabbed it");

        return Verdict.None;
    }

    /// <summary>
    /// The host's copy is on a cart's materials and ours isn't, or the other way round. Nearly always
    /// that's our pick-up packet or its follow-up corrector still landing, which is waited out on the
    /// host's own send interval plus a 2x-interval arrival delay, rather than a distance threshold
    /// that pulls the object back while someone's still carrying it. A standing disagreement is past
    /// that, and if the host gave the object a cart it lands via a state snap of the cart body
    /// carrying its own arrival smoothing, so the waiting covers that too. Arriving to wait means
    /// we're stood somewhere the host's gone vacant; if we then still disagree about whether anything
    /// was picked up, the host's side is current and ours is simply updated, so jumping there isn't
    /// judgment.
    /// </summary>
    /// <param name="disagrees">The two copies disagree about what the object is loaded in.</param>
    /// <param name="hostDistance">How far off we are, for the log.</param>
    internal Verdict OnCartPlacement(double hostTime, bool disagrees, double hostDelay, float hostDistance)
    {
        if (!disagrees)
        {
            // Agreement clears the clock, so only an unbroken disagreement counts.
            _cartDisagreedSince = double.NaN;
            return Verdict.None;
        }

        if (double.IsNaN(_cartDisagreedSince))
            _cartDisagreedSince = hostTime;

        // With a 0.1 s delay, a disagreement that has stood for 0.4 s or more jumps to the host.
        if (hostTime - _cartDisagreedSince < 2 * hostDelay + CartSettleSeconds)
            return Verdict.None;

        return End(Transition.EndTeleport,
            $"in a cart here but not on the host, or the other way round; jumping to the host ({hostDistance:F2} m away)");
    }

    /// <summary>
    /// A standing disagreement is allowed this long before another state packet decides the case:
    /// the host follows a grab up with a corrector, two packets a transfer apart, which otherwise
    /// disagrees while the second is still in the pipeline.
    /// </summary>
    internal const double CartSettleSeconds = 0.2;

    /// <param name="uncorrected">How far the host's own correction will walk us off, metres.</param>
    internal Verdict OnCompared(double hostTime, bool tooFar, float uncorrected, bool heldLocally)
    {
        // Too far ends the copy whatever the phase.
        if (tooFar)
            return End(snap: true, "too far from the host's");

        // Only a released Local copy runs either clock. Riding, blending or holding clears both.
        bool off = Phase == Phase.Local && !heldLocally;
        // At 0.6 m off both clocks run and the far one hands back at 0.3 s; at 0.4 m only the
        // lingering clock runs, and it hands back at 0.6 s.
        double offFarSince = OffFor(ref _farSince, hostTime, off && uncorrected >= UnreachableDistance);
        double offSince = OffFor(ref _lingeringSince, hostTime, off && uncorrected >= LingeringDistance);

        // The stricter one first: standing in the flying rotor draws the object in until it
        // can't be reached at all, where a ragdolling player settles a few dozen centimetres
        // off and sits there.
        double since = offFarSince >= UnreachableSeconds ? offFarSince
            : offSince >= LingeringSeconds ? offSince
            : -1;

        if (since < 0)
            return Verdict.None;

        var verdict = BeginBlend(
            $"can't get to where the host has it ({uncorrected:F2} m off for {since:F2} s); handing back");

        BlendingForGood = true;
        return verdict;
    }

    /// <summary>
    /// How long the condition has held in host time. The clock starts on the first true call; a
    /// false call clears it and returns 0.
    /// </summary>
    private static double OffFor(ref double since, double hostTime, bool off)
    {
        if (!off)
        {
            since = double.NaN;
            return 0;
        }

        if (double.IsNaN(since))
            since = hostTime;

        return hostTime - since;
    }

    private Verdict BeginBlend(string? reason)
    {
        // Only the first call starts the blend timer. Further calls while blending leave it
        // running, so the 1.5 s give-up isn't restarted.
        if (Phase != Phase.Blending)
        {
            Phase = Phase.Blending;
            _blendTimer = 0f;
        }

        return new Verdict(Transition.Blend, reason);
    }

    internal Verdict End(bool snap, string? reason) => End(snap ? Transition.EndSnap : Transition.EndSmooth, reason);

    private Verdict End(Transition transition, string? reason)
    {
        if (Ended)
            return Verdict.Skip; // a second guard firing mid-step (the tumbler, say) must not queue a second ending

        Phase = Phase.Ended;
        return new Verdict(transition, reason);
    }

    internal enum RefreshResult
    {
        /// <summary>The body is far enough along its handback that another player's throw stands.</summary>
        Ignored,
        /// <summary>Still ours.</summary>
        Extended,
        /// <summary>It was handing back, and will simulate locally again.</summary>
        Resumed,
    }
}
