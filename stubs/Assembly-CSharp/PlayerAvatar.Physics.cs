// Stand-in for the game's PlayerAvatar, the members only the physics feature reads (added here by
// the physics helper because PlayerAvatar's own file belongs to the players' stand-ins), and for
// PlayerLocalCamera, the player's own camera, whose view may be overridden by another transform.
using UnityEngine;

public partial class PlayerAvatar
{
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public PlayerLocalCamera localCamera;
    public int playerPing;
    public bool isTumbling;
    public bool deadSet;
    public bool isSprinting;
    public float upgradeTumbleWings;
    public Vector3 rbVelocityRaw;
    // Standing on a body that carries the player.
    public bool clientPhysRiding;
    public PhysGrabObject clientPhysRidingObject;
}

public partial class PlayerLocalCamera : MonoBehaviour
{
    public Transform overrideTransform;
    public bool overrideActive;

    public bool GetOverrideActive() => overrideActive;

    // Where the camera looks from: the override while it is on, else the camera itself.
    public Transform GetOverrideTransform() => overrideActive && overrideTransform ? overrideTransform : transform;
}
