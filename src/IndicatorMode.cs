/*
 * Display modes for the indicator: off, or shown only while building.
 */
namespace BenchLink
{
    internal enum IndicatorMode
    {
        Off,
        WhileBuilding
    }
}
