/*
 * Checks Harmony patches inside this process: the ring patch applied on its own, a failed patch
 * that must leave the mod fully off, and the command with no player. Each test starts a fresh
 * scene with Scene.Start. The tests that patch remove their patches in finally blocks, since
 * patches stay for the whole process.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BenchLink.Core;
using BenchLink.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BenchLink.Tests
{
    public class PatchTests
    {
        /// <summary>
        /// This is armed only after the other mod's transpiler has been applied, so applying it
        /// succeeds. Harmony reruns a method's transpilers whenever that method is patched again,
        /// so the plug-in's patch of the same method then throws.
        /// </summary>
        private static bool s_broken;

        // Another mod's transpiler that breaks once armed, so that the next patch of the method fails.
        private static IEnumerable<CodeInstruction> Breaking(IEnumerable<CodeInstruction> instructions) =>
            s_broken ? throw new System.InvalidOperationException("broken by another mod") : instructions;

        [Fact]
        public void RingsOfAnythingButAStationKeepTheGameLayout()
        {
            var harmony = new Harmony("benchlink.tests.ring");
            harmony.CreateClassProcessor(typeof(CircleProjector_Update_Patch)).Patch();
            try
            {
                Scene.Start();
                var station = Scene.Place<CraftingStation>("workbench", 0, 0, 3f);
                Scene.Wait(0.1f);
                station.GetStationBuildRange();
                station.m_areaMarker.SetActive(true);
                var post = new GameObject("Post").AddComponent<CircleProjector>();
                post.transform.position = new Vector3(100f, 3f, 0f);
                Scene.Wait(0.1f);
                // The station's ring stands at height 3 with nothing under it, so it drops to the
                // ground at 0. A CircleProjector that belongs to no station keeps every segment at
                // its own height of 3.
                Assert.All(station.m_areaMarker.GetComponentsInChildren<MeshRenderer>(), segment => Assert.Equal(0f, segment.transform.position.y));
                Assert.All(post.m_segments, segment => Assert.Equal(3f, segment.transform.position.y));
            }
            finally
            {
                harmony.UnpatchSelf();
            }
        }

        [Fact]
        public void ACoreClassThatCannotBePatchedTurnsTheModOffWithoutItsCommand()
        {
            var other = new Harmony("another.mod");
            other.Patch(AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.Start)),
                transpiler: new HarmonyMethod(typeof(PatchTests), nameof(Breaking)));
            s_broken = true;
            var log = new StringWriter();
            var terminal = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                Scene.Start();
                // The command is removed first, so the later check shows the plug-in didn't
                // register it.
                Terminal.m_commands.Remove("benchlink");
                new GameObject("BepInEx_Manager").AddComponent<BenchLinkPlugin>();
                Assert.Contains("[Error: Bench Link] The mod is off: CraftingStation_Start_Patch couldn't be patched " +
                                "(InvalidOperationException: broken by another mod)", log.ToString());
                Assert.False(SafePatcher.ModEnabled);
                Assert.False(Terminal.m_commands.ContainsKey("benchlink"));
                // No method may keep a patch owned by the plug-in, so any patch applied before the
                // failure must have been taken off.
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(BenchLinkPlugin.PluginGUID));
            }
            finally
            {
                System.Console.SetOut(terminal);
                s_broken = false;
                other.UnpatchSelf();
                Engine.Clear();
            }
        }

        [Fact]
        public void CommandWithoutAPlayerSaysSo()
        {
            Scene.Start();
            Object.Destroy(Player.m_localPlayer.gameObject);
            Scene.Wait(0.1f);
            new BenchLinkCommand().Run(new string[0]);
            Assert.Equal("benchlink: no player in the world.", Console.instance.m_lines.Last());
        }
    }
}
