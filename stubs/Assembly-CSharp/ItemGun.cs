// Stand-in for the game's guns: ItemGun, ItemGunRevolver and ItemBattery (the charge a gun shoots
// with). The RPC handlers are what the host's shots arrive through; they do nothing here.
using Photon.Pun;
using UnityEngine;

public partial class ItemGun : MonoBehaviour
{
    public enum State { Idle, Shooting }

    public State stateCurrent;
    public PhysGrabObject physGrabObject;
    public ItemBattery itemBattery;
    public ItemGunRevolver itemGunRevolver;
    public Transform gunMuzzle;
    public float gunRecoilForce;
    public float gunRandomSpread;
    public bool hasOneShot;

    public void ShootRPC(PhotonMessageInfo _info = default) { }

    public void ShootBulletRPC(Vector3 _endPosition, bool _surfaceHit, PhotonMessageInfo _info = default) { }
}

public partial class ItemGunRevolver : MonoBehaviour
{
    public enum State { Idle, Aiming, Spinning }

    public State currentState;
    public PhysGrabObject physGrabObject;
    public ItemEquippable itemEquippable;
    // Degrees, and degrees per second.
    public float chamberAngle;
    public float chamberSpeed;
    // One bit per chamber.
    public int loadedChambers;
    public float alignmentTolerance;
    public float settlingSpeed;
    public float shootCooldownTimer;

    public void TriggerRPC(PhotonMessageInfo _info = default) { }
}

public partial class ItemBattery : MonoBehaviour
{
    public int batteryLifeInt;
}
