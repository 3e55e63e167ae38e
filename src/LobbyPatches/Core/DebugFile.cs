/*
 * Writes timestamped lines to a debug log under the BepInEx root. The file opens on the first
 * write and replaces any earlier log. After the first failure, logging stops for good.
 */
using BepInEx;
using System;
using System.IO;

namespace LobbyPatches.Core;

internal static class DebugFile
{
	private static StreamWriter _writer;
	/// <summary>
	/// Once set, every later Write returns at once, so a bad path logs one error rather than one
	/// per message.
	/// </summary>
	private static bool _failed;

	internal static string FilePath => Path.Combine(Paths.BepInExRootPath, "LobbyPatches-debug.log");

	internal static void Write(string message) {
		if (_failed) return;
		try {
			if (_writer == null) {
				_writer = new StreamWriter(FilePath, append: false) { AutoFlush = true };
				_writer.WriteLine($"LobbyPatches {MyPluginInfo.PLUGIN_VERSION} debug log, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
				Plugin.Logger.LogMessage($"Writing debug log to {FilePath}");
			}
			// The time is seconds since startup, padded to width 9 with three decimals: 12.5
			// becomes "   12.500".
			_writer.WriteLine($"[{UnityEngine.Time.realtimeSinceStartup,9:F3}] {message}");
		}
		catch (Exception e) {
			_failed = true;
			Plugin.Logger.LogError($"Could not write the debug log to {FilePath}: {e.Message}");
		}
	}
}
