// The host's part: plays the game and BepInEx around the plug-in, on the stand-ins of stubs/.
// With --spawnpanel-screenshot DIR the plug-in writes its captures in DIR and quits; without it,
// a hosted round lands on a planet and prints what the plug-in applied there.
using System;
using System.Linq;
using LethalLevelLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SpawnPanel.Example;

public static class Program
{
    /// <summary>
    /// Returns the exit code: after a hosted round, 0; in screenshot mode, 0 only if the plug-in
    /// called Application.Quit within 3000 frames, otherwise 1.
    /// </summary>
    public static int Main(string[] args)
    {
        // Build registers the planets and interiors in PatchedContent and makes the enemy prefabs,
        // so they exist before the plug-in's first frame. Only the first planet, Vesta, is landed
        // on.
        SelectableLevel level = DemoWorld.Build()[0];
        // BepInEx charge le plug-in
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // scène d'init, puis menu principal
        var init = new GameObject("InitScene");
        init.AddComponent<PreInitSceneScript>();
        init.AddComponent<MenuManager>().isInitScene = true;
        Run(10);
        // Destroy removes the init object and its components from Object.all, so later frames stop
        // calling their Update and OnGUI.
        Object.Destroy(init);
        var menu = new GameObject("MainMenu");
        menu.AddComponent<MenuManager>();
        Run(10);
        // The flag must appear as its own argument; the folder after it is not read here.
        if (args.Contains("--spawnpanel-screenshot"))
        {
            // the plug-in's own coroutine takes the captures, then quits
            for (int i = 0; i < 3000 && !Application.Quitting; i++) EngineLoop.Frame();
            return Application.Quitting ? 0 : 1;
        }

        // partie hébergée, atterrissage sur la première planète
        Object.Destroy(menu);
        // Awake already ran inside AddComponent and set GameNetworkManager.Instance; the hosting
        // flag is set right after, before any Start runs.
        new GameObject("NetworkManager").AddComponent<GameNetworkManager>().isHostingGame = true;
        new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        var round = new GameObject("RoundManager").AddComponent<RoundManager>();
        // One frame runs Start on the new components before the level is loaded.
        Run(1);
        // The call goes through LoadNewLevel, the method the plug-in patches, so the lists and
        // budgets printed below show whatever the plug-in changed on this level.
        round.LoadNewLevel(42, level);

        Console.WriteLine($"{level.PlanetName} (météo {level.currentWeather})");
        string[] listNames = { "Intérieur", "Extérieur (nuit)", "Extérieur (jour)" };
        var lists = new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies };
        int[] budgets = { level.maxEnemyPowerCount, level.maxOutsideEnemyPowerCount, level.maxDaytimeEnemyPowerCount };
        for (int i = 0; i < 3; i++)
        {
            Console.WriteLine($"{listNames[i]} : budget {budgets[i]}");
            foreach (SpawnableEnemyWithRarity e in lists[i])
                Console.WriteLine($"  {e.enemyType.enemyName} : poids {e.rarity}, puissance {e.enemyType.PowerLevel}, max {e.enemyType.MaxCount}");
        }
        Console.WriteLine("Intérieurs :");
        // First throws if no ExtendedLevel wraps the level; DemoWorld.Level registers one for each
        // planet it builds.
        ExtendedLevel extended = PatchedContent.ExtendedLevels.First(x => x.SelectableLevel == level);
        foreach (ExtendedDungeonFlowWithRarity r in DungeonManager.GetValidExtendedDungeonFlows(extended, false))
            Console.WriteLine($"  {r.extendedDungeonFlow.DungeonName} : poids {r.rarity}");
        return 0;
    }

    private static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) EngineLoop.Frame();
    }
}

// Le petit monde du jeu : planètes, monstres avec leur modèle coloré, intérieurs de LethalLevelLoader.
public static class DemoWorld
{
    /// <summary>
    /// Build adds to the shared static lists of PatchedContent, so a second call would register
    /// every planet and interior twice.
    /// </summary>
    public static SelectableLevel[] Build()
    {
        EnemyType crawler = Enemy("Rampant", 1f, 4, new Color(0.8f, 0.2f, 0.2f));
        EnemyType hoarder = Enemy("Glaneur", 1f, 3, new Color(0.9f, 0.8f, 0.1f));
        EnemyType giant = Enemy("Géant", 3f, 2, new Color(0.3f, 0.3f, 0.9f));
        EnemyType bird = Enemy("Oiseau", 0.5f, 6, new Color(0.2f, 0.8f, 0.3f));
        SelectableLevel[] levels =
        {
            Level("Vesta", LevelWeatherType.Rainy, new[] { 4, 6, 8 },
                new[] { (crawler, 50), (hoarder, 30) }, new[] { (giant, 20) }, new[] { (bird, 40) }),
            Level("Orcus", LevelWeatherType.None, new[] { 3, 5, 7 },
                new[] { (hoarder, 60) }, new[] { (giant, 10) }, new[] { (bird, 25) }),
        };
        // Weights are per planet name: Vesta draws from Usine 100 and Manoir 40, Orcus from Usine
        // 50 and Mine 80.
        Interior("Usine", ("Vesta", 100), ("Orcus", 50));
        Interior("Manoir", ("Vesta", 40));
        Interior("Mine", ("Orcus", 80));
        return levels;
    }

    private static EnemyType Enemy(string name, float power, int maxCount, Color color)
    {
        var prefab = new GameObject(name);
        var renderer = prefab.AddComponent<MeshRenderer>();
        renderer.bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(1f, 2f, 1f));
        renderer.sharedMaterials = new[] { new Material { color = color } };
        return new EnemyType { enemyName = name, PowerLevel = power, MaxCount = maxCount, enemyPrefab = prefab };
    }

    /// <summary>
    /// budgets and lists are taken in the order interior, outside at night, outside by day; fewer
    /// than three of either throws IndexOutOfRangeException.
    /// </summary>
    private static SelectableLevel Level(string planet, LevelWeatherType weather, int[] budgets,
        params (EnemyType type, int rarity)[][] lists)
    {
        var level = new SelectableLevel
        {
            PlanetName = planet, currentWeather = weather, maxEnemyPowerCount = budgets[0],
            maxOutsideEnemyPowerCount = budgets[1], maxDaytimeEnemyPowerCount = budgets[2],
        };
        var targets = new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies };
        for (int i = 0; i < 3; i++)
            targets[i].AddRange(lists[i].Select(e => new SpawnableEnemyWithRarity { enemyType = e.type, rarity = e.rarity }));
        PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = level });
        return level;
    }

    /// <summary>
    /// ToDictionary throws if the same planet is named twice for one interior.
    /// </summary>
    private static void Interior(string name, params (string planet, int weight)[] weights)
        => PatchedContent.ExtendedDungeonFlows.Add(new ExtendedDungeonFlow
        {
            DungeonName = name, PlanetWeights = weights.ToDictionary(w => w.planet, w => w.weight),
        });
}
