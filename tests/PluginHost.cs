// Loads the plug-in as the example host does: a fresh config folder, optionally holding an old
// .cfg, a GameObject with the Plugin component (Awake runs), and Destroy to unload it.
using System;
using System.IO;
using UnityEngine;
using ValheimPureQoLModPack;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public sealed class PluginHost : IDisposable
{
    public readonly string ConfigFile;
    readonly Plugin _plugin;

    public PluginHost(string oldConfig = null)
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "pureqol-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        ConfigFile = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.PluginGUID + ".cfg");
        if (oldConfig != null) File.WriteAllText(ConfigFile, oldConfig);
        _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public void Dispose() => UnityEngine.Object.Destroy(_plugin);
}
