/*
 * Plugin identity constants; DebugFile writes the version into its log header.
 */
namespace LobbyPatches
{
	public static class MyPluginInfo
	{
		public const string PLUGIN_GUID = "LobbyPatches";
		public const string PLUGIN_NAME = "LobbyPatches";
		public const string PLUGIN_VERSION = "1.0.0";
	}
}
