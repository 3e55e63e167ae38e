// Stand-in for the game's own classes (global namespace): first-layer type skeleton, filled in by the files beside it.
public enum InputKey { Back }
public static class SemiFunc { public static void PlayerAvatarGetFromPhotonPlayer() { } /*SIGNATURE?*/ }
public class ItemCartCannonMain : UnityEngine.MonoBehaviour { }
public class ItemDrone : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public class ItemDroneFeather : UnityEngine.MonoBehaviour { public void FixedUpdate() { } /*SIGNATURE?*/ }
public class ItemDroneZeroGravity : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public class ItemEquippable : UnityEngine.MonoBehaviour { }
public class ItemGun : UnityEngine.MonoBehaviour { public void ShootRPC() { } /*SIGNATURE?*/ public void ShootBulletRPC() { } /*SIGNATURE?*/ }
public class ItemGunRevolver : UnityEngine.MonoBehaviour { public void TriggerRPC() { } /*SIGNATURE?*/ public enum State { Idle, Aiming, Spinning } }
public class ItemMelee : UnityEngine.MonoBehaviour { }
public class ItemOrbFeather : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public class ItemOrbMagnet : UnityEngine.MonoBehaviour { public void FixedUpdate() { } /*SIGNATURE?*/ }
public class ItemOrbZeroGravity : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public class ItemToggle : UnityEngine.MonoBehaviour { public void ToggleItem() { } /*SIGNATURE?*/ }
public class ItemVehicle : UnityEngine.MonoBehaviour { public void FixedUpdate() { } /*SIGNATURE?*/ }
public class MenuButtonKick : UnityEngine.MonoBehaviour { public void Kick() { } /*SIGNATURE?*/ }
public class MenuManager : UnityEngine.MonoBehaviour { }
public class MenuPage : UnityEngine.MonoBehaviour { }
public class MenuPageEsc : UnityEngine.MonoBehaviour { public void ButtonEventContinue() { } /*SIGNATURE?*/ }
public class MenuPlayerHead : UnityEngine.MonoBehaviour { }
public class MenuPlayerListed : UnityEngine.MonoBehaviour { }
public class MenuSliderPlayerMicGain : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public class NetworkManager : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ public void TriggerLeavePhotonRoomForcedStuckInLoading() { } /*SIGNATURE?*/ public void OnEventReceivedCustom() { } /*SIGNATURE?*/ }
public class PhysGrabCart : UnityEngine.MonoBehaviour { public void FixedUpdate() { } /*SIGNATURE?*/ public void CartSteer() { } /*SIGNATURE?*/ public enum State { Locked, Dragged, Handled } }
public class PhysGrabObject : UnityEngine.MonoBehaviour { public void OverrideTimersTick() { } /*SIGNATURE?*/ }
public class PhysGrabObjectGrabArea : UnityEngine.MonoBehaviour { }
public class PhysGrabObjectImpactDetector : UnityEngine.MonoBehaviour { }
public class PhysGrabber : UnityEngine.MonoBehaviour { public void Start() { } /*SIGNATURE?*/ public void ReleaseObject() { } /*SIGNATURE?*/ }
public class PlayerAvatar : UnityEngine.MonoBehaviour { }
public class PlayerDeathHead : UnityEngine.MonoBehaviour { }
public class PlayerTumble : UnityEngine.MonoBehaviour { }
public class PlayerVoiceChat : UnityEngine.MonoBehaviour { }
public class RunManager : UnityEngine.MonoBehaviour { public void Update() { } /*SIGNATURE?*/ }
public class WorldSpaceUIChild : UnityEngine.MonoBehaviour { public virtual void Update() { } }
