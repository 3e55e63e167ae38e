// Stand-in for the game's PhysGrabber (a player's grab beam), PhysGrabObjectGrabArea (the handle
// boxes on a body, with the grabbers on them) and PhysGrabObjectImpactDetector (a body's contacts).
using System.Collections.Generic;
using UnityEngine;

public partial class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool isLocal;
    public bool isRotating;

    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public Transform physGrabPoint;
    public Vector3 physGrabPointPullerPosition;
    public Vector3 localGrabPosition;
    public float physGrabForcesDisabledTimer;

    public float grabStrength = 1f;
    public float throwStrength;
    public float forceMax;
    public float springConstant;
    public float forceConstant;

    // The held body's orientation relative to the camera.
    public Vector3 cameraRelativeGrabbedForward;
    public Vector3 cameraRelativeGrabbedUp;
    public Vector3 cameraRelativeGrabbedRight;

    public void Start() { }

    public void ReleaseObject()
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.GrabEnded(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

public partial class PhysGrabObjectGrabArea : MonoBehaviour
{
    public List<PhysGrabber> listOfAllGrabbers = new();
    public List<GrabArea> grabAreas = new();

    public class GrabArea
    {
        public List<Collider> grabAreaColliders = new();
    }
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    public void OnCollisionStay(Collision collision) { }
}
