// Stand-in for the game's HUD, loading screen, spectate camera and world-space UI.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class HUD : MonoBehaviour
{
    public static HUD instance;
    public bool hidden;
}

public partial class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    public RectTransform rect;
}

public partial class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public TextMeshProUGUI stuckText;
    // The game's own stuck-loading prompt, set by the example or a test.
    public string stuckPrompt = "";

    public void StuckTextRefresh() => stuckText.text = stuckPrompt;
}

public partial class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;
    public enum State { Normal, Player, Head }
    public State currentState;
    public PlayerAvatar player;

    public bool CheckState(State _state) => currentState == _state;
}

public partial class SpectateNameUI : MonoBehaviour
{
    public static SpectateNameUI instance;
    public TextMeshProUGUI Text;
}

public partial class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
}

public partial class WorldSpaceUIChild : MonoBehaviour
{
    public Vector3 worldPosition;

    public virtual void Update() { }
}

public partial class WorldSpaceUIPlayerName : WorldSpaceUIChild
{
    public TextMeshProUGUI text;
}

public partial class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;
    public RawImage overlayRawImage;
}

public partial class CameraOverlay : MonoBehaviour
{
    public static CameraOverlay instance;
    public Camera overlayCamera;
}
