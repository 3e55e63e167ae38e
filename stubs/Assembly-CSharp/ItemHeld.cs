// Stand-in for the game's held-item parts: ItemToggle (an item's on/off switch, sent to the others
// by RPC), ItemEquippable and ItemMelee (a weapon the host turns while it is held, telling the others).
using Photon.Pun;
using UnityEngine;

public partial class ItemToggle : MonoBehaviour
{
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    // Stand-in only: what the last toggle set, so a test sees that it ran.
    public bool toggleState;

    // Toggles here, and in multiplayer tells the others.
    public void ToggleItem(bool toggle, int player)
    {
        ToggleItemLogic(toggle, player);
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC(nameof(ToggleItemRPC), RpcTarget.Others, toggle, player);
    }

    public void ToggleItemRPC(bool toggle, int player, PhotonMessageInfo _info = default) => ToggleItemLogic(toggle, player);

    public void ToggleItemLogic(bool toggle, int player) => toggleState = toggle;
}

public partial class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
}

public partial class ItemMelee : MonoBehaviour
{
    public PhotonView photonView;
    public bool turnWeapon;
    public bool usesForceRotation;
    // Degrees about the weapon's up axis.
    public float currentTurnAngle;
    public float targetTurnAngle;
    public Quaternion currentYRotation = Quaternion.identity;

    public void FixedUpdate()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && turnWeapon)
        {
            // The host turns the weapon to its current angle and tells the others.
            currentYRotation = Quaternion.Euler(0f, currentTurnAngle, 0f);
            if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("TurnWeaponRPC", RpcTarget.Others, currentTurnAngle);
        }
    }
}
