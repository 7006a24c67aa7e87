// Small working replacement for LethalLevelLoader, the mod that keeps the levels and their
// interiors: the content lists that the game's part fills, and the list of interiors that may be
// drawn on a level.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LethalLevelLoader;

public class ExtendedLevel
{
    public SelectableLevel SelectableLevel;
}

public class ExtendedDungeonFlow
{
    public string DungeonName;
    // the interior's weight per planet name, set by the game's part
    public Dictionary<string, int> PlanetWeights = new();
}

public class ExtendedDungeonFlowWithRarity
{
    public ExtendedDungeonFlow extendedDungeonFlow;
    public int rarity;

    public ExtendedDungeonFlowWithRarity(ExtendedDungeonFlow extendedDungeonFlow, int rarity)
    {
        this.extendedDungeonFlow = extendedDungeonFlow;
        this.rarity = rarity;
    }
}

public static class PatchedContent
{
    public static List<ExtendedLevel> ExtendedLevels { get; } = new();
    public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new();
}

public static class DungeonManager
{
    // a new list of new entries on every call: each interior with a positive weight for the planet
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<ExtendedDungeonFlowWithRarity> GetValidExtendedDungeonFlows(ExtendedLevel extendedLevel, bool debugResults)
    {
        string planet = extendedLevel.SelectableLevel.PlanetName;
        return PatchedContent.ExtendedDungeonFlows
            .Where(f => f.PlanetWeights.TryGetValue(planet, out int w) && w > 0)
            .Select(f => new ExtendedDungeonFlowWithRarity(f, f.PlanetWeights[planet])).ToList();
    }
}
