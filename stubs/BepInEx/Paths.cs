// Stand-in for BepInEx's Paths: the BepInEx folder and its config folder.
// Stand-in-only: SetRoot(string root) points them at `root` and `root/config` (created); until then
// they point at a BepInEx folder beside the running program.
using System;
using System.IO;

namespace BepInEx;

public static class Paths
{
    static Paths() => SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));

    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }

    public static void SetRoot(string root)
    {
        BepInExRootPath = root;
        ConfigPath = Path.Combine(root, "config");
        Directory.CreateDirectory(ConfigPath);
    }
}
