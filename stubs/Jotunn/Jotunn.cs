/*
 * A small working replacement for Jotunn, the modding library: console commands added to the
 * game's console, translations added to the game's localization, and the attributes the plug-in
 * carries. With no server here, network compatibility and admin-only settings are carried, not
 * enforced.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";

        public abstract void Run(string[] args);

        public virtual void Run(string[] args, Terminal context) => Run(args);
    }

    public class CustomLocalization
    {
        // Each key of the JSON object becomes $key in the game's localization for that language.
        public void AddJsonFile(string language, string fileContent)
        {
            foreach (var word in JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent))
                Localization.instance.AddWord(language, word.Key, word.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        // The game's console then runs the command by its name.
        public void AddConsoleCommand(ConsoleCommand cmd) => Terminal.m_commands[cmd.Name] = cmd.Run;
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => m_localization;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = enforceSameVersion;
    }
}

namespace Jotunn.Extensions
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
