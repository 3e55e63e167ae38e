// Stand-in for ExitGames.Client.Photon's Hashtable and EventData: the property bag Photon sends,
// and a custom event as it arrives.
using System.Collections.Generic;

namespace ExitGames.Client.Photon;

public partial class Hashtable : Dictionary<object, object>
{
    // A missing key reads as null rather than throwing.
    public new object this[object key]
    {
        get => TryGetValue(key, out var value) ? value : null;
        set => base[key] = value;
    }
}

public partial class EventData
{
    public byte Code;
    public int Sender;
}
