/*
 * Registers a config toggle and installs a Harmony prefix on MenuScene.Update that, on each call
 * while the toggle is on, overwrites the menu scene's fog, ambient, wind and directional-light
 * fields with fixed cold blue values. Bind must run before the patched Update first fires, because
 * Apply reads the entry without a null check.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalriFen
{
    /// <summary>
    /// Moder-inspired palette: only the main-menu background (MenuScene). Does not set WeatherManager.m_debugEnv.
    /// </summary>
    internal static class MenuTheme
    {
        private static ConfigEntry<bool>? enabled;

        internal static void Bind(ConfigFile config)
        {
            enabled = config.Bind(
                "Interface",
                "BlueMenuTheme",
                true,
                "Use a Moder-inspired cold blue lighting/fog palette in the main-menu scene. " +
                "Replaces the old EikthyrMenuTheme option. Does not change weather in the world. Restart after changing.");
        }

        internal static void Install(Harmony harmony)
        {
            // Update is looked up by name through reflection; Priority.Last orders this prefix
            // after other prefixes, so its values replace any they set.
            var updateMethod = AccessTools.Method(typeof(MenuScene), "Update");
            harmony.Patch(
                updateMethod,
                prefix: new HarmonyMethod(typeof(MenuTheme), nameof(Apply)) { priority = Priority.Last }
            );
        }

        /// <summary>
        /// Harmony fills each triple-underscore parameter from the MenuScene field of that name, by
        /// reference for the writable ones; a void prefix lets the original Update still run.
        /// </summary>
        private static void Apply(
            ref Color ___m_sunFogColor,
            ref Color ___m_fogColor,
            ref Color ___m_ambientLightColor,
            ref float ___m_fogDensity,
            ref float ___m_windIntensity,
            Light? ___m_dirLight)
        {
            if (!enabled!.Value)
            {
                return;
            }

            ___m_sunFogColor = new Color(0.12f, 0.30f, 0.55f, 1f);
            ___m_fogColor = new Color(0.055f, 0.12f, 0.24f, 1f);
            ___m_ambientLightColor = new Color(0.14f, 0.20f, 0.30f, 1f);
            ___m_fogDensity = 0.008f;
            ___m_windIntensity = 0.7f;
            // The directional light may be unassigned, so it is tinted only when present.
            if (___m_dirLight != null)
            {
                ___m_dirLight.color = new Color(0.40f, 0.65f, 1f, 1f);
                ___m_dirLight.intensity = 0.65f;
            }
        }
    }
}
