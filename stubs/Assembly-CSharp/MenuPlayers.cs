// Stand-in for the game's per-player menu rows: sliders, listed players, heads and the kick button.
// A mic gain slider the player moves stores that player's mic setting; SetSlider only shows a value.
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MenuSlider : MonoBehaviour
{
    public TextMeshProUGUI elementNameText;
    public float currentValue;
}

public partial class MenuSliderPlayerMicGain : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Player playerPhoton;
    public MenuSlider menuSlider;
    public bool fetched;
    // The value last shown or stored; the slider at another value has been moved by the player.
    public float shownValue;

    public void SetSlider(float _value)
    {
        if (menuSlider) menuSlider.currentValue = shownValue = _value;
    }

    // Finds the row's avatar from its Photon player until one is found, and stores a moved
    // slider's value as the player's mic setting, by Steam id.
    public void Update()
    {
        if (!playerAvatar && playerPhoton != null) playerAvatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(playerPhoton);
        fetched = playerAvatar;
        if (!menuSlider || menuSlider.currentValue == shownValue) return;
        shownValue = menuSlider.currentValue;
        string steamId = playerAvatar ? playerAvatar.steamID : playerPhoton?.UserId;
        if (GameManager.instance && !string.IsNullOrEmpty(steamId)) GameManager.instance.PlayerMicrophoneSettingSet(steamId, shownValue);
    }
}

public partial class MenuElementSliderPlayerMicGainSteam : MonoBehaviour
{
    public RawImage icon;
}

public partial class MenuPlayerListed : MonoBehaviour
{
    public Player playerPhoton;
    public TextMeshProUGUI playerName;
    public MenuPlayerHead playerHead;
    public PlayerAvatar playerAvatar;
}

public partial class MenuPlayerListedSteam : MonoBehaviour
{
    public RawImage icon;
}

public partial class MenuPlayerHead : MonoBehaviour
{
    public Transform headRight;
    public Transform headLeft;
    public Transform focusPoint;
    public Transform myFocusPoint;
    public Transform muteIconTransform;
    public Image muteIcon;
    public AnimationCurve muteIntroCurve;
    public AnimationCurve muteOutroCurve;
}

public partial class MenuButtonKick : MonoBehaviour
{
    public Player playerPhoton;

    public void Kick()
    {
        if (NetworkManager.instance) NetworkManager.instance.KickPlayer(playerPhoton);
    }
}
