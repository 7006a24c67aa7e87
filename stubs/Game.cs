// Stand-in for the game's own classes (global namespace), as src/ names them: levels and their
// enemies, the round, the network manager and the menus. Not the game; its part is played by the
// host (example/ or a test).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new(), DaytimeEnemies = new();
    public int maxEnemyPowerCount, maxOutsideEnemyPowerCount, maxDaytimeEnemyPowerCount;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public float PowerLevel;
    public int MaxCount;
    public GameObject enemyPrefab;
}

public class RoundManager : MonoBehaviour
{
    public SelectableLevel currentLevel;

    // patched by the plug-in
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel) => currentLevel = newLevel;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public bool isHostingGame;

    private void Awake() => Instance = this;
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;

    private void Start() { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    private void Start() { }
}

public class PreInitSceneScript : MonoBehaviour
{
    // the launch mode chosen (online or LAN), null until chosen
    public bool? launchedOnline;

    private void Start() { }

    public void ChooseLaunchOption(bool online) => launchedOnline = online;
}
