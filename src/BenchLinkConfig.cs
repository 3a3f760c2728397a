/*
 * Binds two settings. LinkSlack is clamped to 0–20 m and widens the link threshold. Indicator is
 * read by the range circles, where only Off disables them.
 */
using BepInEx.Configuration;

namespace BenchLink.Legacy
{
    internal static class BenchLinkConfig
    {
        public static ConfigEntry<float> LinkSlack;
        public static ConfigEntry<IndicatorMode> Indicator;

        public static void Bind(ConfigFile config)
        {
            // With the default of 0, two stations link only when closer than the larger of their
            // build ranges.
            LinkSlack = config.Bind("General", "LinkSlack", 0f, new ConfigDescription(
                "Extra metres added when deciding whether two stations are linked. Stations are"
                + " linked when they are closer than the larger of their two build ranges plus"
                + " this.",
                new AcceptableValueRange<float>(0f, 20f)));

            Indicator = config.Bind("Look", "Indicator", IndicatorMode.WhileBuilding,
                "Show the build range of every linked station while the hammer is out. Off"
                + " removes it.");
        }
    }
}
