/*
 * Checks start-up and the settings file. Loading the plug-in reads the file the Host fixture
 * wrote, patches RoundManager.LoadNewLevel through Harmony and creates one hidden panel object.
 * Settings.Save and Settings.Load round-trip through the shared config file and fall back to
 * defaults on unreadable text.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SpawnPanel.Tests;

[Collection("plug-in")]
public class LoadTests
{
    private readonly Host host;

    public LoadTests(Host host) => this.host = host;

    private static string FilePath => Path.Combine(Paths.ConfigPath, "SpawnPanel.json");

    [Fact]
    public void Load_ReadsTheFilePatchesTheGameAndMakesTheHiddenPanel()
    {
        // 150 and Mine|* are what Host wrote before adding the Plugin component, so the file is
        // read during the plug-in's start-up.
        Assert.Equal(150, host.Loaded.EnemyGlobalPct["Rampant"]);
        Assert.Contains("Mine|*", host.Loaded.Disabled);
        var patches = Harmony.GetPatchInfo(typeof(RoundManager).GetMethod(nameof(RoundManager.LoadNewLevel)));
        Assert.Contains("pelrozo.spawnpanel", patches.Owners);
        PanelUI panel = Assert.Single(Resources.FindObjectsOfTypeAll<PanelUI>());
        Assert.Equal("SpawnPanelUI", panel.gameObject.name);
        // HideAndDontSave keeps the panel object out of the hierarchy and out of scene saves.
        Assert.Equal(HideFlags.HideAndDontSave, panel.gameObject.hideFlags);
    }

    [Fact]
    public void SettingsFile_SaveThenLoadKeepsTheValues()
    {
        var s = new Settings { ButtonFolded = true };
        s.EnemyPower["Géant|*"] = 2.5f;
        s.Planets["Vesta"] = new PlanetInfo { Budget = new[] { 1, 2, 3 } };
        s.Save();
        // Keys are indented by two spaces.
        Assert.Contains("\n  \"ButtonFolded\": true", File.ReadAllText(FilePath));
        Settings read = Settings.Load();
        Assert.True(read.ButtonFolded);
        Assert.Equal(2.5f, read.EnemyPower["Géant|*"]);
        Assert.Equal(new[] { 1, 2, 3 }, read.Planets["Vesta"].Budget);
    }

    [Fact]
    public void SettingsFile_UnreadableIsCopiedToBakAndDefaultsAreUsed()
    {
        File.WriteAllText(FilePath, "{ pas du json");
        Settings read = Settings.Load();
        Assert.Empty(read.EnemyGlobalPct);
        Assert.False(read.ButtonFolded);
        // The unreadable text is kept in a .bak copy next to the file before the defaults take
        // over.
        Assert.Equal("{ pas du json", File.ReadAllText(FilePath + ".bak"));
    }
}
