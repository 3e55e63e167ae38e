// Stand-in for the game's PhotonTransformView: syncs a rigidbody over Photon. The owner writes its
// state; the others read it into the received fields, and their Update puts the rigidbody there.
// Stream layout (the stand-in's own): position, rotation, velocity, angular velocity, isKinematic,
// isSleeping, teleport (the owner's flag, so a body it teleports arrives flagged).
using Photon.Pun;
using UnityEngine;

public partial class PhotonTransformView : MonoBehaviour
{
    public Rigidbody rb;

    public Vector3 receivedPosition;
    public Quaternion receivedRotation = Quaternion.identity;
    public Vector3 receivedVelocity;
    public Vector3 receivedAngularVelocity;
    public int receivedServerTimestamp;
    public float receivedLocalTime;
    public bool receivedAny;
    public bool isKinematic;
    public bool isSleeping;
    public bool teleport;
    public bool m_firstTake = true;
    public Vector3 m_NetworkPosition;
    public Quaternion m_NetworkRotation = Quaternion.identity;
    public Vector3 smoothedPosition;
    public Quaternion smoothedRotation = Quaternion.identity;

    public float throttleDisableTimer;
    public float overrideExtrapolateTimer;
    public float kinematicClientForcedTimer;

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext(rb.position);
            stream.SendNext(rb.rotation);
            stream.SendNext(rb.linearVelocity);
            stream.SendNext(rb.angularVelocity);
            stream.SendNext(rb.isKinematic);
            stream.SendNext(rb.IsSleeping());
            stream.SendNext(teleport);
            return;
        }

        receivedPosition = (Vector3)stream.ReceiveNext();
        receivedRotation = (Quaternion)stream.ReceiveNext();
        receivedVelocity = (Vector3)stream.ReceiveNext();
        receivedAngularVelocity = (Vector3)stream.ReceiveNext();
        isKinematic = (bool)stream.ReceiveNext();
        isSleeping = (bool)stream.ReceiveNext();
        teleport = (bool)stream.ReceiveNext();
        m_NetworkPosition = receivedPosition;
        m_NetworkRotation = receivedRotation;
        receivedServerTimestamp = info.SentServerTimestamp;
        receivedLocalTime = Time.time;
        receivedAny = true;
        m_firstTake = false;
        if (rb) rb.isKinematic = isKinematic;
    }

    // Ticks the timers, then puts a rigidbody that has a received state at it (a pending teleport included).
    public void Update()
    {
        float dt = Time.deltaTime;
        if (throttleDisableTimer > 0f) throttleDisableTimer -= dt;
        if (overrideExtrapolateTimer > 0f) overrideExtrapolateTimer -= dt;
        if (kinematicClientForcedTimer > 0f) kinematicClientForcedTimer = Mathf.Max(0f, kinematicClientForcedTimer - dt);
        if (!receivedAny || !rb) return;
        rb.position = m_NetworkPosition;
        rb.rotation = m_NetworkRotation;
        teleport = false;
    }
}
