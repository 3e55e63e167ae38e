/*
 * Holds one optional Browsable flag, null unless a caller sets it.
 */
using BepInEx.Configuration;

namespace LobbyPatches.Core;

internal sealed class ConfigurationManagerAttributes
{
	public bool? Browsable;
}
