// Stand-in for the game's SemiFunc: the static helpers src/ calls, answering from the stand-in state.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static partial class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();

    // An RPC counts as the host's when the host sent it, or in singleplayer.
    public static bool MasterOnlyRPC(PhotonMessageInfo _info) => !IsMultiplayer() || (_info.Sender != null && _info.Sender.IsMasterClient);

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player _player)
    {
        foreach (PlayerAvatar avatar in PlayerGetList())
        {
            if (avatar && avatar.photonView && avatar.photonView.Owner == _player) return avatar;
        }
        return null;
    }

    public static PlayerVoiceChat PlayerVoiceChatGetFromPhotonPlayer(Player _player)
    {
        PlayerAvatar avatar = PlayerAvatarGetFromPhotonPlayer(_player);
        return avatar ? avatar.voiceChat : null;
    }

    public static int PhotonViewIDPlayerAvatarLocal() => PlayerAvatar.instance && PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1;

    public static bool MenuLevel() => RunManager.instance && RunManager.instance.menuLevel;

    public static bool NoTextInputsActive() => !(InputManager.instance && InputManager.instance.textInputActive);

    public static InputModes InputMode() => InputManager.instance ? InputManager.instance.inputMode : InputModes.Keyboard;

    // The keyboard binding of each key: Back is Escape.
    public static bool InputHold(InputKey _inputKey) => _inputKey == InputKey.Back && Input.GetKey(KeyCode.Escape);

    // Replaces the [back] tag with the key's name, wrapped in the given tags.
    public static string InputDisplayReplaceTags(string _text, string _tagPrefix, string _tagSuffix) => _text.Replace("[back]", _tagPrefix + "ESC" + _tagSuffix);

    // The mouse position in the menu's UI units: screen pixels scaled to the UI height.
    public static Vector2 UIMousePosToUIPos()
    {
        float uiHeight = MenuManager.instance ? MenuManager.instance.screenUIHeight : 405f;
        float scale = Screen.height > 0 ? uiHeight / Screen.height : 1f;
        Vector3 mouse = Input.mousePosition;
        return new Vector2(mouse.x * scale, mouse.y * scale);
    }
}
