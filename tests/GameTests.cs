/*
 * Checks the game-side behaviour of the plug-in against the example world that the shared Host
 * fixture builds. The plug-in records each planet's original enemy weights, budgets, interiors and
 * enemy colours. When a level loads with this player as host, it rewrites the level from those
 * originals and the current settings. It also weights the interior draw. The tests change the
 * shared Vesta and Orcus levels through RoundManager.LoadNewLevel and read them back, so each
 * expected figure is traced from Vesta's originals: 50 and 30 inside, 20 outside and 40 in
 * daytime.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace SpawnPanel.Tests;

[Collection("plug-in")]
public class GameTests
{
    private readonly Host host;

    /// <summary>
    /// xUnit builds a new instance for each test while the Host fixture is shared, so each test
    /// starts here from empty settings, as host. The values that Host read from its file are
    /// therefore not in force in these tests.
    /// </summary>
    public GameTests(Host host)
    {
        this.host = host;
        Plugin.S = new Settings();
        GameNetworkManager.Instance.isHostingGame = true;
    }

    /// <summary>
    /// Finds the LethalLevelLoader wrapper of the level and returns the interior rarities its
    /// dungeon manager would draw from, keyed by dungeon name. ToDictionary throws if two flows
    /// share a name.
    /// </summary>
    private static Dictionary<string, int> Draw(SelectableLevel level)
        => DungeonManager.GetValidExtendedDungeonFlows(PatchedContent.ExtendedLevels.First(x => x.SelectableLevel == level), false)
            .ToDictionary(r => r.extendedDungeonFlow.DungeonName, r => r.rarity);


    [Fact]
    public void Catalog_RemembersTheOriginalsEvenAfterALevelLoad()
    {
        Plugin.S.EnemyWeight["Rampant|Vesta"] = 5;
        Plugin.S.PlanetBudget["Vesta|0"] = 1;
        Plugin.S.Disabled.Add("Usine|*");
        // After this load the live rarity is 5. The catalog below still gives 50 for it, a budget
        // of 4 rather than 1, and 100 for the disabled Usine, so it keeps the values from before
        // the plug-in changed them.
        Host.Round.LoadNewLevel(1, host.Vesta);
        Assert.Equal(5, host.Vesta.Enemies[0].rarity);

        Plugin.RememberCatalog();
        PlanetInfo vesta = Plugin.S.Planets["Vesta"];
        // Géant at index 1 and Oiseau at index 2 match the outside and daytime lists that the
        // level-load test reads.
        Assert.Equal(new Dictionary<string, int> { ["Rampant"] = 50, ["Glaneur"] = 30 }, vesta.Enemies[0]);
        Assert.Equal(20, vesta.Enemies[1]["Géant"]);
        Assert.Equal(40, vesta.Enemies[2]["Oiseau"]);
        Assert.Equal(new[] { 4, 6, 8 }, vesta.Budget);
        Assert.Equal(new Dictionary<string, int> { ["Usine"] = 100, ["Manoir"] = 40 }, vesta.Interiors);
        // The list of interior names comes out sorted.
        Assert.Equal(new[] { "Manoir", "Mine", "Usine" }, Plugin.S.Interiors);
        EnemyInfo crawler = Plugin.S.Enemies["Rampant"];
        Assert.Equal((1f, 4, "#CC3333"), (crawler.Power, crawler.MaxCount, crawler.Color));
    }

    [Fact]
    public void Catalog_SkipsANamelessLevelAndKeepsTheFileInteriorsOfALevelUnknownToLethalLevelLoader()
    {
        // The nameless level does not appear in Planets. Eris is unknown to LethalLevelLoader, so
        // its interiors cannot come from there and the 7 set as if read from the file survives.
        var nameless = new SelectableLevel();
        var eris = new SelectableLevel { PlanetName = "Eris" };
        Plugin.S.Planets["Eris"] = new PlanetInfo { Interiors = { ["Usine"] = 7 } };
        try
        {
            // The levels are destroyed in finally because RememberCatalog picks up levels that
            // only exist in the world, as Spectre shows in the next test.
            Plugin.RememberCatalog();
            Assert.Equal(new[] { "Eris", "Orcus", "Vesta" }, Plugin.S.Planets.Keys);
            Assert.Equal(7, Plugin.S.Planets["Eris"].Interiors["Usine"]);
        }
        finally { Object.Destroy(nameless); Object.Destroy(eris); }
    }

    [Fact]
    public void Catalog_RetriesTheColourWhileEmptyOrGrey()
    {
        var type = new EnemyType { enemyName = "Spectre", PowerLevel = 1f, MaxCount = 1 };
        var eris = new SelectableLevel { PlanetName = "Eris" };
        eris.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = type, rarity = 10 });
        var material = new Material { color = Color.white };
        try
        {
            Plugin.RememberCatalog();
            // With no prefab no colour can be computed, so the colour stays empty and the next
            // call tries again.
            Assert.Equal("", Plugin.S.Enemies["Spectre"].Color);
            type.enemyPrefab = new GameObject("Spectre");
            type.enemyPrefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            Plugin.RememberCatalog();
            Assert.Equal("#FFFFFF", Plugin.S.Enemies["Spectre"].Color);
            // A stored grey is treated like an empty colour and recomputed, giving red. Once red
            // is stored, turning the material green no longer changes it.
            Plugin.S.Enemies["Spectre"].Color = "#808080";
            material.color = new Color(1f, 0f, 0f);
            Plugin.RememberCatalog();
            Assert.Equal("#FF0000", Plugin.S.Enemies["Spectre"].Color);
            material.color = new Color(0f, 1f, 0f);
            Plugin.RememberCatalog();
            Assert.Equal("#FF0000", Plugin.S.Enemies["Spectre"].Color);
        }
        finally { Object.Destroy(eris); }
    }

    [Fact]
    public void LevelLoad_AsHostAppliesTheSettingsFromTheOriginalsAndSaves()
    {
        var s = Plugin.S;
        s.EnemyWeight["Rampant|Vesta"] = 80;
        s.EnemyGlobalPct["Rampant"] = 50;
        s.EnemyGlobalPct["Oiseau"] = 150;
        s.Disabled.Add("Glaneur|Vesta");
        s.EnemyPower["Géant|*"] = 5f;
        s.EnemyPower["Géant|Vesta"] = 7f;
        s.EnemyPower["Oiseau|*"] = 2f;
        s.EnemyMaxCount["Rampant|*"] = 9;
        s.PlanetBudget["Vesta|1"] = 12;
        string file = Path.Combine(Paths.ConfigPath, "SpawnPanel.json");
        File.Delete(file);
        SelectableLevel v = host.Vesta;

        // Rampant gets 80 × 50 % = 40, the disabled Glaneur 0, the untouched Géant keeps 20 and
        // Oiseau gets 40 × 150 % = 60. Géant's power takes the Vesta entry 7 over the global 5.
        Host.Round.LoadNewLevel(1, v);
        Assert.Equal(new[] { 40, 0, 20, 60 }, new[] { v.Enemies[0].rarity, v.Enemies[1].rarity, v.OutsideEnemies[0].rarity, v.DaytimeEnemies[0].rarity });
        Assert.Equal((7f, 2f, 1f), (v.OutsideEnemies[0].enemyType.PowerLevel, v.DaytimeEnemies[0].enemyType.PowerLevel, v.Enemies[0].enemyType.PowerLevel));
        Assert.Equal((9, 3), (v.Enemies[0].enemyType.MaxCount, v.Enemies[1].enemyType.MaxCount));
        // Only the outside budget, index 1, is overridden to 12.
        Assert.Equal((4, 12, 8), (v.maxEnemyPowerCount, v.maxOutsideEnemyPowerCount, v.maxDaytimeEnemyPowerCount));
        // The load also saves the settings file, written with ": " after each key.
        Assert.Contains("\"Rampant|Vesta\": 80", File.ReadAllText(file));

        // d'autres réglages repartent des valeurs d'origine
        Plugin.S = new Settings();
        // The result is 200 % of the original 50, which is 100, not 200 % of the 40 left by the
        // previous load. Every value set before goes back to its original.
        Plugin.S.EnemyGlobalPct["Rampant"] = 200;
        Host.Round.LoadNewLevel(2, v);
        Assert.Equal(new[] { 100, 30, 20, 40 }, new[] { v.Enemies[0].rarity, v.Enemies[1].rarity, v.OutsideEnemies[0].rarity, v.DaytimeEnemies[0].rarity });
        Assert.Equal((3f, 4), (v.OutsideEnemies[0].enemyType.PowerLevel, v.Enemies[0].enemyType.MaxCount));
        Assert.Equal((4, 6, 8), (v.maxEnemyPowerCount, v.maxOutsideEnemyPowerCount, v.maxDaytimeEnemyPowerCount));

        // pas l'hôte : rien ne change
        GameNetworkManager.Instance.isHostingGame = false;
        // Not hosting: 0 % would have given 0, but the rarity stays 100.
        Plugin.S.EnemyGlobalPct["Rampant"] = 0;
        Host.Round.LoadNewLevel(3, v);
        Assert.Equal(100, v.Enemies[0].rarity);
    }

    [Fact]
    public void OriginalRarity_FollowsAWeightThatSomethingElseChanged()
    {
        SpawnableEnemyWithRarity bird = host.Orcus.DaytimeEnemies[0];
        Plugin.S.EnemyGlobalPct["Oiseau"] = 0;
        Host.Round.LoadNewLevel(1, host.Orcus);
        Assert.Equal((0, 25), (bird.rarity, Plugin.OriginalRarity(bird)));
        // Another mod writes a value the plug-in did not set. OriginalRarity adopts 30 as the new
        // original, so 50 % then gives 15.
        bird.rarity = 30;
        Assert.Equal(30, Plugin.OriginalRarity(bird));
        Plugin.S.EnemyGlobalPct["Oiseau"] = 50;
        Host.Round.LoadNewLevel(2, host.Orcus);
        Assert.Equal(15, bird.rarity);
        // Puts the shared level's weight back to its original 25 for later tests.
        bird.rarity = 25;
    }

    [Fact]
    public void InteriorDraw_WeighsByPlanetGlobalAndWeatherAddsAndDisables()
    {
        var s = Plugin.S;
        // Usine gets 100 × 50 % × 150 % = 75, so Vesta's weather applies the Rainy percentage and
        // not the None one at 0. Manoir's 40 becomes 60, and Mine, absent from Vesta's list, is
        // added with 30.
        s.InteriorGlobalPct["Usine"] = 50;
        s.InteriorWeatherPct["Usine|Rainy"] = 150;
        s.InteriorWeatherPct["Usine|None"] = 0;
        s.InteriorWeight["Manoir|Vesta"] = 60;
        s.InteriorWeight["Mine|Vesta"] = 30;
        Assert.Equal(new Dictionary<string, int> { ["Usine"] = 75, ["Manoir"] = 60, ["Mine"] = 30 }, Draw(host.Vesta));
        s.Disabled.Add("Manoir|Vesta");
        // A disabled interior stays in the list at 0 instead of being removed.
        Assert.Equal(0, Draw(host.Vesta)["Manoir"]);

        // tout à 0 : la liste de LethalLevelLoader telle quelle
        s.Disabled.Add("Usine|*");
        // Mine, which only the settings had added, is gone again.
        s.Disabled.Add("Mine|Vesta");
        Assert.Equal(new Dictionary<string, int> { ["Usine"] = 100, ["Manoir"] = 40 }, Draw(host.Vesta));
    }

    [Fact]
    public void AverageColor_WeighsMeshRenderersBySizeAndMultipliesTheirTextures()
    {
        var halfBlack = new Texture2D(2, 2);
        halfBlack.SetPixels(new[] { Color.black, Color.white, Color.black, Color.white });
        var red = new Material { color = new Color(0f, 1f, 0f) };
        red.SetColor("_BaseColor", new Color(1f, 0f, 0f));
        var grey = new Material { mainTexture = new Texture2D(2, 2) };
        grey.SetTexture("_BaseColorMap", halfBlack);
        var prefab = new GameObject("modèle");
        void Part(Renderer r, Vector3 size, Material m) { r.bounds = new Bounds(new Vector3(0f, 0f, 0f), size); r.sharedMaterials = new[] { m }; }
        Part(prefab.AddComponent<MeshRenderer>(), new Vector3(1f, 2f, 2f), red);
        Part(prefab.AddComponent<SkinnedMeshRenderer>(), new Vector3(0f, 0f, 0f), grey);
        Part(prefab.AddComponent<Renderer>(), new Vector3(9f, 9f, 9f), new Material { color = new Color(0f, 0f, 1f) });

        // The expected values fit a weight per renderer of the squared bounds size plus 0.01. That
        // is 9.01 for the 1×2×2 part, pure red taken from _BaseColor rather than color, and 0.01
        // for the empty part, whose half-black map averages 0.5. So r = (9.01 + 0.005) / 9.02, and
        // the blue plain Renderer is not counted.
        Color c = Icons.AverageColor(prefab).Value;
        Assert.Equal((9.01f + 0.005f) / 9.02f, c.r, 4);
        Assert.Equal(0.005f / 9.02f, c.g, 4);
        Assert.Equal(0.005f / 9.02f, c.b, 4);
    }

    [Fact]
    public void AverageColor_IsNullWithoutAnyMaterial()
    {
        var prefab = new GameObject("modèle");
        // A renderer whose only material slot is null gives null, as does a null prefab.
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { null };
        Assert.Null(Icons.AverageColor(prefab));
        Assert.Null(Icons.AverageColor(null));
    }
}
