using System;
using System.Collections.Generic;

namespace LobbyPatches.Core;

/// <summary>
/// Logs the first errors from each spot, then gets out of the way: a feature that fails every
/// frame is already switched off (Feature.ReportError), this only keeps its own log readable.
/// </summary>
internal static class ErrorLog
{
	private const int FullReportsPerSite = 3;
	private static readonly Dictionary<string, int> CountBySite = [];

	internal static void Report(string site, Exception exception) {
		CountBySite.TryGetValue(site, out var count);
		// With 3 full reports, errors 1–3 are logged in full, the 4th logs one notice, and later
		// ones are only counted.
		CountBySite[site] = ++count;

		if (count <= FullReportsPerSite) {
			Plugin.Logger.LogError($"[{site}] {exception}");
		}
		else if (count == FullReportsPerSite + 1) {
			Plugin.Logger.LogError($"[{site}] keeps failing; further errors from here are not logged.");
		}
	}
}
