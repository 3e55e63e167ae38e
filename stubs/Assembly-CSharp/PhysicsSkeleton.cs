// Stand-in for the game's own classes (global namespace), grabbable objects and items: skeleton, filled in by the files beside it.
public partial class ItemCartCannonMain : UnityEngine.MonoBehaviour { }
public partial class ItemDrone : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public partial class ItemDroneFeather : UnityEngine.MonoBehaviour { public void FixedUpdate() { } /*SIGNATURE?*/ }
public partial class ItemDroneZeroGravity : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public partial class ItemEquippable : UnityEngine.MonoBehaviour { }
public partial class ItemGun : UnityEngine.MonoBehaviour { public void ShootRPC() { } /*SIGNATURE?*/ public void ShootBulletRPC() { } /*SIGNATURE?*/ }
public partial class ItemGunRevolver : UnityEngine.MonoBehaviour { public void TriggerRPC() { } /*SIGNATURE?*/ public enum State { Idle, Aiming, Spinning } }
public partial class ItemMelee : UnityEngine.MonoBehaviour { }
public partial class ItemOrbFeather : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public partial class ItemOrbMagnet : UnityEngine.MonoBehaviour { public void FixedUpdate() { } /*SIGNATURE?*/ }
public partial class ItemOrbZeroGravity : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public partial class ItemToggle : UnityEngine.MonoBehaviour { public void ToggleItem() { } /*SIGNATURE?*/ }
public partial class ItemVehicle : UnityEngine.MonoBehaviour { public void FixedUpdate() { } /*SIGNATURE?*/ }
public partial class PhysGrabCart : UnityEngine.MonoBehaviour { public void FixedUpdate() { } /*SIGNATURE?*/ public void CartSteer() { } /*SIGNATURE?*/ public enum State { Locked, Dragged, Handled } }
public partial class PhysGrabObject : UnityEngine.MonoBehaviour { public void OverrideTimersTick() { } /*SIGNATURE?*/ }
public partial class PhysGrabObjectGrabArea : UnityEngine.MonoBehaviour { }
public partial class PhysGrabObjectImpactDetector : UnityEngine.MonoBehaviour { }
public partial class PhysGrabber : UnityEngine.MonoBehaviour { public void Start() { } /*SIGNATURE?*/ public void ReleaseObject() { } /*SIGNATURE?*/ }
public partial class PlayerDeathHead : UnityEngine.MonoBehaviour { }
public partial class PlayerTumble : UnityEngine.MonoBehaviour { }
