namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Whether our cylinder would let a pull through. Stock's own float range and cooldown say "cylinder
/// not yet locked": the TriggerRPC that brings the host's lock back lands about a second after the
/// trigger pull that earned it (the idle animation), so on a client that pull would read this rejection
/// and buzz without firing.
/// </summary>
internal readonly struct RevolverTrigger(
    RevolverPhase phase,
    float chamberAngle,
    float chamberSpeed,
    int loadedChambers,
    float alignmentTolerance,
    float settlingSpeed,
    int rounds,
    double cooldown,
    bool blocked)
{
    private const int ChamberCount = 6;
    /// <summary>
    /// 60° per chamber. Chamber counts against the angle: 120° rounds to 2 and gives chamber (6 −
    /// 2) % 6 = 4, while 0° and 360° both give 0.
    /// </summary>
    private const float ChamberStep = 360f / ChamberCount;

    internal readonly RevolverPhase Phase = phase;
    internal readonly float ChamberAngle = chamberAngle;
    internal readonly float ChamberSpeed = chamberSpeed;
    /// <summary>
    /// A bitmask with bit n set when chamber n is loaded. Chamber 4 fires only if the bit of value
    /// 16 is set.
    /// </summary>
    internal readonly int LoadedChambers = loadedChambers;
    internal readonly float AlignmentTolerance = alignmentTolerance;
    internal readonly float SettlingSpeed = settlingSpeed;
    internal readonly int Rounds = rounds;
    /// <summary>
    /// Must be 0 or below to fire.
    /// </summary>
    internal readonly double Cooldown = cooldown;
    internal readonly bool Blocked = blocked;

    /// <summary>Mirrors revolver.cs::TriggerPull.</summary>
    internal bool Fires =>
        !Blocked &&
        Phase is RevolverPhase.Aiming or RevolverPhase.Spinning &&
        Cooldown <= 0 &&
        Aligned &&
        (LoadedChambers & (1 << Chamber)) != 0 &&
        System.Math.Abs(ChamberSpeed) <= SettlingSpeed &&
        Rounds > 0;

    /// <summary>Mirrors revolver.cs::TriggerPull's own test: the angle the cylinder will have rotated to.</summary>
    private bool Aligned => System.Math.Abs(DeltaAngle(ChamberAngle, Round(ChamberAngle / ChamberStep) * ChamberStep)) <= AlignmentTolerance;

    /// <summary>Mirrors revolver.cs::ChamberGet.</summary>
    internal int Chamber => (ChamberCount - (int)System.Math.Round(ChamberAngle / ChamberStep) % ChamberCount) % ChamberCount;

    /// <summary>
    /// System.Math.Round sends halves to even: exactly 150° (2.5 steps) rounds to 2, and 210° (3.5)
    /// rounds to 4.
    /// </summary>
    private static float Round(float value) => (float)System.Math.Round(value);

    /// <summary>`Mathf.DeltaAngle`, which lives in UnityEngine.CoreModule and so can't run under BepInEx 5's mono CLR.</summary>
    private static float DeltaAngle(float current, float target)
    {
        var delta = target - current;
        // Floor wraps negative deltas into [0, 360) too, which % wouldn't. Then anything over 180
        // goes negative: 350 becomes −10, and −190 becomes 170.
        delta -= (float)System.Math.Floor(delta / 360f) * 360f;
        return delta > 180f ? delta - 360f : delta;
    }
}
