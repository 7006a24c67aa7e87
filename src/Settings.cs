using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpawnPanel
{
    // mémorisation par planète (les valeurs d'origine du jeu, le fichier peut servir de base à éditer)
    internal class PlanetInfo
    {
        public Dictionary<string, int>[] Enemies = { new(), new(), new() };
        public Dictionary<string, int> Interiors = new();
        public int[] Budget = new int[3];
    }

    internal class EnemyInfo
    {
        public float Power;
        public int MaxCount;
        public string Color;
    }

    // tout ce qui vit dans SpawnPanel.json (copié dans SpawnPanel.json.bak s'il est illisible)
    internal class Settings
    {
        public bool ButtonFolded;
        // clé de planète désignant toutes les planètes
        public const string AllPlanets = "*";

        private static string FilePath => System.IO.Path.Combine(Paths.ConfigPath, "SpawnPanel.json");

        public static Settings Load()
        {
            try
            {
                // A missing file, or JSON that reads as null, falls back to default settings.
                if (System.IO.File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<Settings>(System.IO.File.ReadAllText(FilePath)) ?? new Settings();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("SpawnPanel.json illisible (" + e.Message + "), copie dans SpawnPanel.json.bak");
                // Overwrites any earlier .bak; the unreadable file stays in place and is replaced
                // on the next Save.
                System.IO.File.Copy(FilePath, FilePath + ".bak", true);
            }
            return new Settings();
        }

        public void Save()
            => System.IO.File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));

        // pourcentage de la clé, 100 par défaut
        public static int Pct(Dictionary<string, int> d, string key)
            => d.TryGetValue(key, out int p) ? p : 100;

        public static readonly string[] ListNames = { "Intérieur", "Extérieur (nuit)", "Extérieur (jour)" };
        public static readonly string[] BudgetNames = { "Budget intérieur", "Budget extérieur", "Budget jour" };

        public Dictionary<string, int> EnemyGlobalPct = new();       // monstre => %
        public Dictionary<string, int> EnemyWeight = new();          // "monstre|planète" => poids
        public Dictionary<string, float> EnemyPower = new();          // "monstre|planète" ou "monstre|*" => puissance
        public Dictionary<string, int> EnemyMaxCount = new();         // "monstre|planète" ou "monstre|*" => max sur la carte
        /// <summary>
        /// The index after the bar is the same 0..2 position as in ListNames and BudgetNames.
        /// </summary>
        public Dictionary<string, int> PlanetBudget = new();          // "planète|0..2" => budgets intérieur/extérieur/jour
        public Dictionary<string, int> InteriorGlobalPct = new();    // intérieur => %
        public Dictionary<string, int> InteriorWeight = new();       // "intérieur|planète" => poids
        public Dictionary<string, int> InteriorWeatherPct = new();   // "intérieur|météo" => %
        public SortedSet<string> Disabled = new();                   // "intérieur|planète" ou "monstre|planète", planète "*" = toutes

        /// <summary>
        /// Sorted collections keep the file order stable from one save to the next.
        /// </summary>
        public SortedDictionary<string, PlanetInfo> Planets = new(); // éditeur hors partie
        public SortedDictionary<string, EnemyInfo> Enemies = new();  // éditeur hors partie
        public SortedSet<string> Interiors = new();                  // idem
    }
}
