// Stand-in for the game's PhysGrabObject (a body players grab with their beam) and PhysGrabHinge.
// Grabbers are listed by the host: at once on the master or in singleplayer, on a client when the
// host's GrabPlayerAddRPC arrives. The Override* calls put their value on the rigidbody or in the
// matching field, with their time. Each fixed step, FixedUpdate runs OverrideTimersTick, which
// counts the override timers down on the host and puts the rigidbody's overrides back to the
// originals as they run out, and PhysicsGrabbingManipulation.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonTransformView photonTransformView;
    public PhysGrabCart physGrabCart;
    public PhysGrabHinge hinge;
    public bool hasHinge;

    public bool isCart;
    public bool isPlayer;
    public bool isEnemy;
    public bool isValuable;
    public bool isMaster;
    public bool dead;
    public bool isRotating;

    public List<PhysGrabber> playerGrabbing = new();
    public bool grabbed;
    public bool grabbedLocal;
    public bool heldByLocalPlayer;

    public Vector3 centerPoint;
    public float massOriginal = 1f;
    public float dragOriginal;
    public float angularDragOriginal = 0.05f;

    public float overrideGrabStrength;
    public float overrideGrabStrengthTimer;
    public float overrideTorqueStrength;
    public float overrideTorqueStrengthTimer;
    public float overrideKinematicTimer;
    public float overrideMassTimer;
    public float overrideDragTimer;
    public float overrideAngularDragTimer;
    public float timerAlterDeactivate;
    // -123 means no zero-gravity override is on.
    public float timerZeroGravity = -123f;

    public void GrabStarted(PhysGrabber player)
    {
        grabbed = true;
        if (player.isLocal) grabbedLocal = heldByLocalPlayer = true;
        if (SemiFunc.IsMasterClientOrSingleplayer() && !playerGrabbing.Contains(player)) playerGrabbing.Add(player);
    }

    public void GrabEnded(PhysGrabber player)
    {
        if (player.isLocal) grabbedLocal = heldByLocalPlayer = false;
        if (SemiFunc.IsMasterClientOrSingleplayer()) playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
    }

    // The host's answer to a grab: lists the grabber whose view is given.
    public void GrabPlayerAddRPC(int photonViewID, PhotonMessageInfo _info = default)
    {
        PhotonView view = PhotonView.Find(photonViewID);
        PhysGrabber grabber = view ? view.GetComponent<PhysGrabber>() : null;
        if (!grabber || playerGrabbing.Contains(grabber)) return;
        playerGrabbing.Add(grabber);
        grabbed = true;
    }

    // The game's fixed step for the body: its override timers, then its grabbers' beams.
    public void FixedUpdate()
    {
        OverrideTimersTick();
        PhysicsGrabbingManipulation();
    }

    // Only where this client is the body's master, each grabber's beam springs its grab point toward
    // its puller position, clamped at forceMax.
    public void PhysicsGrabbingManipulation()
    {
        if (!isMaster || !rb) return;
        foreach (PhysGrabber grabber in playerGrabbing)
        {
            if (!grabber || !grabber.physGrabPoint || grabber.physGrabForcesDisabledTimer > 0f) continue;
            Vector3 point = grabber.physGrabPoint.position;
            Vector3 spring = Vector3.ClampMagnitude((grabber.physGrabPointPullerPosition - point) * grabber.springConstant, grabber.forceMax);
            rb.AddForceAtPosition(spring * (GrabStrengthGet(grabber.grabStrength, 30f) * grabber.forceConstant), point, ForceMode.Force);
        }
    }

    // The strength the beam pulls with: an override while its timer runs, else the grabber's, capped.
    public float GrabStrengthGet(float _grabStrength, float _max)
        => overrideGrabStrengthTimer > 0f ? overrideGrabStrength : Mathf.Min(_grabStrength, _max);

    // Lets go: the grabber's pull, as far as forceMax, becomes an impulse scaled by its throw strength.
    public void Throw(PhysGrabber player)
    {
        if (!rb || !player || !player.physGrabPoint) return;
        Vector3 offset = Vector3.ClampMagnitude(player.physGrabPointPullerPosition - player.physGrabPoint.position, player.forceMax);
        rb.AddForce(offset * (Mathf.Max(rb.mass * 1.5f, 1f) * (0.5f + player.throwStrength)), ForceMode.Impulse);
    }

    public void OverrideTimersTick()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            float dt = Time.fixedDeltaTime;
            if (overrideGrabStrengthTimer > 0f) overrideGrabStrengthTimer -= dt;
            if (overrideTorqueStrengthTimer > 0f) overrideTorqueStrengthTimer -= dt;
            if (overrideKinematicTimer > 0f) overrideKinematicTimer -= dt;
            if (RunsOut(ref overrideMassTimer)) ResetMass();
            if (RunsOut(ref overrideDragTimer)) rb.linearDamping = dragOriginal;
            if (RunsOut(ref overrideAngularDragTimer)) rb.angularDamping = angularDragOriginal;
            if (RunsOut(ref timerZeroGravity))
            {
                timerZeroGravity = -123f;
                rb.useGravity = true;
            }

            bool RunsOut(ref float timer) => timer > 0f && (timer -= dt) <= 0f;
        }
    }

    public void OverrideGrabStrength(float value, float time)
    {
        overrideGrabStrength = value;
        overrideGrabStrengthTimer = time;
    }

    public void OverrideTorqueStrength(float value, float time)
    {
        overrideTorqueStrength = value;
        overrideTorqueStrengthTimer = time;
    }

    public void OverrideMass(float value, float time)
    {
        rb.mass = value;
        overrideMassTimer = time;
    }

    public void ResetMass() => rb.mass = massOriginal;

    public void OverrideDrag(float value, float time)
    {
        rb.linearDamping = value;
        overrideDragTimer = time;
    }

    public void OverrideAngularDrag(float value, float time)
    {
        rb.angularDamping = value;
        overrideAngularDragTimer = time;
    }

    public void OverrideZeroGravity(float time)
    {
        timerZeroGravity = time;
        rb.useGravity = false;
    }

    // The plugin only looks these up by name, to spot item code that sets a held pose.
    public void TurnXYZ(Quaternion turnX, Quaternion turnY, Quaternion turnZ) { }
    public void TorqueToTarget(Quaternion target, float strength) { }
    public void OverrideGrabVerticalPosition(float position) { }
    public void OverrideGrabHorizontalPosition(float position) { }
    public void OverrideTorqueStrengthX(float value, float time) { }
    public void OverrideTorqueStrengthY(float value, float time) { }
    public void OverrideTorqueStrengthZ(float value, float time) { }
    public void OverrideMinGrabStrength(float value, float time) { }
    public void OverrideMinTorqueStrength(float value, float time) { }
    public void OverrideExtraGrabStrengthDisable(float time) { }
    public void OverrideExtraTorqueStrengthDisable(float time) { }
}

public partial class PhysGrabHinge : MonoBehaviour
{
    public bool broken;
    public bool dead;
}
