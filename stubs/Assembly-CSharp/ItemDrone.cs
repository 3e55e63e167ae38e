// Stand-in for the game's drones: ItemDrone (switched on, flying, holding a body with its magnet)
// and the feather and zero-gravity drones, whose own updates do nothing here.
using UnityEngine;

public partial class ItemDrone : MonoBehaviour
{
    public enum State { Idle, Active }

    public State currentState;
    public PhysGrabObject physGrabObject;
    public ItemEquippable itemEquippable;
    public bool itemActivated;
    public bool magnetActive;
    public PhysGrabObject magnetTargetPhysGrabObject;

    public void Update() { }
}

public partial class ItemDroneFeather : MonoBehaviour
{
    public ItemDrone itemDrone;
    public ItemEquippable itemEquippable;
    public PhysGrabObject myPhysGrabObject;

    public void FixedUpdate() { }
}

public partial class ItemDroneZeroGravity : MonoBehaviour
{
    public ItemDrone itemDrone;
    public ItemEquippable itemEquippable;
    public PhysGrabObject myPhysGrabObject;

    public void Update() { }
}
