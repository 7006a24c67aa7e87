/*
 * A BepInEx plugin that, when hosting, rewrites enemy spawn weights, enemy power and max counts,
 * and level power budgets at each level load, and reweights the interior list that
 * LethalLevelLoader draws from. Awake loads the settings, applies every Harmony patch in the
 * assembly and creates a persistent UI object. At each level load the prefix first records the
 * catalog's original values into the settings, then applies the configured values and saves. Three
 * dictionaries hold the values from before any change, so repeated loads start from the originals
 * instead of compounding. RememberCatalog sets the InteriorPatch bypass flag so the catalog sees
 * interior rarities without this mod's changes.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLevelLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpawnPanel
{
    [BepInPlugin("pelrozo.spawnpanel", "SpawnPanel", "0.3.0")]
    [BepInDependency("imabatby.lethallevelloader")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static Settings S;

        // valeurs d'origine (snapshot avant la première application sur chaque objet)
        private static readonly Dictionary<SpawnableEnemyWithRarity, (int orig, int applied)> rarities = new();
        /// <summary>
        /// Keyed by enemy type; once an entry exists, OriginalStats returns it, so later loads
        /// never take already-overwritten stats as originals.
        /// </summary>
        private static readonly Dictionary<EnemyType, (float power, int maxCount)> stats = new();
        /// <summary>
        /// Holds the inside, outside and daytime budgets in that order, first recorded per level
        /// and reused on each later load.
        /// </summary>
        private static readonly Dictionary<SelectableLevel, int[]> budgets = new();

        internal static string Folder;

        private void Awake()
        {
            Log = Logger;
            // Directory that contains the plugin's own assembly.
            Folder = System.IO.Path.GetDirectoryName(Info.Location);
            S = Settings.Load();
            // Registers every class marked with HarmonyPatch in this assembly, including the
            // patches below.
            new Harmony("pelrozo.spawnpanel").PatchAll(typeof(Plugin).Assembly);
            // HideAndDontSave plus DontDestroyOnLoad keep the UI host alive across scene changes
            // and out of the hierarchy and scene saving.
            var go = new GameObject("SpawnPanelUI") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<PanelUI>();
            Log.LogInfo("SpawnPanel chargé");
        }

        /// <summary>
        /// Index 0 is inside, 1 is outside (night), 2 is daytime, matching Settings.ListNames and
        /// the budget indices; entries can be null lists.
        /// </summary>
        internal static List<SpawnableEnemyWithRarity>[] ListsOf(SelectableLevel level)
            => new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies };

        internal static IEnumerable<SpawnableEnemyWithRarity> EnemiesOf(SelectableLevel level)
            => ListsOf(level).Where(l => l != null).SelectMany(l => l)
                             .Where(e => e != null && e.enemyType != null);

        // retient les valeurs d'origine de chaque planète (avant toute application)
        internal static void RememberCatalog()
        {
            foreach (SelectableLevel level in Resources.FindObjectsOfTypeAll<SelectableLevel>())
            {
                // Levels without a planet name are skipped because the name is the settings key.
                if (string.IsNullOrEmpty(level.PlanetName)) continue;
                PlanetInfo info = new PlanetInfo();
                var lists = ListsOf(level);
                for (int i = 0; i < 3; i++)
                    foreach (var e in lists[i] ?? new List<SpawnableEnemyWithRarity>())
                    {
                        if (e == null || e.enemyType == null) continue;
                        // If an enemy name repeats within one list, the last entry's rarity is the
                        // one kept.
                        info.Enemies[i][e.enemyType.enemyName] = OriginalRarity(e);
                        RememberEnemy(e.enemyType);
                    }
                info.Budget = OriginalBudget(level);
                ExtendedLevel ext = PatchedContent.ExtendedLevels.FirstOrDefault(x => x.SelectableLevel == level);
                if (ext != null)
                {
                    // les poids que LethalLevelLoader connaît, tels qu'il a appliqué ses propres
                    // réglages, sans nos "0" (sinon une fois masqué,
                    // le même intérieur remasqué il reste masqué)
                    InteriorPatch.bypass = true;
                    // The finally block clears the flag even if LethalLevelLoader throws;
                    // otherwise every later interior draw would skip the postfix.
                    try
                    {
                        foreach (var r in DungeonManager.GetValidExtendedDungeonFlows(ext, false))
                            info.Interiors[r.extendedDungeonFlow.DungeonName] = r.rarity;
                    }
                    finally { InteriorPatch.bypass = false; }
                }
                else if (S.Planets.TryGetValue(level.PlanetName, out PlanetInfo prev))
                {
                    // cible d'un réglage par planète (signature manquante) : les poids d'origine du
                    // fichier, jamais les valeurs dégradées par une application passée
                    info.Interiors = prev.Interiors;
                }
                // The planet entry is rebuilt and replaced on every call.
                S.Planets[level.PlanetName] = info;
            }
            foreach (ExtendedDungeonFlow f in PatchedContent.ExtendedDungeonFlows)
            {
                // A set, so dungeons already listed are not duplicated.
                S.Interiors.Add(f.DungeonName);
            }
        }

        private static void RememberEnemy(EnemyType t)
        {
            var (power, maxCount) = OriginalStats(t);
            S.Enemies.TryGetValue(t.enemyName, out EnemyInfo prev);
            string color = prev?.Color;
            // A missing colour or exactly #808080 is recomputed; when no colour can be read yet,
            // an empty string is stored so the next call tries again.
            if (string.IsNullOrEmpty(color) || color == "#808080")
            {
                Color? c = Icons.AverageColor(t.enemyPrefab); // null si le modèle n'est pas encore en scène
                color = c.HasValue ? "#" + ColorUtility.ToHtmlStringRGB(c.Value) : "";
                if (!c.HasValue) Log.LogDebug($"Couleur de {t.enemyName} pas encore disponible "
                                              + $"(modèle {(t.enemyPrefab == null ? "non chargé" : "sans rendu")})");
            }
            S.Enemies[t.enemyName] = new EnemyInfo { Power = power, MaxCount = maxCount, Color = color };
        }

        /// <summary>
        /// The stored original counts only while the live rarity still equals what Apply last
        /// wrote. Example: original 40, applied 0, live 0 gives 40; if something else has since set
        /// 25, 25 is taken as the new original.
        /// </summary>
        internal static int OriginalRarity(SpawnableEnemyWithRarity e)
            => rarities.TryGetValue(e, out var r) && r.applied == e.rarity ? r.orig : e.rarity;
        internal static (float power, int maxCount) OriginalStats(EnemyType t)
            => stats.TryGetValue(t, out var s) ? s : (t.PowerLevel, t.MaxCount);
        internal static int[] OriginalBudget(SelectableLevel l)
            => budgets.TryGetValue(l, out var b) ? b : new[] { l.maxEnemyPowerCount, l.maxOutsideEnemyPowerCount, l.maxDaytimeEnemyPowerCount };

        // "0" = masqué (rarity 0 : jamais tiré), sinon l'entrée de la planète, sinon l'origine
        // poids × pourcentage global du monstre
        internal static int FinalEnemyWeight(string enemy, string planet, int orig)
        {
            // A rule for this planet or for every planet ("*") hides the enemy completely.
            if (S.Disabled.Contains(enemy + "|" + planet) || S.Disabled.Contains(enemy + "|" + Settings.AllPlanets)) return 0;
            int weight = S.EnemyWeight.TryGetValue(enemy + "|" + planet, out int w) ? w : orig;
            // Example: planet weight 40 with a global 150% gives 60; with no entries the original
            // weight times 100% is returned unchanged.
            return Mathf.RoundToInt(weight * Settings.Pct(S.EnemyGlobalPct, enemy) / 100f);
        }

        // planète, sinon le "*" global, sinon valeur d'origine : puissance/max des monstres
        internal static T PlanetOrGlobal<T>(Dictionary<string, T> d, string enemy, string planet, T orig)
            => d.TryGetValue(enemy + "|" + planet, out T v) || d.TryGetValue(enemy + "|" + Settings.AllPlanets, out v) ? v : orig;

        // masqué, sinon poids (planète, sinon origine) × global × météo
        internal static int FinalInteriorWeight(string interior, string planet, string weather, int orig)
        {
            if (S.Disabled.Contains(interior + "|" + planet) || S.Disabled.Contains(interior + "|" + Settings.AllPlanets)) return 0;
            // Example: weight 30, global 50% and 200% for the current weather give 30 × 0.5 × 2 =
            // 30.
            int weight = S.InteriorWeight.TryGetValue(interior + "|" + planet, out int w) ? w : orig;
            return Mathf.RoundToInt(weight * Settings.Pct(S.InteriorGlobalPct, interior) / 100f
                                    * Settings.Pct(S.InteriorWeatherPct, interior + "|" + weather) / 100f);
        }

        // applique, à chaque chargement d'une planète, poids, stats et budgets des monstres
        internal static void Apply(SelectableLevel level)
        {
            string planet = level.PlanetName;
            foreach (var e in EnemiesOf(level))
            {
                int orig = OriginalRarity(e);
                e.rarity = FinalEnemyWeight(e.enemyType.enemyName, planet, orig);
                // Records original and written value so the next load can tell whether the rarity
                // is still the one set here.
                rarities[e] = (orig, e.rarity);
                EnemyType t = e.enemyType;
                var (power, maxCount) = OriginalStats(t);
                // The same enemy type can appear in several lists or planets; storing the value
                // returned by OriginalStats keeps the first original rather than a modified one.
                stats[t] = (power, maxCount);
                t.PowerLevel = PlanetOrGlobal(S.EnemyPower, t.enemyName, planet, power);
                t.MaxCount = PlanetOrGlobal(S.EnemyMaxCount, t.enemyName, planet, maxCount);
            }
            int[] origBudget = OriginalBudget(level);
            // Budget keys are "planet|0", "planet|1", "planet|2"; a missing key keeps the
            // original.
            int Budget(int i) => S.PlanetBudget.TryGetValue(planet + "|" + i, out int b) ? b : origBudget[i];
            budgets[level] = origBudget;
            level.maxEnemyPowerCount = Budget(0);
            level.maxOutsideEnemyPowerCount = Budget(1);
            level.maxDaytimeEnemyPowerCount = Budget(2);
        }
    }

    // applique les réglages au chargement de chaque planète (hôte seulement)
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
    internal static class LoadNewLevelPatch
    {
        /// <summary>
        /// Runs after the other prefixes on LoadNewLevel.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(SelectableLevel newLevel)
        {
            // Clients and null levels are left untouched; only the host changes spawn data.
            if (!GameNetworkManager.Instance.isHostingGame || newLevel == null) return;
            // Capture must precede Apply, and relies on the stored originals so it records game
            // values, not applied ones; Save then persists the refreshed catalog.
            Plugin.RememberCatalog();
            Plugin.Apply(newLevel);
            Plugin.S.Save();
            Plugin.Log.LogInfo("Réglages des monstres appliqués sur " + newLevel.PlanetName);
        }
    }

    // applique les poids d'intérieur à la liste que LethalLevelLoader tire sur la planète
    [HarmonyPatch(typeof(DungeonManager), "GetValidExtendedDungeonFlows")]
    internal static class InteriorPatch
    {
        // dans RememberCatalog : les rarities à l'état pur, sans nos 0
        internal static bool bypass;

        // en dernier, après EqualInteriors
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("TheFixer.EqualInteriors")]
        private static void Postfix(ExtendedLevel extendedLevel, ref List<ExtendedDungeonFlowWithRarity> __result)
        {
            SelectableLevel level = extendedLevel?.SelectableLevel;
            // During catalog capture the list is returned exactly as LethalLevelLoader built it.
            if (bypass || level == null || __result == null) return;
            string planet = level.PlanetName;
            // The enum name forms the "interior|weather" key of InteriorWeatherPct.
            string weather = level.currentWeather.ToString();
            // Works on a new list, so the added entries are not put into the list that was
            // returned; the entry objects themselves are shared.
            var result = __result.ToList();
            // intérieur avec un poids sur la planète mais absent de la liste : on l'ajoute à 0
            foreach (ExtendedDungeonFlow flow in PatchedContent.ExtendedDungeonFlows)
            {
                // Only interiors with a positive weight set for this specific planet are added
                // when absent.
                if (!Plugin.S.InteriorWeight.TryGetValue(flow.DungeonName + "|" + planet, out int w) || w <= 0) continue;
                if (!result.Any(r => r.extendedDungeonFlow == flow))
                    result.Add(new ExtendedDungeonFlowWithRarity(flow, 0));
            }
            // All final weights are computed before any are written, so the sum check can reject
            // the whole set.
            var final = result.Select(r => Plugin.FinalInteriorWeight(r.extendedDungeonFlow.DungeonName, planet, weather, r.rarity)).ToList();
            // If every weight would be zero the original result is kept, leaving the draw
            // something to pick.
            if (final.Sum() <= 0)
            {
                Plugin.Log.LogWarning(planet + " (" + weather + ") : tous les intérieurs à 0, réglages ignorés");
                return;
            }
            // Writes the new weights onto the entries by index, since final follows the order of
            // result.
            for (int i = 0; i < result.Count; i++) result[i].rarity = final[i];
            __result = result;
        }
    }
}
