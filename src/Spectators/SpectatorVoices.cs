/*
 * Lets a living local player hear dead players. Their voice sources move from the spectate mixer
 * groups to the normal microphone groups, with a volume setting applied. Update reads the hotkey
 * and combines the saved toggle, the hold key, host permission and the local state into _hearing.
 * The Harmony postfix on PlayerVoiceChat.Update then calls AfterVoiceUpdate for each voice to
 * reroute or restore it. ReroutedVoices records the changed voices so they can be restored when
 * they stop qualifying or when RestoreAll runs. The range and talking checks also serve the talk
 * label.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LobbyPatches.Features.Spectators;

internal static class SpectatorVoices
{
    private const float FallbackRange = 20f;

    private static readonly Color MutedToastColor = new Color(0.7f, 0.7f, 0.7f, 1f);

    private static readonly HashSet<PlayerVoiceChat> ReroutedVoices = new();

    internal static ConfigEntry<bool> Hear;

    internal static ConfigEntry<KeyCode> Key;

    internal static ConfigEntry<HearKeyMode> KeyMode;

    internal static ConfigEntry<float> Volume;

    private static bool _hearing;

    internal static bool IsHearing => _hearing;

    internal static float VoiceRangeOf(PlayerAvatar player)
    {
        // The range is the voice's low-pass falloff. It falls back to 20 if there is no low-pass
        // logic, if Fetch is set, or if the falloff is zero or less.
        AudioLowPassLogic logic = player && player.voiceChatFetched && player.voiceChat
            ? player.voiceChat.lowPassLogic
            : null;
        if (!logic || logic.Fetch || logic.Falloff <= 0f)
        {
            return FallbackRange;
        }

        return logic.Falloff;
    }

    internal static bool IsTalking(PlayerAvatar player)
    {
        return player && player.voiceChatFetched && player.voiceChat && player.voiceChat.isTalking;
    }

    internal static bool IsTalkingUnmuted(PlayerAvatar player)
    {
        return IsTalking(player) && !VoiceMute.IsMuted(player);
    }

    internal static void Bind(ConfigFile config, string section)
    {
        Hear = config.Bind(
            section,
            "HearSpectators",
            false,
            "Hear dead players while you are alive, in your head the way dead players hear each other. The hotkey below switches this. Only while the host allows it (HostSpectatorAccess).");
        Key = config.Bind(
            section,
            "HearSpectatorsKey",
            KeyCode.H,
            "Key that switches hearing spectators. None disables the key.");
        KeyMode = config.Bind(
            section,
            "HearSpectatorsKeyMode",
            HearKeyMode.Toggle,
            "Toggle: each press switches HearSpectators on or off. Hold: HearSpectators is flipped while the key is held.");
        Volume = config.Bind(
            section,
            "SpectatorVoiceVolume",
            1f,
            new ConfigDescription(
                "Volume of spectators' voices, relative to living players'.",
                new AcceptableValueRange<float>(0f, 2f)));
    }

    internal static void Update()
    {
        bool held = false;
        bool allowed = SpectatorAccessSync.AllowsHearing;
        if (Key.Value != KeyCode.None && SemiFunc.NoTextInputsActive() && !Menus.Overlay.MenuOpen)
        {
            // Without host permission a press only shows a toast and leaves Hear unchanged.
            if (!allowed)
            {
                if (Input.GetKeyDown(Key.Value))
                {
                    SpectatorVoiceToast.Show("The host doesn't allow hearing spectators", MutedToastColor);
                }
            }
            else if (KeyMode.Value == HearKeyMode.Hold)
            {
                // Hold mode never writes Hear; the held key only flips its effect while pressed.
                held = Input.GetKey(Key.Value);
            }
            else if (Input.GetKeyDown(Key.Value))
            {
                Hear.Value = !Hear.Value;
                ShowState(Hear.Value);
            }
        }

        // Hear != held acts as XOR. Hear off with the key held means hearing; Hear on with the key
        // held means muted. Both cases also need host permission and LocalCanHear.
        _hearing = allowed && (Hear.Value != held) && LocalCanHear();

        // Drops destroyed voices so the set keeps no dead entries.
        ReroutedVoices.RemoveWhere(voice => !voice);
    }

    // Back to the game's own routing.
    internal static void RestoreAll()
    {
        _hearing = false;
        foreach (PlayerVoiceChat voice in ReroutedVoices)
        {
            if (voice)
            {
                Restore(voice);
            }
        }

        ReroutedVoices.Clear();
    }

    // The game re-arms routing every frame in update, so it is re-armed here again.
    internal static void AfterVoiceUpdate(PlayerVoiceChat voice)
    {
        // While qualifying, the voice is rerouted on every update, not once.
        if (_hearing && IsSpectatorVoice(voice))
        {
            Reroute(voice);
            ReroutedVoices.Add(voice);
        }
        else if (ReroutedVoices.Remove(voice))
        {
            // Stopped qualifying: the game resumes its own routing.
            Restore(voice);
        }
    }

    private static bool LocalCanHear()
    {
        PlayerAvatar avatar = PlayerAvatar.instance;
        PlayerVoiceChat voice = PlayerVoiceChat.instance;
        // Only an alive local player in multiplayer who is not on the lobby mixer can hear
        // spectators, since dead players already hear them there.
        return SemiFunc.IsMultiplayer() && avatar && !avatar.isDisabled && voice && !voice.inLobbyMixer;
    }

    private static bool IsSpectatorVoice(PlayerVoiceChat voice)
    {
        PlayerAvatar player = voice.playerAvatar;
        // A voice qualifies only if it belongs to a remote dead player on the lobby mixer and has
        // an audio source.
        return player && !player.isLocal && player.isDisabled && voice.inLobbyMixer && voice.audioSource;
    }

    private static void Reroute(PlayerVoiceChat voice)
    {
        // Assigns the group only when it differs, so unchanged frames write nothing.
        if (voice.audioSource.outputAudioMixerGroup != voice.mixerMicrophoneSound)
        {
            voice.audioSource.outputAudioMixerGroup = voice.mixerMicrophoneSound;
        }

        if (voice.ttsAudioSource && voice.ttsAudioSource.outputAudioMixerGroup != voice.mixerTTSSound)
        {
            voice.ttsAudioSource.outputAudioMixerGroup = voice.mixerTTSSound;
        }

        float volume = Volume.Value;
        if (voice.lowPassLogic)
        {
            // Multiplies the low-pass volume by the setting (0 to 2); for example, 0.5 halves
            // spectator voices against living ones.
            voice.lowPassLogic.Volume *= volume;
        }

        if (voice.lowPassLogicTTS)
        {
            voice.lowPassLogicTTS.Volume *= volume;
        }
    }

    private static void Restore(PlayerVoiceChat voice)
    {
        // Puts back the spectate groups only while the voice still uses the lobby mixer; otherwise
        // the game's routing is left alone.
        if (!voice.inLobbyMixer)
        {
            return;
        }

        if (voice.audioSource)
        {
            voice.audioSource.outputAudioMixerGroup = voice.mixerMicrophoneSpectate;
        }

        if (voice.ttsAudioSource)
        {
            voice.ttsAudioSource.outputAudioMixerGroup = voice.mixerTTSSpectate;
        }
    }

    private static void ShowState(bool hearing)
    {
        SpectatorVoiceToast.Show(
            hearing ? "Hearing spectators" : "Spectators muted",
            hearing ? SpectatorBadge.Tint : MutedToastColor);
    }
}

[HarmonyLib.HarmonyPatch]
internal static class SpectatorVoicePatches
{
    /// <summary>
    /// A postfix, so rerouting happens after the game's own voice update. It does nothing while the
    /// feature is inactive, and errors are reported rather than thrown.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    private static void PlayerVoiceChat_Update(PlayerVoiceChat __instance)
    {
        SpectatorsFeature feature = SpectatorsFeature.Instance;
        if (feature == null || !feature.IsActive)
        {
            return;
        }

        try
        {
            SpectatorVoices.AfterVoiceUpdate(__instance);
        }
        catch (Exception exception)
        {
            feature.ReportError("Voices", exception);
        }
    }
}
