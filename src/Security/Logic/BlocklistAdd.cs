namespace LobbyPatches.Features.Security.Logic;

/// <summary>What <see cref="BlocklistEntries.Add"/> did.</summary>
internal enum BlocklistAdd
{
    /// <summary>Nothing was stored: no id, or a known player with no new name.</summary>
    None,
    Renamed,
    Added,
}
