using System;
using System.Diagnostics;
using System.IO;
using BenchLink;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// The game's singletons and the patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BenchLink.Tests
{
    // Runs the start as the README does, in a folder of its own, with the player's lines on its input.
    internal static class Example
    {
        public const string ConfigPath = "BepInEx/config/gardazo64592.benchlink.cfg";

        public static string Run(DirectoryInfo folder, params string[] lines)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                WorkingDirectory = folder.FullName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(info);
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(string.Join("\n", lines) + "\nquit\n");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal("", errors.Result);
            return output;
        }

        // A folder whose config holds these lines, or none.
        public static DirectoryInfo NewFolder(string config = null)
        {
            var folder = Directory.CreateTempSubdirectory("benchlink");
            if (config == null) return folder;
            Directory.CreateDirectory(Path.Combine(folder.FullName, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder.FullName, ConfigPath), config);
            return folder;
        }
    }

    // A world in this process, without the plug-in.
    internal static class Scene
    {
        public static void Start()
        {
            World.Start();
            if (BenchLinkConfig.LinkSlack == null) BenchLinkConfig.Bind(new ConfigFile(Path.Combine(Example.NewFolder().FullName, "test.cfg"), false));
            BenchLinkConfig.LinkSlack.Value = 0f;
        }

        // Placed as the game does, so it starts in the next frame.
        public static T Place<T>(string name, float x, float z, float y = 0f) where T : Component
        {
            var prefab = ZNetScene.instance.m_prefabs.Find(candidate => candidate.name == name);
            return UnityEngine.Object.Instantiate(prefab, new Vector3(x, y, z), Quaternion.identity).GetComponent<T>();
        }

        public static void Wait(float seconds, Action eachFrame = null)
        {
            for (var time = 0f; time < seconds; time += 1f / 30f)
            {
                Engine.RunFrame(1f / 30f);
                eachFrame?.Invoke();
            }
        }
    }
}
