using System.IO;
using System.Linq;
using BepInEx;
using SpawnPanel.Example;
using UnityEngine;
using Xunit;

namespace SpawnPanel.Tests;

// Harmony's patches are process-wide: the plug-in is loaded once, as BepInEx loads it, into the
// example's world, and every test runs in this one collection, one after the other.
[CollectionDefinition("plug-in")]
public class PluginCollection : ICollectionFixture<Host> { }

public sealed class Host
{
    public readonly SelectableLevel Vesta, Orcus;
    internal readonly Settings Loaded;

    public Host()
    {
        // le fichier d'une partie précédente
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "SpawnPanel.json"),
            "{ \"EnemyGlobalPct\": { \"Rampant\": 150 }, \"Disabled\": [ \"Mine|*\" ] }");
        SelectableLevel[] levels = DemoWorld.Build();
        (Vesta, Orcus) = (levels[0], levels[1]);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Loaded = Plugin.S;
        new GameObject("NetworkManager").AddComponent<GameNetworkManager>();
    }

    internal static RoundManager Round => Resources.FindObjectsOfTypeAll<RoundManager>().FirstOrDefault()
        ?? new GameObject("RoundManager").AddComponent<RoundManager>();
}
