using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LobbyPatches.Tests;

/// <summary>
/// Starts the plugin once per test run, the way the example does: BepInEx adds the Plugin component,
/// the game has its RunManager, and the engine runs frames.
/// </summary>
public sealed class PluginHost : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "LobbyPatches.Tests." + Guid.NewGuid().ToString("N"));
    public readonly List<string> StartLog;

    public PluginHost()
    {
        Paths.SetRoot(Root);
        Logger.Lines.Clear();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
        RunManager.instance = new GameObject("RunManager").AddComponent<RunManager>();
        EngineLoop.RunFrame();
        StartLog = new List<string>(Logger.Lines);
    }

    /// <summary>Puts the host's stand-in state back between tests: the network, input and the log.</summary>
    public void Reset()
    {
        PhotonNetwork.Reset();
        foreach (KeyCode key in Enum.GetValues<KeyCode>()) Input.ReleaseKey(key);
        for (int button = 0; button < 3; button++) Input.ReleaseMouse(button);
        Logger.Lines.Clear();
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);

    public static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) EngineLoop.RunFrame();
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginHost> { }
