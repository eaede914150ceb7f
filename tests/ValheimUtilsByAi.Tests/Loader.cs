using System;
using System.IO;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimUtilsByAi.Tests;

// Loads the plug-in once per test process the way BepInEx does: the stand-in Chainloader is handed the
// optional PlantEasily plug-in's assembly (the stubs) and the plug-in's, in a fresh working folder whose
// settings file already holds one value.
public static class Loader
{
    public const int PresetSendRate = 512;
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vu-tests-" + Guid.NewGuid().ToString("N"));
    public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "mh.ValheimUtilsByAi.cfg");
    public static readonly string Output;

    static Loader()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, $"[Network]\nNetworkSendRate = {PresetSendRate}\n");
        Directory.SetCurrentDirectory(Folder);
        var console = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try
        {
            Chainloader.Start(typeof(Advize_PlantEasily.GhostStatus).Assembly, typeof(Plugin).Assembly);
        }
        finally
        {
            System.Console.SetOut(console);
            Output = log.ToString();
            console.Write(Output);
        }
    }

    public static void Load() { }
}
