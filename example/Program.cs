// The start: plays the host's part and no more. BepInEx points its paths at example/run/BepInEx and
// adds the plugin's component to a GameObject (so its Awake runs), the game creates its RunManager,
// and the engine runs frames. The plugin's log goes to the console.
using BepInEx;
using UnityEngine;

Paths.SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "run", "BepInEx"));

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<LobbyPatches.Plugin>();

RunManager.instance = new GameObject("RunManager").AddComponent<RunManager>();

for (int frame = 0; frame < 3; frame++)
{
    EngineLoop.RunFrame();
}
