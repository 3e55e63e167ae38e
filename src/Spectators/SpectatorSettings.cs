namespace LobbyPatches.Features.Spectators;

/// <summary>
/// What living players may know about dead ones (HostSpectatorAccess). Each level includes those
/// below it, and the host publishes it as an int.
/// </summary>
internal enum SpectatorAccess
{
    Count,
    Names,
    Hear,
}

/// <summary>Screen corner of the spectator list (SpectatorListPosition).</summary>
internal enum ListCorner
{
    TopLeft,
    MiddleLeft,
    BottomLeft,
    TopRight,
    MiddleRight,
    BottomRight,
}

/// <summary>Size of the spectator list (SpectatorListSize).</summary>
internal enum ListSize
{
    Small,
    Medium,
    Large,
}

/// <summary>Size of the names in the spectator list (SpectatorListNameSize).</summary>
internal enum NameSize
{
    Normal,
    Small,
}

/// <summary>How the HearSpectatorsKey switches HearSpectators (HearSpectatorsKeyMode).</summary>
internal enum HearKeyMode
{
    Toggle,
    Hold,
}
