/*
 * Runs the mod. Awake binds the settings, loads translations and applies the patches, and it
 * registers the console command only when patching succeeds. Each frame, Update drives the range
 * indicator, the placement notice, the cluster highlight and the map shading, in that order, while
 * SafePatcher.ModEnabled holds. PlacementNotice.Tick also polls StationClusters, so the highlight
 * and map ticks after it see the polled clusters in the same frame, but the indicator before it
 * does not. OnDestroy resets the glow, the markers and the map objects before it removes the
 * patches.
 */
using BenchLink.Core;
using BenchLink.UI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BenchLink
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class BenchLinkPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "gardazo64592.benchlink";
        public const string PluginName = "Bench Link";
        public const string PluginVersion = "1.1.1";

        private readonly RangeIndicator _indicator = new RangeIndicator();
        private Harmony _harmony;

        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            BenchLinkConfig.Bind(Config);
            Translations.Load();

            _harmony = new Harmony(PluginGUID);
            // When patching fails, Awake stops here and the console command is never added.
            if (!SafePatcher.PatchAll(_harmony, Config, Logger))
            {
                return;
            }

            CommandManager.Instance.AddConsoleCommand(new BenchLinkCommand());
        }

        private void Update()
        {
            if (!SafePatcher.ModEnabled)
            {
                return;
            }

            // Only the indicator is given the frame time, because it keeps its own timer. The
            // other ticks read Time.time or unscaled time themselves.
            _indicator.Tick(Time.deltaTime);
            PlacementNotice.Tick();
            ClusterHighlight.Tick();
            CoverageMap.Tick();
        }

        private void OnDestroy()
        {
            _indicator.Hide();
            ClusterHighlight.Stop();
            CoverageMap.Destroy();
            _harmony?.UnpatchSelf();
        }
    }

    internal static class BenchLinkConfig
    {
        public static ConfigEntry<float> LinkSlack;
        public static ConfigEntry<IndicatorMode> Indicator;
        public static ConfigEntry<float> HighlightDuration;
        public static ConfigEntry<bool> MapCoverage;

        /// <summary>
        /// Must run before any tick reads these entries, so Awake calls it before anything else
        /// uses the config. LinkSlack is held to 0–20 m and marked admin-only, and
        /// HighlightDuration is held to 0.5–60 s.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            LinkSlack = config.Bind("General", "LinkSlack", 0f, new ConfigDescription(
                "Extra metres added when deciding whether two stations are linked. " +
                "Stations are linked when they are closer than the larger of their two build ranges plus this. (Synced with server)",
                new AcceptableValueRange<float>(0f, 20f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

            Indicator = config.Bind("Look", "Indicator", IndicatorMode.WhileBuilding,
                "Show the build range of every linked station while the hammer is out. Off removes it.");
            HighlightDuration = config.Bind("Look", "HighlightDuration", 3f, new ConfigDescription(
                "Seconds that Shift+E on a station lights up every station in its cluster, " +
                "with a glow and a marker through walls.",
                new AcceptableValueRange<float>(0.5f, 60f)));
            MapCoverage = config.Bind("Look", "MapCoverage", true,
                "Shade the area each loaded cluster covers on the minimap and the large map: " +
                "gold for linked clusters, white for stations on their own.");
        }
    }
}
