/*
 * Checks start-up of the plug-in as a whole. Every test first calls Loader.Load, whose only effect
 * is to run Loader's static constructor, so loading happens once per process. Every test here
 * therefore sees the same loaded plug-in, log output and settings file. The tests cover the load
 * message, binding of settings into the file, a preset file value, Harmony patches, and clamping
 * and change events on config entries.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace ValheimUtilsByAi.Tests;

public class LoadingTests
{
    private static readonly Assembly Plug = typeof(Plugin).Assembly;

    public LoadingTests() => Loader.Load();

    [Fact]
    public void LoadBindsEverySettingIntoTheFileAndLogs()
    {
        Assert.Contains("ValheimUtilsByAi 0.0.33 loaded", Loader.Output);
        Assert.True(Chainloader.PluginInfos["mh.ValheimUtilsByAi"].Instance is Plugin);
        var file = File.ReadAllLines(Loader.ConfigPath);
        // Collects every static ConfigEntryBase field in the plug-in. More than 60 guards against
        // reflection finding too few, and each must be bound and have its "Key = " line written to
        // the file.
        var entries = Plug.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).ToList();
        Assert.True(entries.Count > 60);
        foreach (var field in entries)
        {
            var entry = (ConfigEntryBase)field.GetValue(null);
            Assert.NotNull(entry);
            Assert.Contains(file, line => line.StartsWith(entry.Key + " = "));
        }
    }

    [Fact]
    public void ValueInTheFileBeforeLoadWins()
    {
        // The file held 512 before loading, so both the bound value and the written line must keep
        // it instead of the default.
        var rate = (ConfigEntry<int>)Plug.GetType("ValheimUtilsByAi.Features.NetworkBandwidth")
            .GetField("_rate", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Assert.Equal(Loader.PresetSendRate, rate.Value);
        Assert.Contains($"NetworkSendRate = {Loader.PresetSendRate}", File.ReadAllLines(Loader.ConfigPath));
    }

    [Fact]
    public void EveryPatchIsApplied()
    {
        // Classes of every patch registered under the plug-in's Harmony ID; each HarmonyPatch
        // class, apart from those that hold reverse patches, must be among them.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == "mh.ValheimUtilsByAi").Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        var patchClasses = Plug.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        var reverse = patchClasses.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(m => m.GetCustomAttributes<HarmonyReversePatch>().Any()).ToList();
        Assert.NotEmpty(patchClasses);
        Assert.All(patchClasses.Except(reverse.Select(m => m.DeclaringType)), t => Assert.Contains(t, applied));
        // A reverse patch that was not applied still throws.
        Assert.All(reverse, m => m.Invoke(null, new object[] { UnityEngine.Vector3.zero }));
    }

    [Fact]
    public void SettingsClampAndAnnounceChanges()
    {
        // A separate file shows that the range clamps 50 to 10, and that setting 10 again raises
        // no second change event. A re-read file must also return the clamped value and the
        // shortcut's main key and modifier.
        var file = new ConfigFile(Path.Combine(Loader.Folder, "clamp.cfg"), false);
        var range = file.Bind("S", "Range", 5, new ConfigDescription("d", new AcceptableValueRange<int>(1, 10)));
        var key = file.Bind("S", "Key", new KeyboardShortcut(UnityEngine.KeyCode.P, UnityEngine.KeyCode.LeftControl), "k");
        int changed = 0;
        range.SettingChanged += (_, _) => changed++;
        range.Value = 50;
        Assert.Equal(10, range.Value);
        range.Value = 10;
        Assert.Equal(1, changed);
        var reread = new ConfigFile(file.ConfigFilePath, false);
        Assert.Equal(10, reread.Bind("S", "Range", 5, "d").Value);
        var shortcut = reread.Bind("S", "Key", KeyboardShortcut.Empty, "k").Value;
        Assert.Equal(UnityEngine.KeyCode.P, shortcut.MainKey);
        Assert.Equal(new[] { UnityEngine.KeyCode.LeftControl }, shortcut.Modifiers);
    }
}
