// Stand-in for the Unity engine (UnityEngine and friends): first-layer type skeleton, filled in by the files beside it.
namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class GameObject : Object { }
    public class Transform : Component { }
    public class RectTransform : Transform { }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class Rigidbody : Component { }
    public class Renderer : Component { }
    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { }
    public class Collision { }
    public class Material : Object { }
    public class Mesh : Object { }
    public class Sprite : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class AnimationCurve { }
    public class GUIStyle { }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum KeyCode { None }
    public struct LayerMask { public int value; }
    public struct Vector2 { public float x, y; }
    public struct Vector3 { public float x, y, z; }
    public struct Quaternion { public float x, y, z, w; }
    public struct Color { public float r, g, b, a; }
    public struct Rect { }
}
namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.Behaviour { }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { }
    public class LayoutGroup : UnityEngine.Behaviour { }
    public class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class LayoutElement : UnityEngine.Behaviour { }
}
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public class TextMeshProUGUI : TMP_Text { }
}
namespace UnityEngine.Rendering.PostProcessing { public class PostProcessVolume : UnityEngine.MonoBehaviour { } }
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } public enum RenderQueue { Transparent = 3000 } public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 } public enum CullMode { Off, Front, Back } }
namespace UnityEngine.Audio { }
