/*
 * Plugin entry point. Awake binds the config, applies every Harmony patch in the assembly and
 * registers the console command. Update drives the range indicator and the placement notice each
 * frame. OnDestroy hides the circles and removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BenchLink.Legacy
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class BenchLinkPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "norvedor.benchlink";
        public const string PluginName = "Bench Link";
        public const string PluginVersion = "0.1.0";

        internal static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        private readonly RangeIndicator _indicator = new RangeIndicator();

        private void Awake()
        {
            Log = Logger;
            BenchLinkConfig.Bind(Config);

            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll();
            CommandManager.Instance.AddConsoleCommand(new BenchLinkCommand());
        }

        private void Update()
        {
            _indicator.Tick(Time.deltaTime);
            PlacementNotice.Tick();
        }

        private void OnDestroy()
        {
            _indicator.Hide();
            _harmony?.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlacePiecePatch
    {
        /// <summary>
        /// Harmony supplies the patched method's argument by matching the parameter name, so piece
        /// must keep that name. The postfix runs after each PlacePiece call.
        /// </summary>
        private static void Postfix(Piece piece) => PlacementNotice.Placed(piece);
    }
}
