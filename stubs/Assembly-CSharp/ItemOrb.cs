// Stand-in for the game's orbs: ItemOrb (whether it is on, and the bodies in its reach) and the
// feather, magnet and zero-gravity effects, whose own updates do nothing here.
using System.Collections.Generic;
using UnityEngine;

public partial class ItemOrb : MonoBehaviour
{
    public bool itemActive;
    public List<PhysGrabObject> objectAffected = new();
}

public partial class ItemOrbFeather : MonoBehaviour
{
    public ItemOrb itemOrb;
    public PhysGrabObject physGrabObject;

    public void Update() { }
}

public partial class ItemOrbMagnet : MonoBehaviour
{
    public ItemOrb itemOrb;
    public PhysGrabObject physGrabObject;

    public void FixedUpdate() { }
}

public partial class ItemOrbZeroGravity : MonoBehaviour
{
    public ItemOrb itemOrb;
    public PhysGrabObject physGrabObject;

    public void Update() { }
}
