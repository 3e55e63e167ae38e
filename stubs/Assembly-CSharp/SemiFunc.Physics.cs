// Stand-in for the game's SemiFunc, the physics helpers only the physics feature calls (added here by
// the physics helper because SemiFunc's own file belongs to the players' stand-ins).
using UnityEngine;

public static partial class SemiFunc
{
    private static PhysicsMaterial physGrabObjectMaterial;

    // The one material every grabbable body shares (made again if it was destroyed).
    public static PhysicsMaterial PhysicMaterialPhysGrabObject()
    {
        if (!physGrabObjectMaterial) physGrabObjectMaterial = new PhysicsMaterial();
        return physGrabObjectMaterial;
    }

    // The velocity change that would bring a body to the target in one fixed step, capped at maxSpeed.
    public static Vector3 PhysFollowPosition(Vector3 _currentPosition, Vector3 _targetPosition, Vector3 _currentVelocity, float _maxSpeed)
        => Vector3.ClampMagnitude((_targetPosition - _currentPosition) / Time.fixedDeltaTime - _currentVelocity, _maxSpeed);
}
