// Stand-in for the game's StatsManager: each player's upgrade levels, by Steam ID.
using System.Collections.Generic;
using UnityEngine;

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public bool statsSynced;
    public Dictionary<string, int> playerUpgradeStrength = new();
    public Dictionary<string, int> playerUpgradeThrow = new();
}
