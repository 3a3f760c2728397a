/*
 * Attribute that tags a patch class with the name of the optional feature it belongs to.
 */
using System;

namespace BenchLink.Core;

/// <summary>
/// Marks patches that belong to an optional feature, by the feature's name.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class FeatureAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
