using System;
using System.IO;
using BepInEx;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmotePersonalityOverhaul.Tests;

// The stand-in scene with the plug-in loaded as BepInEx loads it, a config folder of its own and
// the log captured; disposing unloads the plug-in.
public abstract class PluginTest : IDisposable
{
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "epo-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Log = new();
    private readonly TextWriter console = Console.Out;
    protected StandInScene Scene;
    protected Plugin Plugin;

    protected PluginTest()
    {
        Directory.CreateDirectory(ConfigDir);
        Paths.ConfigPath = ConfigDir;
        Console.SetOut(Log);
        Scene = StandInScene.Build();
    }

    protected string ConfigPath => Path.Combine(ConfigDir, Plugin.Id + ".cfg");
    protected string PresetsPath => Path.Combine(ConfigDir, Plugin.Id + ".presets.cfg");

    protected void Load()
    {
        Plugin = Scene.Load<Plugin>();
        Scene.Frame();
    }

    // A preset on file before the plug-in loads: slot name and passport index pairs.
    protected void Preset(string emote, bool enabled, params (string Slot, int Index)[] values)
    {
        string text = $"[Emote.{emote}]\nEnabled = {enabled.ToString().ToLowerInvariant()}\n";
        foreach (var (slot, index) in values) text += $"{slot} = {index}\n";
        File.AppendAllText(PresetsPath, text);
    }

    public void Dispose()
    {
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        Console.SetOut(console);
        Directory.Delete(ConfigDir, true);
    }
}
