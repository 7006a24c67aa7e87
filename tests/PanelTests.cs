/*
 * Every step runs frames of EngineLoop, some carrying a mouse-down or key-down event, and finds
 * controls by the text and rectangles recorded in EngineLoop.Drawn. A test opens the panel from
 * its menu button, moves through tabs, planet rows, switches, chevrons and number fields, and
 * checks what lands in Plugin.S, the file and the drawn labels. Percentages shown are traced from
 * the example world's originals, such as Vesta's inside weights 50 and 30 and interiors 100 and
 * 40.
 */
using System.IO;
using System.Linq;
using BepInEx;
using SkiaSharp;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace SpawnPanel.Tests;

// The panel driven as a player would: frames of the engine stand-in with mouse and key events,
// read back from what its controls drew.
[Collection("plug-in")]
public class PanelTests
{
    private static string FilePath => Path.Combine(Paths.ConfigPath, "SpawnPanel.json");
    private static Settings S => Plugin.S;

    /// <summary>
    /// xUnit makes a new instance for each test, so each one starts with empty settings, as host.
    /// </summary>
    public PanelTests()
    {
        Plugin.S = new Settings();
        GameNetworkManager.Instance.isHostingGame = true;
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Frame();
    }

    /// <summary>
    /// Both compare exact text. Find takes the rectangle of the first match and throws when nothing
    /// with that text was drawn.
    /// </summary>
    private static bool Shows(string text) => EngineLoop.Drawn.Any(d => d.text == text);
    private static Rect Find(string text) => EngineLoop.Drawn.First(d => d.text == text).rect;
    /// <summary>
    /// A click is one frame carrying a mouse-down at the centre of the rectangle.
    /// </summary>
    private static void Click(Rect r) => EngineLoop.Frame(new Event { type = EventType.MouseDown, mousePosition = r.center });
    private static void Click(string text) => Click(Find(text));

    // the first control of that kind drawn after each of the labels in turn
    private static Rect After(string kind, params string[] labels)
    {
        var drawn = EngineLoop.Drawn.AsEnumerable();
        // SkipWhile keeps the matching label, so each label is searched only after the previous
        // one. After("TextField", "RAMPANT", "PUISSANCE") thus gives the power field inside
        // Rampant's open row.
        foreach (string label in labels) drawn = drawn.SkipWhile(d => d.text != label);
        return drawn.First(d => d.kind == kind).rect;
    }

    // the invisible button on the row of that label: the switch is 100 wide, the chevron 60
    private static Rect InRow(string label, float width)
        => EngineLoop.Drawn.First(d => d.kind == "Button" && d.text == null && d.rect.y == Find(label).y && d.rect.width == width).rect;

    /// <summary>
    /// The click gives the field focus, then each character takes one frame. "\b" erases, so
    /// "\b\b\b250" removes the three digits of 100 and types 250.
    /// </summary>
    private static void Type(Rect field, string keys)
    {
        Click(field);
        foreach (char c in keys) EngineLoop.Frame(new Event { type = EventType.KeyDown, character = c });
    }

    private static void OpenPanel()
    {
        // The button only appears with a main menu that is not the init scene, and ten frames let
        // it appear before the click.
        if (PanelUI.mainMenu == null || PanelUI.mainMenu.isInitScene) new GameObject("MainMenu").AddComponent<MenuManager>();
        Frames(10);
        Click("PANNEAU DE SPAWNS");
    }

    /// <summary>
    /// The close control is the first button drawn 100 by 100.
    /// </summary>
    private static void ClosePanel() => Click(EngineLoop.Drawn.First(d => d.kind == "Button" && d.rect.width == 100 && d.rect.height == 100).rect);

    // la rangée d'une planète, ou du réglage global, dans la vue des planètes
    private static void Pick(string row)
    {
        // Goes to the planets view, then clicks the chevron of the row to open that planet's view.
        Click("PLANÈTES");
        Click(InRow(row, 60));
    }

    [Fact]
    public void OpenButton_ShowsOnTheMenuAndInTheOpenPauseMenuFoldsAndOpens()
    {
        var init = new GameObject("InitScene");
        init.AddComponent<MenuManager>().isInitScene = true;
        // An init-scene menu shows no button. Clicking ">" folds it and the folded state is
        // already in the file, and the button stays hidden until "<" is clicked.
        Frames(2);
        Assert.False(Shows("PANNEAU DE SPAWNS"));
        Object.Destroy(init);
        new GameObject("MainMenu").AddComponent<MenuManager>();
        Frames(10);
        Click(">");
        Assert.True(Settings.Load().ButtonFolded);
        Frames(10);
        Assert.False(Shows("PANNEAU DE SPAWNS"));
        Click("<");
        Frames(10);
        Click("PANNEAU DE SPAWNS");
        Assert.True(Shows("ENREGISTRER"));
        ClosePanel();

        var quick = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        try
        {
            // A pause menu that exists but is closed shows no button.
            Frames(1);
            Assert.False(Shows("PANNEAU DE SPAWNS"));
            quick.isMenuOpen = true;
            Frames(1);
            Assert.True(Shows("PANNEAU DE SPAWNS"));
        }
        finally { Object.Destroy(quick.gameObject); }
    }

    [Fact]
    public void PanelFrame_PausesTheEventSystemSavesResetsItsViewAndCloses()
    {
        var events = new GameObject("EventSystem").AddComponent<EventSystem>();
        EventSystem.current = events;
        try
        {
            OpenPanel();
            // Opening disables the current EventSystem and takes the catalog, hence the planets
            // Orcus and Vesta.
            Assert.False(events.enabled);
            Assert.Equal(new[] { "Orcus", "Vesta" }, S.Planets.Keys);
            File.Delete(FilePath);
            Click("ENREGISTRER");
            Assert.True(File.Exists(FilePath));

            S.EnemyWeight["Rampant|Vesta"] = 3;
            S.PlanetBudget["Vesta|0"] = 2;
            S.InteriorGlobalPct["Usine"] = 20;
            S.Disabled.UnionWith(new[] { "Rampant|*", "Usine|Vesta" });
            Click("MONSTRES");
            // On MONSTRES, reset clears enemy weights, budgets and the disabled Rampant|*, but
            // keeps Usine|Vesta and Usine's 20 %. On INTÉRIEURS it clears the interior entries and
            // keeps Rampant|*.
            Click("RÉINITIALISER");
            Assert.Empty(S.EnemyWeight);
            Assert.Empty(S.PlanetBudget);
            Assert.Equal(new[] { "Usine|Vesta" }, S.Disabled);
            Assert.Equal(20, S.InteriorGlobalPct["Usine"]);
            S.Disabled.Add("Rampant|*");
            Click("INTÉRIEURS");
            Click("RÉINITIALISER");
            Assert.Empty(S.InteriorGlobalPct);
            Assert.Equal(new[] { "Rampant|*" }, S.Disabled);

            // The file is deleted so that its return shows that closing saves. Closing also
            // re-enables the EventSystem.
            File.Delete(FilePath);
            ClosePanel();
            Assert.False(Shows("ENREGISTRER"));
            Assert.True(events.enabled);
            Assert.True(File.Exists(FilePath));
        }
        finally
        {
            Object.Destroy(events.gameObject);
            EventSystem.current = null;
        }
    }

    [Fact]
    public void PanelFrame_InAGameWarnsANonHostAndClosesWithThePauseMenu()
    {
        GameNetworkManager.Instance.isHostingGame = false;
        var quick = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        quick.isMenuOpen = true;
        try
        {
            Frames(10);
            Click("PANNEAU DE SPAWNS");
            // A non-host still gets the panel, with a warning.
            Assert.True(Shows("TU N'ES PAS L'HÔTE : SANS EFFET"));
            File.Delete(FilePath);
            // Closing the pause menu closes the panel within one frame and saves.
            quick.isMenuOpen = false;
            Frames(1);
            Assert.False(Shows("ENREGISTRER"));
            Assert.True(File.Exists(FilePath));
        }
        finally { Object.Destroy(quick.gameObject); }
    }

    [Fact]
    public void Planets_ShowEachPlanetAndItsChevronShowsItsMonsters()
    {
        OpenPanel();
        Click("PLANÈTES");
        // Vesta's row shows four monsters and budgets 4/6/8, Orcus's row three monsters and 3/5/7.
        Assert.True(Shows("4 MONSTRES POSSIBLES  ·  BUDGET 4 / 6 / 8"));
        Assert.True(Shows("3 MONSTRES POSSIBLES  ·  BUDGET 3 / 5 / 7"));
        Assert.True(Shows("V"));
        Click(InRow("ORCUS", 60));
        Assert.True(Shows("BUDGET INTÉRIEUR"));
        Assert.True(Shows("GLANEUR"));
        Assert.False(Shows("RAMPANT"));
        ClosePanel();
    }

    [Fact]
    public void MonstersGlobal_StoreThePercentTheSwitchAndThePowerForAllPlanets()
    {
        OpenPanel();
        Pick("TOUTES LES PLANÈTES (GLOBAL)");
        Type(After("TextField", "RAMPANT"), "\b\b\b250");
        Assert.Equal(250, S.EnemyGlobalPct["Rampant"]);
        Assert.True(Shows("CHANCE GLOBALE 250 %"));
        // The 100-wide switch adds Rampant|* to Disabled, and the row then says the weight is kept
        // but counts as 0.
        Click(InRow("RAMPANT", 100));
        Assert.Contains("Rampant|*", S.Disabled);
        Assert.True(Shows("DÉSACTIVÉ (POIDS GARDÉ, COMPTE POUR 0)"));
        Click(InRow("RAMPANT", 60));
        // "\b1,5" turns the original power 1 into 1.5, so a comma reads as a decimal separator.
        // The second chevron click below closes the row again.
        Type(After("TextField", "RAMPANT", "PUISSANCE"), "\b1,5");
        Assert.Equal(1.5f, S.EnemyPower["Rampant|*"]);
        // "\b7" turns the max count 4 into 7.
        Type(After("TextField", "RAMPANT", "MAX EN MÊME TEMPS"), "\b7");
        Assert.Equal(7, S.EnemyMaxCount["Rampant|*"]);
        Click(InRow("RAMPANT", 60));
        ClosePanel();
    }

    [Fact]
    public void MonstersPlanet_ShowChancesByFinalWeightAndStoreWeightAndBudget()
    {
        OpenPanel();
        Pick("VESTA");
        // 50 and 30 out of 80 give 62.5 % and 37.5 %, and rows are ordered by final weight.
        Assert.True(Shows("62.5 % DE CHANCE  ·  POIDS DU JEU 50  ·  FINAL 50"));
        Assert.True(Shows("37.5 % DE CHANCE  ·  POIDS DU JEU 30  ·  FINAL 30"));
        Assert.True(Find("RAMPANT").y < Find("GLANEUR").y);
        // Glaneur's weight 30 becomes 90, giving 90 / 140 = 64.3 %, and Glaneur moves above
        // Rampant.
        Type(After("TextField", "GLANEUR"), "\b\b90");
        Assert.Equal(90, S.EnemyWeight["Glaneur|Vesta"]);
        Assert.True(Shows("64.3 % DE CHANCE  ·  POIDS DU JEU 30  ·  FINAL 90"));
        Assert.True(Find("GLANEUR").y < Find("RAMPANT").y);
        // The outside budget 6 becomes 9, stored at index 1.
        Type(After("TextField", "BUDGET EXTÉRIEUR"), "\b9");
        Assert.Equal(9, S.PlanetBudget["Vesta|1"]);
        ClosePanel();
    }

    [Fact]
    public void InteriorsGlobal_StoreThePercentPerWeatherAndTheSwitch()
    {
        OpenPanel();
        Pick("TOUTES LES PLANÈTES (GLOBAL)");
        Click("INTÉRIEURS");
        Type(After("TextField", "USINE"), "\b\b\b50");
        Assert.Equal(50, S.InteriorGlobalPct["Usine"]);
        Click(InRow("USINE", 60));
        // The rain field is stored under Usine|Rainy.
        Type(After("TextField", "USINE", "SI PLUIE %"), "\b\b\b200");
        Assert.Equal(200, S.InteriorWeatherPct["Usine|Rainy"]);
        Click(InRow("USINE", 60));
        Click(InRow("USINE", 100));
        Assert.Contains("Usine|*", S.Disabled);
        ClosePanel();
    }

    [Fact]
    public void InteriorsPlanet_ShowTheChanceUnderTheChosenWeatherAndStoreTheWeight()
    {
        S.InteriorWeatherPct["Usine|Rainy"] = 300;
        OpenPanel();
        Pick("VESTA");
        Click("INTÉRIEURS");
        Click("CLAIR");
        // Clear weather gives 100 / (100 + 40) = 71.4 %. Rain at 300 % gives 300 / 340 = 88.2 %,
        // with Manoir's 40 unchanged.
        Assert.True(Shows("71.4 % DE CHANCE (CLAIR)  ·  POIDS DU JEU 100  ·  FINAL 100"));
        Click("PLUIE");
        Assert.True(Shows("88.2 % DE CHANCE (PLUIE)  ·  POIDS DU JEU 100  ·  FINAL 300"));
        // Manoir's 40 becomes 60.
        Type(After("TextField", "MANOIR"), "\b\b60");
        Assert.Equal(60, S.InteriorWeight["Manoir|Vesta"]);
        ClosePanel();
    }

    [Fact]
    public void NumberField_ClampsReadsAPointKeepsBadTextFollowsTheSliderAndStoresNothingUntouched()
    {
        OpenPanel();
        Pick("TOUTES LES PLANÈTES (GLOBAL)");
        Click(InRow("OISEAU", 60));
        // Opening a row and idle frames store nothing.
        Frames(2);
        Assert.Empty(S.EnemyGlobalPct);
        Assert.Empty(S.EnemyPower);
        Rect field = After("TextField", "OISEAU");
        // 999 is clamped to 300. "x" leaves unreadable text but keeps the stored 300.
        Type(field, "\b\b\b999");
        Assert.Equal(300, S.EnemyGlobalPct["Oiseau"]);
        Type(field, "x");
        Assert.Equal(300, S.EnemyGlobalPct["Oiseau"]);
        Type(After("TextField", "OISEAU", "PUISSANCE"), "\b\b\b2.5");
        Assert.Equal(2.5f, S.EnemyPower["Oiseau|*"]);
        // A click at the slider's centre sets 150, consistent with a 0–300 range, and the text
        // field on that row follows.
        Click(After("Slider", "GLANEUR"));
        Assert.Equal(150, S.EnemyGlobalPct["Glaneur"]);
        Assert.Equal("150", EngineLoop.Drawn.First(d => d.kind == "TextField" && d.rect.y == After("TextField", "GLANEUR").y).text);
        Click(InRow("OISEAU", 60));
        ClosePanel();
    }

    [Fact]
    public void Theme_DrawsEachTextureOnceAndASkinFileReplacesIt()
    {
        // A second Init reuses the same style, and an icon is drawn once at 128×128, then returned
        // from cache.
        Theme.Init();
        GUIStyle frame = Theme.Frame;
        Theme.Init();
        Assert.Same(frame, Theme.Frame);
        Texture2D planet = Theme.Icon("planet");
        Assert.Equal((128, 128), (planet.width, planet.height));
        Assert.Same(planet, Theme.Icon("planet"));

        // An icon_badge.png in the skin folder replaces the drawn badge with its 3×5 image. The
        // folder is deleted afterwards so that other tests get the drawn icons.
        string skin = Path.Combine(Plugin.Folder, "skin");
        Directory.CreateDirectory(skin);
        using (var image = new SKBitmap(3, 5))
            File.WriteAllBytes(Path.Combine(skin, "icon_badge.png"), image.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        try
        {
            Texture2D badge = Theme.Icon("badge");
            Assert.Equal((3, 5), (badge.width, badge.height));
        }
        finally { Directory.Delete(skin, true); }
    }
}
