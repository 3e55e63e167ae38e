// Stand-in for the game's PhysGrabCart: a cart's mode, handle, inner box and the materials each mode
// puts on its colliders. The host keeps a handled cart level and rolling only where it faces.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Dragged, Handled }

    public State currentState;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public PhysGrabObjectGrabArea physGrabObjectGrabArea;
    public bool cartActive;
    public bool cartBeingPulled;
    public bool isSmallCart;

    // The inner space; a BoxCollider on it holds the cargo box.
    public Transform inCart;
    public List<PhysGrabObject> itemsInCart = new();
    public List<Collider> capsuleColliders = new();
    public List<Collider> cartInside = new();
    public PhysicsMaterial physMaterialNormal;
    public PhysicsMaterial physMaterialSlippery;
    public PhysicsMaterial physMaterialALilSlippery;

    public void FixedUpdate()
    {
        if (PhotonNetwork.IsMasterClient && currentState == State.Handled && rb)
        {
            // A handled cart is held level, turned only about the vertical.
            Quaternion rotation = transform.rotation;
            rb.MoveRotation(Quaternion.Euler(0f, rotation.eulerAngles.y, 0f));
        }
        CartSteer();
    }

    public void CartSteer()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && currentState == State.Handled && rb)
        {
            // Its wheels keep only the part of its velocity along where it faces.
            Vector3 forward = transform.forward;
            rb.linearVelocity = forward * Vector3.Dot(rb.linearVelocity, forward);
        }
    }

    // Switches the cart off while nobody holds it.
    public void AutoTurnOff()
    {
        if (physGrabObject && physGrabObject.playerGrabbing.Count == 0) cartActive = false;
    }
}
