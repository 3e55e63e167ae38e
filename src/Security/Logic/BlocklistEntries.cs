namespace LobbyPatches.Features.Security.Logic;

/// <summary>One player on the blocklist.</summary>
internal sealed class BlockedPlayer
{
    /// <summary>Shown for somebody on the list whose name this client has never seen.</summary>
    internal const string UnknownName = "(unknown)";

    /// <summary>
    /// How many earlier names are kept per player. It is what lets the menu's filter still find
    /// somebody by a nickname they no longer use, and it keeps a list file away from unbounded growth.
    /// </summary>
    internal const int MaxPastNames = 10;

    internal string UserId { get; }
    internal string Name { get; private set; }
    internal List<string> PastNames { get; } = [];
    /// <summary>
    /// Unix seconds. It is 0 when unknown, for example from a file line whose third column does not
    /// parse.
    /// </summary>
    internal long AddedAt { get; }

    /// <summary><see cref="AddedAt"/> as a local date, or an empty string when it is unknown.</summary>
    internal string AddedText { get; }

    /// <summary>
    /// Empty names, the current name and duplicates are skipped. Only the first MaxPastNames in the
    /// given order are kept.
    /// </summary>
    internal BlockedPlayer(string userId, string name, long addedAt, IEnumerable<string>? pastNames = null)
    {
        UserId = userId;
        Name = name;
        if (pastNames != null)
        {
            foreach (var past in pastNames)
            {
                if (past.Length > 0 && past != name && !PastNames.Contains(past) && PastNames.Count < MaxPastNames)
                    PastNames.Add(past);
            }
        }
        AddedAt = addedAt;
        // Formatted once, in the local time zone. Zero, a negative value or one past the last date
        // leaves it empty.
        AddedText = addedAt > 0 && addedAt <= DateTimeOffset.MaxValue.ToUnixTimeSeconds() ? DateTimeOffset.FromUnixTimeSeconds(addedAt).LocalDateTime.ToString("yyyy-MM-dd") : "";
    }

    /// <summary>Makes <paramref name="name"/> the display name, keeping the old ones for the filter.</summary>
    internal bool Rename(string name)
    {
        if (name.Length == 0 || name == Name) return false;
        // The old name moves to the front, so PastNames stays newest first. The unknown-name
        // placeholder is never kept as a past name.
        if (Name.Length > 0 && Name != UnknownName)
        {
            PastNames.Remove(Name);
            PastNames.Insert(0, Name);
        }
        // The new name is taken out of the past names so it never appears twice.
        PastNames.Remove(name);
        // Trims to MaxPastNames by dropping the oldest: with 10 past names, a rename pushes the
        // 11th off the end.
        if (PastNames.Count > MaxPastNames) PastNames.RemoveRange(MaxPastNames, PastNames.Count - MaxPastNames);
        Name = name;
        return true;
    }

    /// <summary>Matched against the display name and every earlier one.</summary>
    internal bool Matches(string filter)
    {
        // An empty or blank filter matches everyone.
        filter = filter.Trim();
        if (filter.Length == 0 || Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        foreach (var past in PastNames)
        {
            if (past.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }
}

/// <summary>
/// The blocklist file's contents: one player per line, <c>user id&lt;TAB&gt;name&lt;TAB&gt;time added</c>,
/// followed by the player's earlier names. Parsing, normalising, and formatting are game-free so that
/// the file format can be tested.
/// </summary>
internal sealed class BlocklistEntries
{
    internal const string Header = "# LobbyPatches blocklist: user id <TAB> name <TAB> unix time added <TAB> earlier names, newest first (one per column)";

    private readonly List<BlockedPlayer> _entries = [];
    /// <summary>
    /// This must stay in step with _entries, which keeps file order. Every change goes through
    /// Insert or Remove. Ids compare case-sensitively.
    /// </summary>
    private readonly Dictionary<string, BlockedPlayer> _byId = new(StringComparer.Ordinal);

    internal IReadOnlyList<BlockedPlayer> All => _entries;

    internal bool Contains(string userId) => !string.IsNullOrEmpty(userId) && _byId.ContainsKey(userId);

    /// <summary>
    /// Adds a player, or updates the name of one already on the list: somebody who changes their
    /// nickname does not get a second entry. A missing name is stored as
    /// "<see cref="BlockedPlayer.UnknownName"/>"; it is replaced as soon as that player is seen with
    /// a name. An entry's add date is kept when its player is seen again.
    /// </summary>
    internal BlocklistAdd Add(string userId, string name, long now)
    {
        // Cleaning first means an id that differs only by surrounding spaces maps to the same
        // entry.
        userId = CleanId(userId);
        if (userId.Length == 0) return BlocklistAdd.None;
        name = CleanName(name);

        if (_byId.TryGetValue(userId, out var existing))
        {
            // An existing entry is renamed, never re-added, so its AddedAt survives. An empty or
            // unchanged name returns None.
            if (!existing.Rename(name)) return BlocklistAdd.None;
            return BlocklistAdd.Renamed;
        }

        Insert(new BlockedPlayer(userId, name.Length > 0 ? name : BlockedPlayer.UnknownName, now));
        return BlocklistAdd.Added;
    }

    internal bool Remove(string userId)
    {
        if (userId == null || !_byId.TryGetValue(userId, out var entry)) return false;

        _entries.Remove(entry);
        _byId.Remove(userId);
        return true;
    }

    /// <summary>Renames one player on the list. An empty name is ignored.</summary>
    internal bool Rename(string userId, string name)
        => userId != null && _byId.TryGetValue(userId, out var entry) && entry.Rename(CleanName(name));

    internal static BlocklistEntries Parse(IEnumerable<string> lines)
    {
        var entries = new BlocklistEntries();
        foreach (var line in lines)
        {
            // Blank lines and lines starting with '#', such as the Header, are skipped.
            if (line.Length == 0 || line[0] == '#') continue;

            var parts = line.Split('\t');
            var userId = CleanId(parts[0]);
            // A repeated id keeps its first line, and later lines with that id are ignored.
            if (userId.Length == 0 || entries._byId.ContainsKey(userId)) continue;

            // The add date is the third column; without one it stays unknown.
            long.TryParse(parts.Length > 2 ? parts[2] : "", out var addedAt);
            var name = parts.Length > 1 ? CleanName(parts[1]) : "";
            // Whatever columns follow the add date are the player's earlier names, newest first.
            var pastNames = new List<string>();
            for (var i = 3; i < parts.Length; i++) pastNames.Add(CleanName(parts[i]));
            entries.Insert(new BlockedPlayer(userId, name.Length > 0 ? name : BlockedPlayer.UnknownName, addedAt, pastNames));
        }
        return entries;
    }

    internal List<string> Format()
    {
        var lines = new List<string> { Header };
        foreach (var entry in _entries)
        {
            // The columns follow the order Parse reads: id, name, added time, then past names.
            var line = $"{entry.UserId}\t{entry.Name}\t{entry.AddedAt}";
            if (entry.PastNames.Count > 0) line += "\t" + string.Join("\t", entry.PastNames);
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Trimmed, and without the tabs or line breaks that would break the file format.</summary>
    internal static string CleanId(string userId) => Clean(userId);
    internal static string CleanName(string name) => Clean(name);
    /// <summary>
    /// A null input becomes an empty string, which callers treat as no id or no name.
    /// </summary>
    private static string Clean(string text)
        => (text ?? "").Trim().Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private void Insert(BlockedPlayer entry)
    {
        _entries.Add(entry);
        _byId[entry.UserId] = entry;
    }
}
