/*
 * Decides which other players the local player hears, based on the registered sources. IsMuted
 * reports a player as muted when any source says so; a source that throws is reported and counts
 * as not muting. The voice-chat postfix silences muted remote voices and restores their gain when
 * the mute ends. The slider postfix holds a muted player's gain slider at 0. When someone drags
 * that slider up, the sources are asked whether to lift the mute. PruneStale runs once per frame
 * and drops destroyed Unity objects from both tracking sets.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LobbyPatches.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPatches.Features;

/// <summary>Mutes other players' voices for the local player, as decided by any registered
/// source. Applied as postfixes on the voice chat and on the per-player mic gain slider, which
/// shows 0 while its player is muted.</summary>
[HarmonyPatch]
internal static class VoiceMute
{
	private static readonly List<Source> Sources = new();

	/// <summary>
	/// Each muted voice chat, mapped to the gain recorded when its mute began. If a chat is in this
	/// map, its gain gets restored once the mute ends.
	/// </summary>
	private static readonly Dictionary<PlayerVoiceChat, float> Muted = new();

	/// <summary>
	/// Sliders that this code has set to 0. A slider in this set whose value is now above 0 has
	/// been moved by the user.
	/// </summary>
	private static readonly HashSet<MenuSliderPlayerMicGain> ZeroedSliders = new();

	/// <summary>
	/// The frame of the last prune, so the many voice-chat updates in one frame prune only once.
	/// </summary>
	private static int _prunedFrame;

	/// <summary>
	/// A reused buffer, because the dictionary's keys cannot be removed while they are being
	/// enumerated.
	/// </summary>
	private static readonly List<PlayerVoiceChat> Stale = new();

	internal static void Register(Source source)
	{
		// A duplicate registration is ignored. Sources are asked in the order they were
		// registered.
		if (!Sources.Contains(source))
		{
			Sources.Add(source);
		}
	}

	/// <summary>One source of mutes: decides who is muted, and may be told when a muted player's
	/// slider is turned up.</summary>
	internal sealed class Source
	{
		internal Feature Feature;
		internal Func<string, bool> Mutes;
		internal Action<Player, string> TurnedUp;
	}

	internal static bool IsMuted(string steamId)
	{
		foreach (Source source in Sources)
		{
			if (Mutes(source, steamId))
			{
				return true;
			}
		}

		return false;
	}

	internal static bool IsMuted(PlayerAvatar player)
	{
		// The local player is never muted. A missing or destroyed avatar gives false.
		return player && !player.isLocal && IsMuted(SteamIdOf(player));
	}

	private static bool Mutes(Source source, string steamId)
	{
		try
		{
			return source.Mutes(steamId);
		}
		catch (Exception e)
		{
			Report(source, "VoiceMute", e);
			return false;
		}
	}

	internal static string SteamIdOf(PlayerAvatar player)
	{
		if (!string.IsNullOrEmpty(player.steamID))
		{
			return player.steamID;
		}

		// If the avatar has no steamID, the Photon owner's UserId is used. The result is null when
		// neither exists.
		return player.photonView != null ? player.photonView.Owner?.UserId : null;
	}

	private static float GainFor(string steamId, float fallback = 0.5f)
	{
		// Returns the game's saved mic setting for this id when the id is non-empty and a
		// GameManager exists. Otherwise it returns the fallback; for example, an empty id with no
		// fallback given returns 0.5.
		return !string.IsNullOrEmpty(steamId) && GameManager.instance
			? GameManager.instance.PlayerMicrophoneSettingGet(steamId)
			: fallback;
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
	private static void PlayerVoiceChat_Update(PlayerVoiceChat __instance)
	{
		try
		{
			PruneStale();
			PlayerVoiceChat chat = __instance;
			PhotonView view = chat.photonView;
			// Leaves the voice alone when no source is registered or when this chat's view belongs
			// to the local client.
			if (Sources.Count == 0 || view && view.IsMine)
			{
				return;
			}

			PlayerAvatar player = chat.playerAvatar;
			string steamId = player
				? SteamIdOf(player)
				: (view ? view.Owner?.UserId : null);
			// With an avatar the local player is excluded. Without an avatar only the id decides,
			// and a null id asks each source with null.
			if (player ? !player.isLocal && IsMuted(steamId) : IsMuted(steamId))
			{
				// Record the level once, when the mute begins.
				if (!Muted.ContainsKey(chat))
				{
					Muted[chat] = GainFor(steamId, chat.voiceGain);
				}

				// The gain is zeroed on every update while the mute lasts, not only when it
				// begins.
				chat.voiceGain = 0f;
				if (chat.lowPassLogic)
				{
					chat.lowPassLogic.Volume = 0f;
				}

				if (chat.lowPassLogicTTS)
				{
					chat.lowPassLogicTTS.Volume = 0f;
				}
			}
			else if (Muted.TryGetValue(chat, out float gain))
			{
				// The saved setting takes priority on restore. The recorded gain is used only when
				// there is no id or no GameManager.
				chat.voiceGain = GainFor(steamId, gain);
				Muted.Remove(chat);
			}
		}
		catch (Exception e)
		{
			ErrorLog.Report("VoiceMute.Voice", e);
		}
	}

	private static void PruneStale()
	{
		if (_prunedFrame == Time.frameCount)
		{
			return;
		}

		_prunedFrame = Time.frameCount;
		ZeroedSliders.RemoveWhere(slider => !slider);
		if (Muted.Count == 0)
		{
			return;
		}

		Stale.Clear();
		foreach (PlayerVoiceChat chat in Muted.Keys)
		{
			if (!chat)
			{
				Stale.Add(chat);
			}
		}

		foreach (PlayerVoiceChat chat in Stale)
		{
			Muted.Remove(chat);
		}
	}

	private static string SliderSteamId(MenuSliderPlayerMicGain slider)
	{
		return slider.playerAvatar ? slider.playerAvatar.steamID : slider.playerPhoton?.UserId;
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(MenuSliderPlayerMicGain), "Update")]
	private static void MicGainSlider_Update(MenuSliderPlayerMicGain __instance)
	{
		try
		{
			MenuSliderPlayerMicGain slider = __instance;
			// Waits until the slider has fetched its data, has a menu slider, and belongs to a
			// remote Photon player.
			if (Sources.Count == 0 || !slider.fetched || !slider.menuSlider || slider.playerPhoton == null || slider.playerPhoton.IsLocal)
			{
				return;
			}

			PlayerVoiceChat chat = slider.playerAvatar
				? slider.playerAvatar.voiceChat
				: SemiFunc.PlayerVoiceChatGetFromPhotonPlayer(slider.playerPhoton);
			// With no voice chat found, the slider's zeroed state is forgotten, and it will be
			// zeroed again once a chat appears.
			if (!chat)
			{
				ZeroedSliders.Remove(slider);
				return;
			}

			string steamId = SliderSteamId(slider);
			bool kept = IsMuted(steamId);
			// Example: a slider zeroed last frame is dragged to 0.3. Remove returns true and the
			// value is above 0, so the sources are told, and the mute is checked again right
			// after.
			if (kept && ZeroedSliders.Remove(slider) && slider.menuSlider.currentValue > 0)
			{
				// The slider was turned up while muted; let the sources decide whether to lift the mute.
				TurnedUp(slider.playerPhoton, steamId);
				kept = IsMuted(steamId);
			}

			if (kept)
			{
				// Muted sliders are held at 0 to show it.
				if (slider.menuSlider.currentValue != 0 || !ZeroedSliders.Contains(slider))
				{
					slider.SetSlider(0f);
					ZeroedSliders.Add(slider);
				}
			}
			else if (ZeroedSliders.Remove(slider))
			{
				// Restore this player's saved gain.
				slider.SetSlider(GainFor(steamId, chat.voiceGain));
			}
		}
		catch (Exception e)
		{
			ErrorLog.Report("VoiceMute.Slider", e);
		}
	}

	private static void TurnedUp(Player player, string steamId)
	{
		// A source that mutes this player and cannot be told keeps the mute.
		foreach (Source source in Sources)
		{
			if (source.TurnedUp == null && Mutes(source, steamId))
			{
				return;
			}
		}

		// The sources are told only when no muting source lacks a callback. Each muting source
		// with a callback is told; if one throws, the error is reported and the remaining sources
		// are still told.
		foreach (Source source in Sources)
		{
			if (source.TurnedUp != null && Mutes(source, steamId))
			{
				try
				{
					source.TurnedUp(player, steamId);
				}
				catch (Exception e)
				{
					Report(source, "VoiceMute.TurnedUp", e);
				}
			}
		}
	}

	private static void Report(Source source, string site, Exception e)
	{
		// The error goes to the source's feature when it has one, and to the shared error log
		// otherwise.
		if (source.Feature != null)
		{
			source.Feature.ReportError(site, e);
		}
		else
		{
			ErrorLog.Report(site, e);
		}
	}
}
