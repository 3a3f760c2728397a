/*
 * Holds one station's ground position as X and Z, its build range, its type number and an order
 * value. Order is 0 when it is not given.
 */
using System;

namespace BenchLink.Clusters
{
    // One crafting station as the link graph sees it.
    internal readonly struct StationNode
    {
        public StationNode(float x, float z, float range, int type, long order = 0)
        {
            X = x;
            Z = z;
            Range = range;
            Type = type;
            Order = order;
        }

        public float X { get; }
        public float Z { get; }
        public float Range { get; }
        public int Type { get; }
        public long Order { get; }
    }
}
