/*
 * Scans this assembly's embedded resources for names that start with BenchLink.Translations. and
 * end with .json, and passes each file's text to Jotunn's localization under the language taken
 * from the middle of the name.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;

namespace BenchLink.Core
{
    // Loads the translations embedded as BenchLink.Translations.<language>.json resources.
    internal static class Translations
    {
        private const string ResourcePrefix = "BenchLink.Translations.";
        private const string ResourceSuffix = ".json";

        public static void Load()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                    !resource.EndsWith(ResourceSuffix, StringComparison.Ordinal))
                {
                    continue;
                }
                // For BenchLink.Translations.English.json, the 23-character prefix and the
                // 5-character suffix are cut off, which leaves English.
                var language = resource.Substring(ResourcePrefix.Length, resource.Length - ResourcePrefix.Length - ResourceSuffix.Length);
                using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
                localization.AddJsonFile(language, reader.ReadToEnd());
            }
        }
    }
}
