// Stand-in for the game's run-wide managers: GameDirector, GameManager, RunManager, MetaManager.
// The director counts its hold timer down each frame.
using System.Collections.Generic;
using UnityEngine;

public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death }
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new();
    public float disableEscMenuTimer;

    public void SetDisableEscMenu(float _time) => disableEscMenuTimer = _time;

    private void Update()
    {
        if (disableEscMenuTimer > 0f) disableEscMenuTimer -= Time.deltaTime;
    }
}

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;
    // The mic gain each player was given, by Steam id; 0.5 when none was set or the player has no id.
    public Dictionary<string, float> playerMicrophoneSettings = new();

    public static bool Multiplayer() => Photon.Pun.PhotonNetwork.InRoom;

    public float PlayerMicrophoneSettingGet(string _name) => _name != null && playerMicrophoneSettings.TryGetValue(_name, out float gain) ? gain : 0.5f;

    public void PlayerMicrophoneSettingSet(string _name, float _value) => playerMicrophoneSettings[_name] = _value;
}

public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;
    // True while the main menu level is loaded.
    public bool menuLevel;

    public void Update() { }
}

public partial class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<PlayerColor> colors = new();
}

// One entry of the game's player colour palette.
public partial class PlayerColor
{
    public Color color;
}
