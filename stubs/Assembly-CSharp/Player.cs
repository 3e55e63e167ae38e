// Stand-in for the game's player classes: PlayerAvatar, PlayerVoiceChat, PlayerController and their parts.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public bool isLocal;
    public bool isDisabled;
    public string playerName;
    public string steamID;
    public PlayerVoiceChat voiceChat;
    public bool voiceChatFetched;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public PlayerDeathHead playerDeathHead;
    public WorldSpaceUIPlayerName worldSpaceUIPlayerName;
    public PlayerPhysObjectStander physObjectStander;

    // The last chat message this player was shown saying.
    public string chatMessage;

    public void ChatMessageSendRPC(string _message) => chatMessage = _message;
}

public partial class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public float voiceGain = 0.5f;
    public float clipLoudness;
    public float clipLoudnessNoTTS;
    public float clipLoudnessTTS;
    public bool inLobbyMixer;
    public bool isTalking;
    public bool toggleMute;
    public AudioSource audioSource;
    public AudioSource ttsAudioSource;
    public AudioMixerGroup mixerMicrophoneSound;
    public AudioMixerGroup mixerTTSSound;
    public AudioMixerGroup mixerMicrophoneSpectate;
    public AudioMixerGroup mixerTTSSpectate;
    public AudioLowPassLogic lowPassLogic;
    public AudioLowPassLogic lowPassLogicTTS;

    // Sets the voice's volume afresh each frame from its gain.
    public void Update()
    {
        if (lowPassLogic) lowPassLogic.Volume = voiceGain;
        if (lowPassLogicTTS) lowPassLogicTTS.Volume = voiceGain;
    }
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
}

public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform headLookAtTransform;
}

public partial class PlayerCosmetics : MonoBehaviour
{
    public int[] colorsEquipped;
}

public partial class AudioLowPassLogic : MonoBehaviour
{
    public float Volume = 1f;
    // The voice's audible range in metres.
    public float Falloff;
    public bool Fetch;
}

public partial class PlayerPhysObjectStander : MonoBehaviour
{
    public List<PhysGrabObject> physGrabObjects = new();
    public LayerMask layerMask;
}
