namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// What a gun's trigger needs to know about the gun at the moment of a click.
/// </summary>
internal readonly struct GunState
{
    /// <summary>
    /// A kinematic gun never fires locally, revolver or not.
    /// </summary>
    internal readonly bool Kinematic;

    /// <summary>Whether the gun fires a single shot per click.</summary>
    internal readonly bool HasOneShot;

    /// <summary>Whether the gun is idle.</summary>
    internal readonly bool Idle;

    /// <summary>Rounds left.</summary>
    internal readonly int Rounds;

    /// <summary>
    /// A revolver's own account of its state. Null for every other gun.
    /// </summary>
    internal readonly RevolverTrigger? Revolver;

    /// <summary>
    /// A revolver's state sets HasOneShot false, Idle false and Rounds 0. GunTrigger reads only
    /// Kinematic and the revolver's Fires for it.
    /// </summary>
    private GunState(bool kinematic, bool hasOneShot, bool idle, int rounds, RevolverTrigger? revolver)
    {
        Kinematic  = kinematic;
        HasOneShot = hasOneShot;
        Idle       = idle;
        Rounds     = rounds;
        Revolver   = revolver;
    }

    /// <summary>A plain gun.</summary>
    internal static GunState Gun(bool kinematic, bool hasOneShot, bool idle, int rounds)
        => new(kinematic, hasOneShot, idle, rounds, null);

    /// <summary>A revolver's.</summary>
    internal static GunState Revolving(bool kinematic, RevolverTrigger revolver)
        => new(kinematic, false, false, 0, revolver);
}
