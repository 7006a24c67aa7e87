/*
 * Draws an in-game IMGUI panel for editing spawn settings for planets, monsters and interiors.
 * OnGUI scales everything to a 1080-pixel-high virtual screen. While the panel is closed it shows
 * only a sliding open button, and only where CanOpen allows. Opening disables the active
 * EventSystem so the game's own UI ignores clicks, and closing saves the settings and re-enables
 * it. The panel dispatches on the current view and selected planet to one of four drawers. Each of
 * them builds rows through ItemCard and Card and edits the Settings dictionaries through
 * IntSetting or FloatSetting, which share one text-buffer table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace SpawnPanel
{
    internal class PanelUI : MonoBehaviour
    {
        /// <summary>
        /// Together with quickMenu, this decides where the open button may appear. A non-null
        /// quickMenu alone means InGame.
        /// </summary>
        internal static MenuManager mainMenu;
        internal static QuickMenuManager quickMenu;
        internal static PanelUI Instance;

        /// <summary>
        /// The window rectangle is in virtual units of a 1080-pixel-high screen, not in real
        /// pixels, because OnGUI rescales GUI.matrix.
        /// </summary>
        private readonly Rect win = new Rect(150f, 70f, 1620f, 940f);
        private enum View { Planets, Enemies, Interiors }
        private View view = View.Enemies;

        // Rangées dépliées
        private readonly HashSet<string> expanded = new HashSet<string>();
        /// <summary>
        /// Scroll position of the content area. It is reset to the top whenever the view or planet
        /// changes from a button.
        /// </summary>
        private Vector2 scroll;

        // Buffers de texte des cases numériques (pour saisir la virgule)
        private readonly Dictionary<string, string> buffers = new Dictionary<string, string>();

        /// <summary>
        /// The weather names come straight from the game enum, so the weather toggles and
        /// per-weather rows follow its member order. The default index points at "None".
        /// </summary>
        private static readonly string[] weathers = Enum.GetNames(typeof(LevelWeatherType));
        private int weather = Array.IndexOf(weathers, "None");
        private string planet = Settings.AllPlanets;
        private bool open;
        /// <summary>
        /// A negative value means no frame has been drawn yet, so the first DrawOpenButton call
        /// jumps straight to the target position instead of animating.
        /// </summary>
        private float slide = -1f;
        private EventSystem pausedEvents;

        private static readonly Dictionary<string, string> weatherFr =
            new Dictionary<string, string>
            {
                { "None", "CLAIR" }, { "DustClouds", "POUSSIÈRE" }, { "Rainy", "PLUIE" },
                { "Stormy", "ORAGE" }, { "Foggy", "BROUILLARD" }, { "Flooded", "INONDÉ" },
                { "Eclipsed", "ÉCLIPSE" },
            };

        /// <summary>
        /// Names missing from the table fall back to the upper-cased enum name, so unknown weathers
        /// still get a label.
        /// </summary>
        private static string Fr(string w) => weatherFr.TryGetValue(w, out string f) ? f : w.ToUpper();

        // Boutons du bandeau de gauche.
        private static readonly (View view, string icon, string label)[] sideButtons =
        {
            (View.Planets, "planet", "PLANÈTES"),
            (View.Enemies, "monster", "MONSTRES"),
            (View.Interiors, "interior", "INTÉRIEURS"),
        };

        /// <summary>
        /// Every read goes through Plugin.S each time, so the panel always edits the settings
        /// object currently held there.
        /// </summary>
        private Settings S => Plugin.S;
        private bool InGame => quickMenu != null;
        /// <summary>
        /// In a game the button shows only while the pause menu is open. Outside a game it shows
        /// only at a main menu that is not the init scene.
        /// </summary>
        private bool CanOpen => InGame ? quickMenu.isMenuOpen : AtMainMenu;
        private bool AtMainMenu => mainMenu != null && !mainMenu.isInitScene;

        private string PlanetLabel => planet == Settings.AllPlanets ? "TOUTES LES PLANÈTES" : planet.ToUpper();

        private void Awake() => Instance = this;

        // Mode debug : enregistre les pages du panneau en PNG dans dir puis
        // quitte le jeu.
        internal IEnumerator AutoScreenshots(string dir)
        {
            // Runs as a coroutine with real-time waits, so it keeps working when the game is
            // paused. The 6-second delay lets the menu finish loading first.
            Directory.CreateDirectory(dir);
            yield return new WaitForSecondsRealtime(6f);
            // Le bouton en déplié puis en replié.
            bool folded = S.ButtonFolded;
            foreach ((bool state, string file) in new[] { (false, "bouton_deplie.png"),
                     (true, "bouton_replie.png") })
            {
                S.ButtonFolded = state;
                yield return new WaitForSecondsRealtime(1.5f);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, file));
                Plugin.Log.LogInfo("Capture : " + file);
                // ScreenCapture writes the file at the end of the frame, so yielding one frame
                // lets the capture finish before the state changes.
                yield return null;
            }
            S.ButtonFolded = folded;
            SetOpen(true);
            // Picks the first planet that has at least one monster in any list. With no such
            // planet it falls back to the global entry, so the per-planet shots still draw
            // something.
            string onePlanet = S.Planets.Keys.FirstOrDefault(p =>
                S.Planets[p].Enemies.Any(l => l.Count > 0)) ?? Settings.AllPlanets;
            string oneEnemy = S.Enemies.Keys.FirstOrDefault();
            // The key matches the shared key that DrawEnemiesGlobal gives the first enemy's row,
            // so that row appears expanded in the global monster shot.
            if (oneEnemy != null) expanded.Add(oneEnemy + "|" + Settings.AllPlanets);
            var shots = new[]
            {
                (View.Enemies, Settings.AllPlanets, "monstres_global.png"),
                (View.Enemies, onePlanet, "monstres_planete.png"),
                (View.Planets, onePlanet, "planetes.png"),
                (View.Interiors, onePlanet, "interieurs_planete.png"),
            };
            foreach (var (v, p, file) in shots)
            {
                // Setting view and planet directly skips the side buttons, so the scroll position
                // is not reset between shots.
                view = v;
                planet = p;
                yield return new WaitForSecondsRealtime(1.5f);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, file));
                Plugin.Log.LogInfo("Capture : " + file);
                yield return null;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(3f);
            SetOpen(false);
            Application.Quit();
        }

        private void Update()
        {
            if (!open) return;
            // Closing the pause menu in game also closes the panel. SetOpen then saves and
            // re-enables the EventSystem.
            if (InGame && !quickMenu.isMenuOpen) { SetOpen(false); return; }
            // The cursor is forced free and visible on every frame while the panel is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void OnGUI()
        {
            // Theme.Init runs on every OnGUI call, before the skin is applied.
            Theme.Init();
            GUI.skin = Theme.Skin;

            // Interface à échelle constante quelle que soit la résolution.
            GUI.matrix = Matrix4x4.Scale(Vector3.one * Screen.height / 1080f);
            if (!open) { if (CanOpen) DrawOpenButton(); return; }

            DrawPanel();
        }

        private void DrawOpenButton()
        {
            // Virtual screen width. For 2560×1440 it is 2560×1080/1440 = 1920, so the bar can be
            // anchored to the right edge whatever the aspect ratio.
            float uw = Screen.width * 1080f / Screen.height;
            float target = S.ButtonFolded ? 1 : 0;
            // slide moves toward 0 (shown) or 1 (folded) at 4 units per real second, so a full
            // slide takes about 0.25 s.
            slide = slide < 0 ? target : Mathf.MoveTowards(slide, target, Time.unscaledDeltaTime * 4f);
            const float barW = 300f;
            // At slide 0 the bar sits 20 units from the right edge. At slide 1 it is pushed right
            // by its width plus 20, so its left edge reaches uw and the bar is fully off screen.
            // The toggle arrow rides 45 units to the left of the bar.
            float left = uw - 20 - barW + slide * (barW + 20f);
            if (GUI.Button(new Rect(left - 45, 20, 40, 50), S.ButtonFolded ? "<" : ">", Theme.Button))
            {
                S.ButtonFolded = !S.ButtonFolded;
                S.Save();
            }
            // The panel button is skipped once the slide has fully finished, so a folded bar
            // cannot be clicked.
            if (slide < 1f && GUI.Button(new Rect(left, 20, barW, 50), "PANNEAU DE SPAWNS", Theme.Button))
                SetOpen(true);
        }

        private void SetOpen(bool value)
        {
            open = value;
            if (value)
            {
                // Avant le premier affichage : le mod n'apprend les noms que
                // quand une partie démarre (LethalLevelLoader est tardif).
                Plugin.RememberCatalog();
                // The current EventSystem is stored so the same instance is re-enabled on close,
                // even if EventSystem.current changes in between.
                pausedEvents = EventSystem.current;
                if (pausedEvents != null) pausedEvents.enabled = false;
            }
            else
            {
                S.Save();
                if (pausedEvents != null) pausedEvents.enabled = true;
            }
        }

        private Texture2D grid;

        private void DrawPanel()
        {
            GUI.Box(win, GUIContent.none, Theme.Frame);
            // The grid texture is built lazily on the first panel draw and reused afterward.
            if (grid == null) grid = MakeGrid();
            Rect inner = new Rect(win.x + 8, win.y + 8, win.width - 16, win.height - 16);
            // The texture coordinates are the inner size divided by the 48-pixel tile size, so the
            // Repeat wrap tiles it. For example, 1604 units wide gives about 33 repetitions.
            GUI.DrawTextureWithTexCoords(inner, grid,
                new Rect(0, 0, inner.width / grid.width, inner.height / grid.height));

            // Bandeau de gauche : une icône stylisée par vue + actions.
            for (int i = 0; i < sideButtons.Length; i++)
            {
                var (v, icon, label) = sideButtons[i];
                // The three view buttons are stacked every 210 units, with 30 units of gap between
                // the 180-unit squares.
                Rect r = new Rect(win.x + 40, win.y + 50 + i * 210, 180, 180);
                bool active = view == v;
                if (GUI.Button(r, GUIContent.none, active ? Theme.PanelOn : Theme.Panel))
                { view = v; scroll = Vector2.zero; }
                GUI.DrawTexture(new Rect(r.x + 35, r.y + 30, 110, 110), Theme.Icon(icon));
                GUI.Label(new Rect(r.x, r.y + 140, r.width, 30), label, Theme.Center(Theme.Small));
                if (active) GUI.DrawTexture(new Rect(r.xMax - 4, r.y + 72, 30, 36), Theme.Icon("chevron"));
            }
            if (GUI.Button(new Rect(win.x + 40, win.yMax - 160, 180, 50), "ENREGISTRER", Theme.Button))
                S.Save();
            if (GUI.Button(new Rect(win.x + 40, win.yMax - 95, 180, 50), "RÉINITIALISER", Theme.Button))
                ResetView();

            // En-tête : grand titre à gauche, contexte + rayures à droite.
            Rect head = new Rect(win.x + 260, win.y + 30, win.width - 400, 110);
            GUI.Box(head, GUIContent.none, Theme.PanelOn);
            // Indexing sideButtons by the enum value requires the array order to match the View
            // order.
            GUI.DrawTexture(new Rect(head.x + 25, head.y + 15, 80, 80), Theme.Icon(sideButtons[(int)view].icon));
            string title = view == View.Planets ? "PLANÈTES"
                         : view == View.Enemies ? "MONSTRES" : "INTÉRIEURS";
            GUI.Label(new Rect(head.x + 125, head.y + 10, 700, 60), title, Theme.Title);
            GUI.Label(new Rect(head.x + 128, head.y + 66, 700, 30),
                view == View.Planets ? "CHOISIS UNE PLANÈTE OU LE RÉGLAGE GLOBAL" : PlanetLabel,
                Theme.Heading);
            for (int i = 0; i < 5; i++)
                GUI.DrawTexture(new Rect(head.xMax - 330 + i * 42, head.y + 30, 50, 50), Theme.Icon("stripe"));

            // Octogone de fermeture.
            if (GUI.Button(new Rect(win.xMax - 125, win.y + 35, 100, 100), GUIContent.none, Theme.Octo))
                SetOpen(false);
            GUI.DrawTexture(new Rect(win.xMax - 105, win.y + 55, 60, 60), Theme.Icon("close"));

            // Without hosting, the settings still save but carry no effect in the game, so a
            // warning is drawn in the header.
            if (InGame && !GameNetworkManager.Instance.isHostingGame)
                GUI.Label(new Rect(head.x + 700, head.y + 66, 500, 30),
                    "TU N'ES PAS L'HÔTE : SANS EFFET", Theme.Heading);

            GUILayout.BeginArea(new Rect(win.x + 260, win.y + 160, win.width - 290, win.height - 190));
            scroll = GUILayout.BeginScrollView(scroll, false, true);
            // The empty-catalog notice is drawn above the selected view rather than replacing it.
            if (S.Planets.Count == 0) GUILayout.Label("CATALOGUE VIDE : LANCE UNE PARTIE UNE FOIS, LE MOD RETIENDRA LES PLANÈTES, MONSTRES ET INTÉRIEURS.", Theme.Heading);

            // The monster view has two drawers: a global one for the all-planets entry and a
            // per-planet one for a specific planet.
            if (view == View.Planets)
                DrawPlanets();
            else if (view == View.Enemies && planet == Settings.AllPlanets)
                DrawEnemiesGlobal();
            else if (view == View.Enemies)
                DrawEnemiesPlanet();
            else
                DrawInteriors();

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private void DrawPlanets()
        {
            // The global pseudo-planet is always listed first, followed by each catalogued planet.
            foreach (string p in new[] { Settings.AllPlanets }.Concat(S.Planets.Keys))
                Card(() =>
                {
                    Portrait(p == Settings.AllPlanets ? "★" : p, IconColor(p));
                    GUILayout.BeginVertical();
                    GUILayout.Label(p == Settings.AllPlanets ? "TOUTES LES PLANÈTES (GLOBAL)" : p.ToUpper(), Theme.Name);
                    // The global entry has no PlanetInfo, so it shows a description instead of the
                    // monster count and the three budget values.
                    if (S.Planets.TryGetValue(p, out PlanetInfo info))
                        GUILayout.Label($"{info.Enemies.Sum(l => l.Count)} MONSTRES POSSIBLES  ·  BUDGET {info.Budget[0]} / {info.Budget[1]} / {info.Budget[2]}", Theme.Small);
                    else
                        GUILayout.Label("UN % PAR MONSTRE OU INTÉRIEUR, APPLIQUÉ PARTOUT", Theme.Small);
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    // The chevron both selects the planet and jumps to the monster view for it.
                    if (Chevron(open: false, active: planet == p)) { planet = p; view = View.Enemies; scroll = Vector2.zero; }
                }, highlight: planet == p);
        }

        // ---------------------------------------------------------------
        // MONSTRES — vue globale
        // ---------------------------------------------------------------
        private void DrawEnemiesGlobal()
        {
            Hint("CHANCE GLOBALE : 100 % = NORMAL, 200 % = DEUX FOIS PLUS SOUVENT, 0 % = JAMAIS. S'APPLIQUE À TOUTES LES PLANÈTES.");
            // Each row has three settings with different keys. The global percentage is keyed by
            // the bare name, while power and max count use "name|AllPlanets", the same key used to
            // expand the row.
            foreach (var kv in S.Enemies)
            {
                string name = kv.Key;
                string shared = name + "|" + Settings.AllPlanets;
                ItemCard(name, EnemyColor(name), shared,
                    $"CHANCE GLOBALE {Settings.Pct(S.EnemyGlobalPct, name)} %",
                    () => IntSetting(S.EnemyGlobalPct, name, Settings.Pct(S.EnemyGlobalPct, name), 0, 300, 560),
                    () =>
                    {
                        Labeled("PUISSANCE", () => FloatSetting(S.EnemyPower, shared,
                            Plugin.PlanetOrGlobal(S.EnemyPower, name, "", kv.Value.Power), 0f, 10f, 300));
                        Labeled("MAX EN MÊME TEMPS", () => IntSetting(S.EnemyMaxCount, shared,
                            Plugin.PlanetOrGlobal(S.EnemyMaxCount, name, "", kv.Value.MaxCount), 0, 20, 300));
                    });
            }
        }

        private void DrawEnemiesPlanet()
        {
            // An unknown planet draws nothing beyond the hint-less empty area.
            if (!S.Planets.TryGetValue(planet, out PlanetInfo info)) return;
            Hint("BUDGET : LA SOMME DES PUISSANCES DES MONSTRES PRÉSENTS NE PEUT PAS LE DÉPASSER. IL SE REMPLIT AU FIL DE LA JOURNÉE.");
            Card(() =>
            {
                for (int i = 0; i < 3; i++)
                    Labeled(Settings.BudgetNames[i].ToUpper(), () => IntSetting(S.PlanetBudget, planet + "|" + i,
                        S.PlanetBudget.TryGetValue(planet + "|" + i, out int b) ? b : info.Budget[i], 0, 50, 250));
            }, highlight: false);

            // Une liste par section du jeu. Dans chacune, la chance d'un
            // monstre est son poids divisé par la somme des poids de la liste.
            for (int s = 0; s < 3; s++)
            {
                var list = info.Enemies[s];
                if (list.Count == 0) continue;
                // The total is recomputed each frame from the final weights. For example, finals
                // of 30 and 10 give 75 % and 25 %.
                int total = list.Sum(e => Plugin.FinalEnemyWeight(e.Key, planet, e.Value));
                GUILayout.Space(10);
                GUILayout.Label($"{Settings.ListNames[s].ToUpper()}   —   CHANCE = POIDS / SOMME DES POIDS DE LA LISTE", Theme.Heading);
                // Rows are sorted by final weight, so a row can change place as soon as its weight
                // changes.
                foreach (var e in list.OrderByDescending(e => Plugin.FinalEnemyWeight(e.Key, planet, e.Value)))
                {
                    string name = e.Key;
                    string key = name + "|" + planet;
                    int final = Plugin.FinalEnemyWeight(name, planet, e.Value);
                    // An enemy missing from the catalog leaves enemyInfo null, so power and max
                    // count fall back to 1.
                    S.Enemies.TryGetValue(name, out EnemyInfo enemyInfo);
                    ItemCard(name, EnemyColor(name), key,
                        $"{(total > 0 ? 100f * final / total : 0):0.#} % DE CHANCE  ·  POIDS DU JEU {e.Value}  ·  FINAL {final}",
                        () => IntSetting(S.EnemyWeight, key, S.EnemyWeight.TryGetValue(key, out int cw) ? cw : e.Value, 0, 300, 560),
                        () =>
                        {
                            Labeled("PUISSANCE", () => FloatSetting(S.EnemyPower, key,
                                Plugin.PlanetOrGlobal(S.EnemyPower, name, planet, enemyInfo?.Power ?? 1f), 0f, 10f, 300));
                            Labeled("MAX EN MÊME TEMPS", () => IntSetting(S.EnemyMaxCount, key,
                                Plugin.PlanetOrGlobal(S.EnemyMaxCount, name, planet, enemyInfo?.MaxCount ?? 1), 0, 20, 300));
                        });
                }
            }
        }

        // ---------------------------------------------------------------
        // INTÉRIEURS
        // ---------------------------------------------------------------
        private void DrawInteriors()
        {
            if (S.Interiors.Count == 0)
            {
                Hint("AUCUN INTÉRIEUR CONNU : LANCE UNE PARTIE UNE FOIS (LETHALLEVELLOADER NE LES CHARGE QU'EN JEU).");
                return;
            }

            if (planet == Settings.AllPlanets)
            {
                Hint("% GLOBAL APPLIQUÉ PARTOUT. DÉPLIE (>) POUR LE % PAR MÉTÉO.");
                foreach (string name in S.Interiors)
                {
                    ItemCard(name, IconColor(name), name + "|" + Settings.AllPlanets,
                        $"CHANCE GLOBALE {Settings.Pct(S.InteriorGlobalPct, name)} %",
                        () => IntSetting(S.InteriorGlobalPct, name, Settings.Pct(S.InteriorGlobalPct, name), 0, 300, 560),
                        () =>
                        {
                            GUILayout.BeginVertical();
                            // Each weather row is keyed "name|weather" and is laid out vertically
                            // inside the expanded details.
                            foreach (string w in weathers)
                                Labeled("SI " + Fr(w) + " %", () => IntSetting(S.InteriorWeatherPct, name + "|" + w,
                                    Settings.Pct(S.InteriorWeatherPct, name + "|" + w), 0, 300, 420));
                            GUILayout.EndVertical();
                        });
                }
                return;
            }

            // Choix de la météo consultée pour le poids final.
            GUILayout.BeginHorizontal();
            GUILayout.Label("MÉTÉO :", Theme.Heading, GUILayout.Width(90));
            for (int i = 0; i < weathers.Length; i++)
                if (GUILayout.Toggle(weather == i, Fr(weathers[i]), Theme.Button, GUILayout.Height(40))) weather = i;
            GUILayout.EndHorizontal();

            if (!S.Planets.TryGetValue(planet, out PlanetInfo info)) return;
            string wName = weathers[weather];
            // Interiors the planet does not list get a game weight of 0, yet they are still shown
            // and can be given a weight.
            int GameW(string n) => info.Interiors.TryGetValue(n, out int g) ? g : 0;
            // The total covers every known interior, not only the planet's own, so each percentage
            // is its share among all of them.
            int total = S.Interiors.Sum(n => Plugin.FinalInteriorWeight(n, planet, wName, GameW(n)));
            foreach (string name in S.Interiors.OrderByDescending(n => Plugin.FinalInteriorWeight(n, planet, wName, GameW(n))))
            {
                string key = name + "|" + planet;
                int final = Plugin.FinalInteriorWeight(name, planet, wName, GameW(name));
                ItemCard(name, IconColor(name), key,
                    $"{(total > 0 ? 100f * final / total : 0):0.#} % DE CHANCE ({Fr(wName)})  ·  POIDS DU JEU {GameW(name)}  ·  FINAL {final}",
                    () => IntSetting(S.InteriorWeight, key,
                        S.InteriorWeight.TryGetValue(key, out int iw) ? iw : GameW(name), 0, 300, 560),
                    null);
            }
        }

        // Remet à zéro les réglages de la vue courante (panneau uniquement).
        private void ResetView()
        {
            // The planet view has nothing to reset and returns early, leaving the disabled set and
            // buffers untouched.
            if (view == View.Enemies)
            {
                S.EnemyGlobalPct.Clear(); S.EnemyWeight.Clear(); S.EnemyPower.Clear();
                S.EnemyMaxCount.Clear(); S.PlanetBudget.Clear();
            }
            else if (view == View.Interiors)
            {
                S.InteriorGlobalPct.Clear(); S.InteriorWeight.Clear(); S.InteriorWeatherPct.Clear();
            }
            else return;
            bool enemies = view == View.Enemies;
            // Disabled keys are "name|…". A key is removed when its name part is an enemy while
            // resetting monsters, or when it is not an enemy while resetting interiors, so the
            // other view's switches survive.
            S.Disabled.RemoveWhere(k => S.Enemies.ContainsKey(k.Split('|')[0]) == enemies);
            // Clearing the buffers makes every text field re-display its stored or default value
            // instead of stale typed text.
            buffers.Clear();
        }

        // Rangée d'une entité : portrait, nom, réglage principal, switch à droite.
        private void ItemCard(string name, Color color, string key, string info, Action mainSetting, Action details)
        {
            // on is read before the switch is drawn, so the label and switch keep the pre-click
            // state for the rest of this event.
            bool on = !S.Disabled.Contains(key);
            Card(() =>
            {
                GUILayout.BeginVertical();
                // Infos à gauche, switch à droite : sa position ne dépend pas
                // de la longueur du texte.
                GUILayout.BeginHorizontal();
                Portrait(name, color);
                GUILayout.BeginVertical();
                GUILayout.Label(name.ToUpper(), Theme.Name);
                GUILayout.Label(on ? info : "DÉSACTIVÉ (POIDS GARDÉ, COMPTE POUR 0)", Theme.Small);
                mainSetting();
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                if (Switch(on))
                {
                    // A disabled entry keeps its key in S.Disabled. Its weight settings are left
                    // untouched.
                    if (on) S.Disabled.Add(key); else S.Disabled.Remove(key);
                }
                // A click on the chevron toggles the row: Remove fails only when the key was
                // absent, and then it is added. The details follow the state read before the
                // click, so this event lays out the same controls as the layout pass; the toggle
                // shows from the next one.
                bool detailsOpen = expanded.Contains(key);
                if (details != null && Chevron(detailsOpen, false))
                { if (!expanded.Remove(key)) expanded.Add(key); }
                else if (details == null) GUILayout.Space(60f);
                GUILayout.EndHorizontal();
                if (details != null && detailsOpen)
                {
                    GUILayout.BeginHorizontal();
                    // The details are indented 150 units, past the 130-unit portrait and its
                    // 16-unit gap, so they line up under the name.
                    GUILayout.Space(150);
                    details();
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndVertical();
            });
        }

        private void Card(Action content, bool highlight = false)
        {
            // Every card is at least 110 units tall and is followed by an 8-unit gap. Highlighted
            // cards use the active panel style.
            GUILayout.BeginHorizontal(highlight ? Theme.PanelOn : Theme.Row, GUILayout.MinHeight(110f));
            content();
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
        }

        private void Hint(string text) => GUILayout.Label(text, Theme.Small);

        private void Labeled(string label, Action field)
        {
            // The fixed 430-unit width lets several labeled fields sit side by side inside a
            // horizontal group.
            GUILayout.BeginVertical(GUILayout.Width(430));
            GUILayout.Label(label, Theme.Small);
            field();
            GUILayout.EndVertical();
        }

        // Portrait stylisé : panneau + disque coloré + initiale.
        private Texture2D circle;
        private void Portrait(string name, Color color)
        {
            var rect = GUILayoutUtility.GetRect(130, 90, GUILayout.Width(130), GUILayout.Height(90));
            GUI.Box(rect, GUIContent.none, Theme.Box);
            if (circle == null) circle = Theme.Circle();
            // The 68-unit disc is centered in the 130×90 box that was just reserved.
            var disc = new Rect(rect.center.x - 34, rect.center.y - 34, 68, 68);
            Color keep = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(disc, circle);
            GUI.color = keep;
            GUIStyle s = Theme.Center(Theme.Title);
            s.fontSize = 36;
            // Light colors, with grayscale above 0.55, get a black letter and darker ones a white
            // letter, so the initial stays readable.
            s.normal.textColor = color.grayscale > 0.55f ? Color.black : Color.white;
            // Leading digits and spaces are skipped for the initial. The name and "?" are appended
            // as fallbacks, so "12 Bob" gives "B", "42" gives "4", and an empty name gives "?".
            string letter = name.TrimStart("0123456789 ".ToCharArray()) + name + "?";
            GUI.Label(disc, letter.Substring(0, 1).ToUpper(), s);
            GUILayout.Space(16);
        }

        // Interrupteur en pilule. Le clic passe par un bouton invisible.
        private bool Switch(bool on)
        {
            var r = GUILayoutUtility.GetRect(100, 56, GUILayout.Width(100), GUILayout.Height(56));
            GUI.DrawTexture(r, on ? Theme.ToggleOn : Theme.ToggleOff);
            // Boulette inscrite au centre de sa moitié de piste.
            GUI.DrawTexture(new Rect(on ? r.xMax - 50 : r.x + 10, r.y + 8, 40, 40), Theme.Knob);
            // The unstyled button over the whole pill returns true only for the click event, which
            // is when ItemCard flips the disabled state.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // Chevron ▸ (▾ si déplié) ouvrant les réglages de l'entité.
        private bool Chevron(bool open, bool active)
        {
            var r = GUILayoutUtility.GetRect(60, 60, GUILayout.Width(60), GUILayout.Height(60));
            Color keep = GUI.color;
            // Inactive chevrons are brightened on hover by tinting above 1. Active ones keep their
            // normal color.
            if (!active && r.Contains(Event.current.mousePosition))
                GUI.color = new Color(1.3f, 1.3f, 1.3f);
            GUI.DrawTexture(r, Theme.Icon(open ? "chevron_down" : "chevron"));
            GUI.color = keep;
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private Color EnemyColor(string name)
        {
            // The catalog's HTML color wins when it parses. Otherwise, including for names missing
            // from the catalog, the color comes from the name.
            if (S.Enemies.TryGetValue(name, out EnemyInfo ei)
                && ColorUtility.TryParseHtmlString(ei.Color, out Color c)) return c;
            return IconColor(name);
        }

        // Couleur propre à chaque nom.
        private static Color IconColor(string name) => Icons.FromName(name);

        // ---------------------------------------------------------------
        // Réglages numériques
        // ---------------------------------------------------------------

        private void IntSetting(Dictionary<string, int> d, string key, int shown, int min, int max, float width)
        {
            // The buffer key prefixes the dictionary's hash code, so EnemyPower and EnemyMaxCount,
            // which share a row key, keep separate text buffers.
            int v = Mathf.RoundToInt(NumberField(d.GetHashCode() + key, shown, min, max, 0, width));
            // A value is stored only when it differs from the shown default, so rows the user
            // never touches add no entries.
            if (v != shown) d[key] = v;
        }

        private void FloatSetting(Dictionary<string, float> d, string key, float shown, float min, float max, float width)
        {
            float v = NumberField(d.GetHashCode() + key, shown, min, max, 1, width);
            // The 0.001 tolerance ignores float noise, so unchanged floats are not written back as
            // overrides.
            if (Math.Abs(v - shown) > 0.001f) d[key] = v;
        }

        // Curseur + case. La case saisit le nombre, la virgule comprise.
        private float NumberField(string key, float value, float min, float max, int decimals, float width)
        {
            string Format(float v) => v.ToString(decimals == 0 ? "0" : "0.#", CultureInfo.InvariantCulture);

            GUILayout.BeginHorizontal();
            Rect track = GUILayoutUtility.GetRect(width, 40, GUILayout.Width(width), GUILayout.Height(40));
            // t is the value's position in the range, 0 to 1. For example, 5 in 0–10 gives 0.5.
            float t = Mathf.InverseLerp(min, max, value);
            // Piste, barre remplie, boulette par-dessus.
            Rect line = new Rect(track.x, track.y + 12, track.width, 16);
            // The visuals are painted only on Repaint. Input is handled by the invisible slider
            // drawn over the same rectangle.
            if (Event.current.type == EventType.Repaint)
            {
                Theme.TrackStyle.Draw(line, false, false, false, false);
                // The knob's left edge travels across the width minus 26. On a 300-unit track at t
                // = 0.5 it lands at x + 137, and the filled bar stops at kx + 13.
                float kx = track.x + t * (track.width - 26);
                if (t > 0) Theme.BarStyle.Draw(new Rect(line.x, line.y, kx + 13 - line.x, line.height), false, false, false, false);
                GUI.DrawTexture(new Rect(kx - 7, track.y - 2, 40, 44), Theme.Thumb);
            }
            float slid = GUI.HorizontalSlider(track, value, min, max, GUIStyle.none, Theme.InvisibleThumb);
            if (Math.Abs(slid - value) > 0.0001f)
            {
                // Dragging rounds to the allowed decimals and overwrites the buffer, so the text
                // field shows the slider's value.
                value = (float)Math.Round(slid, decimals);
                buffers[key] = Format(value);            // le curseur recadre la case
            }
            GUILayout.Space(14);
            // Once a buffer exists it is shown instead of the value, so partial input such as "2,"
            // survives between frames.
            string text = buffers.TryGetValue(key, out string b) ? b : Format(value);
            string typed = GUILayout.TextField(text, Theme.Field, GUILayout.Width(80), GUILayout.Height(40));
            buffers[key] = typed;
            // Text is parsed only when it changed this event, with a comma read as a decimal
            // point. Unparsable text stays in the field and leaves the value unchanged.
            if (typed != text && float.TryParse(typed.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float parsed))
                value = Mathf.Clamp((float)Math.Round(parsed, decimals), min, max);
            GUILayout.EndHorizontal();
            return value;
        }

        // Motif en grille de la décoration (lignes vertes très transparentes).
        // Créé au premier affichage du panneau.
        private static Texture2D MakeGrid()
        {
            const int n = 48;
            // Repeat wrapping makes the one-pixel border lines tile into a grid. HideAndDontSave
            // keeps the texture out of saved scenes and the hierarchy.
            Texture2D t = new Texture2D(n, n) { wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.HideAndDontSave };
            Color line = new Color(Theme.Green.r, Theme.Green.g, Theme.Green.b, 0.05f);
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                    t.SetPixel(x, y, x == 0 || y == 0 ? line : Color.clear);
            t.Apply();
            return t;
        }
    }
}
