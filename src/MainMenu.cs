using HarmonyLib;
using System;

namespace SpawnPanel
{
    // choix automatique du mode de lancement quand on lance des captures
    [HarmonyPatch(typeof(PreInitSceneScript), "Start")]
    internal static class LaunchModePatch
    {
        /// <summary>
        /// Skips the launch-mode choice whenever a screenshot folder was passed, so an automated
        /// capture run never waits for input.
        /// </summary>
        private static void Postfix(PreInitSceneScript __instance)
        {
            if (MainMenuPatch.ScreenshotDir() != null) __instance.ChooseLaunchOption(true);
        }
    }

    // retient le menu rapide du jeu pour l'interface
    [HarmonyPatch(typeof(QuickMenuManager), "Start")]
    internal static class QuickMenuPatch
    {
        private static void Postfix(QuickMenuManager __instance) { PanelUI.quickMenu = __instance; }
    }

    // au chargement du menu : accroche l'interface + captures auto si demandées
    [HarmonyPatch(typeof(MenuManager), "Start")]
    internal static class MainMenuPatch
    {
        internal static string ScreenshotDir()
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--spawnpanel-screenshot");
            // Returns the argument after the flag, or null when the flag is absent or is the last
            // argument.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>
        /// Static so the capture coroutine starts at most once per process, even though the menu
        /// scene's Start runs again on every return to the menu.
        /// </summary>
        private static bool shotsDone;

        private static void Postfix(MenuManager __instance)
        {
            PanelUI.mainMenu = __instance;
            string shotDir = ScreenshotDir();
            // The init scene also has a MenuManager; captures only start on the real menu.
            if (shotDir != null && !shotsDone && !__instance.isInitScene)
            {
                shotsDone = true;
                PanelUI.Instance.StartCoroutine(PanelUI.Instance.AutoScreenshots(shotDir));
            }
        }
    }
}
