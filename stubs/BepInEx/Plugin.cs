/*
 * Stand-in for BepInEx, the mod loader: the plug-in base class and attributes, the logger, the
 * helper that runs an action in the next frame, and UnpatchSelf over Lib.Harmony.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // Logger and Config come from the plug-in's BepInPlugin attribute; the config lives at
    // BepInEx/config/GUID.cfg under the working folder.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper s_instance;
        private readonly List<(int Frame, Action Action)> m_queue = new List<(int, Action)>();

        public static ThreadingHelper Instance =>
            s_instance != null ? s_instance : s_instance = new GameObject("ThreadingHelper").AddComponent<ThreadingHelper>();

        // Runs the action in the next frame.
        public void StartSyncInvoke(Action action) => m_queue.Add((Time.frameCount, action));

        private void Update()
        {
            foreach (var entry in m_queue.ToArray())
            {
                if (entry.Frame >= Time.frameCount) continue;
                m_queue.Remove(entry);
                entry.Action();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This stub writes straight to standard output. BepInEx instead passes each message to its
        /// registered log listeners, such as its console and log file.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
