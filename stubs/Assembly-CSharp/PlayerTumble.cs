// Stand-in for the game's PlayerTumble (a fallen player's body, pulled down by its own custom
// gravity unless an override timer runs) and PlayerDeathHead (a dead player's head).
using UnityEngine;

public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    public float customGravity;
    public float customGravityOverrideTimer;

    public void DisableCustomGravity(float time) => customGravityOverrideTimer = time;
}

public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool spectated;
    public bool overrideSpectated;
    public float spectatedLookAtLerp;
    public float spectatedLookAtCooldown;
}
