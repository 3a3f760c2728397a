/*
 * Turns stations, as 2D nodes on the X/Z plane, into clusters in which each type appears at most
 * once, then answers coverage and nearest-station queries. The constructor runs BuildClusters
 * once, a greedy union-find pass in priority order that fills the cluster and duplicate arrays.
 * After that those arrays are only read. FindLinked reuses _stamp and _stampId across calls.
 * EstimateAreas samples areas on a grid, while LensArea and UnionArea give closed forms for two
 * discs.
 */
using System;

namespace BenchLink.Legacy
{
    internal readonly struct StationNode
    {
        public StationNode(float x, float z, float range, int type, long order = 0L)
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

        /// <summary>
        /// Tie-breaker for clustering: among equal ranges, the node with the lower Order is placed
        /// first.
        /// </summary>
        public long Order { get; }
    }

    // The stations and how they join up, built once and asked many times after.
    //
    // Joining is a threshold: closer than the larger of the two ranges, widened by LinkSlack.

    internal sealed class StationGraph
    {
        private readonly StationNode[] _nodes;
        private readonly int[] _cluster;
        /// <summary>
        /// Per-cluster mark for FindLinked. An entry equals _stampId only if it was set during the
        /// current call, so the array never needs clearing.
        /// </summary>
        private readonly int[] _stamp;
        private readonly bool[] _duplicate;
        private int _stampId;

        public StationGraph(StationNode[] nodes, float linkSlack)
        {
            _nodes = nodes;
            _cluster = new int[nodes.Length];
            _stamp = new int[nodes.Length];
            _duplicate = new bool[nodes.Length];
            ClusterCount = BuildClusters(linkSlack);
        }

        public int Count => _nodes.Length;
        public int ClusterCount { get; }

        public StationNode this[int index] => _nodes[index];
        public int ClusterOf(int index) => _cluster[index];

        /// <summary>
        /// A duplicate was never admitted, so it forms a one-member cluster of its own.
        /// </summary>
        public bool IsDuplicate(int index) => _duplicate[index];

        public bool HasDuplicates
        {
            get
            {
                foreach (var flag in _duplicate) if (flag) return true;
                return false;
            }
        }

        public int FindPrimaryCovering(float x, float z, int type)
        {
            var found = -1;
            var best = float.MaxValue;
            for (var i = 0; i < _nodes.Length; i++)
            {
                // Duplicates and stations whose own range misses the point are skipped. The
                // nearest remaining station wins, and -1 means none qualified.
                if (_nodes[i].Type != type || _duplicate[i] || !Covers(i, x, z)) continue;
                var d = Distance(_nodes[i].X, _nodes[i].Z, x, z);
                if (d < best)
                {
                    found = i;
                    best = d;
                }
            }
            return found;
        }

        public int ClusterSize(int cluster)
        {
            var count = 0;
            for (var i = 0; i < _cluster.Length; i++)
                if (_cluster[i] == cluster) count++;
            return count;
        }

        public static float Distance(in StationNode a, in StationNode b)
            => Distance(a.X, a.Z, b.X, b.Z);

        public static bool AreLinked(in StationNode a, in StationNode b, float linkSlack)
            => Distance(in a, in b) < Math.Max(a.Range, b.Range) + linkSlack;

        /// <summary>
        /// Height is ignored and the edge is excluded, so a point exactly Range away is not
        /// covered.
        /// </summary>
        public bool Covers(int index, float x, float z)
            => Distance(_nodes[index].X, _nodes[index].Z, x, z) < _nodes[index].Range;

        // The nearest station of a kind among the clusters that reach the point.

        public int FindLinked(float x, float z, int type)
        {
            // A fresh id lets one pass mark every cluster that has a member covering the point.
            _stampId++;
            var anyInRange = false;
            for (var i = 0; i < _nodes.Length; i++)
            {
                if (!Covers(i, x, z)) continue;
                _stamp[_cluster[i]] = _stampId;
                anyInRange = true;
            }

            if (!anyInRange) return -1;

            var found = -1;
            var best = float.MaxValue;
            for (var i = 0; i < _nodes.Length; i++)
            {
                // The chosen station need not cover the point itself. It only has to share a
                // cluster with one that does.
                if (_nodes[i].Type != type || _stamp[_cluster[i]] != _stampId) continue;
                var d = Distance(_nodes[i].X, _nodes[i].Z, x, z);
                if (d < best)
                {
                    found = i;
                    best = d;
                }
            }

            return found;
        }

        public bool TypeCoversVanilla(int cluster, int type, float x, float z)
        {
            for (var i = 0; i < _nodes.Length; i++)
                if (_cluster[i] == cluster && _nodes[i].Type == type && Covers(i, x, z)) return true;
            return false;
        }

        public bool ClusterCovers(int cluster, float x, float z)
        {
            for (var i = 0; i < _nodes.Length; i++)
                if (_cluster[i] == cluster && Covers(i, x, z)) return true;
            return false;
        }

        // The ground where a bench of every kind in the cluster covers a point at once, and the
        // ground any bench in the cluster covers, sampled on a grid.

        public (double Vanilla, double Linked) EstimateAreas(int cluster, int maxCells)
        {
            var xMin = float.MaxValue;
            var xMax = float.MinValue;
            var zMin = float.MaxValue;
            var zMax = float.MinValue;
            for (var i = 0; i < _nodes.Length; i++)
            {
                if (_cluster[i] != cluster) continue;
                xMin = Math.Min(xMin, _nodes[i].X - _nodes[i].Range);
                xMax = Math.Max(xMax, _nodes[i].X + _nodes[i].Range);
                zMin = Math.Min(zMin, _nodes[i].Z - _nodes[i].Range);
                zMax = Math.Max(zMax, _nodes[i].Z + _nodes[i].Range);
            }

            var cell = 1f;
            while ((xMax - xMin) / cell * ((zMax - zMin) / cell) > maxCells) cell *= 2f;

            var types = TypesIn(cluster);
            long vanilla = 0;
            long linked = 0;

            // Each cell is sampled at its centre, and each hit counts as the whole cell's area.
            for (var x = xMin + cell / 2f; x < xMax; x += cell)
            {
                for (var z = zMin + cell / 2f; z < zMax; z += cell)
                {
                    if (!ClusterCovers(cluster, x, z)) continue;
                    linked++;
                    // Vanilla hits are tested only on ground the cluster covers, so they never
                    // exceed linked hits.
                    if (CoversEveryType(cluster, types, x, z)) vanilla++;
                }
            }

            var cellArea = (double)cell * cell;
            return (vanilla * cellArea, linked * cellArea);
        }

        // The area two discs share.

        public static double LensArea(double r1, double r2, double d)
        {
            if (d >= r1 + r2) return 0;
            // When one disc lies inside the other, the shared area is the smaller disc. For
            // example, r1 = 10, r2 = 4 and d = 3 give 16π.
            if (d <= Math.Abs(r1 - r2)) return Math.PI * Math.Min(r1, r2) * Math.Min(r1, r2);
            // Each term is a circular sector from the half-angle at its centre. a3 subtracts the
            // kite formed by the two centres and the two crossing points, using Heron's form.
            var a1 = r1 * r1 * Math.Acos((d * d + r1 * r1 - r2 * r2) / (2 * d * r1));
            var a2 = r2 * r2 * Math.Acos((d * d + r2 * r2 - r1 * r1) / (2 * d * r2));
            var a3 = 0.5 * Math.Sqrt((-d + r1 + r2) * (d + r1 - r2) * (d - r1 + r2) * (d + r1 + r2));
            return a1 + a2 - a3;
        }

        public static double UnionArea(double r1, double r2, double d)
            => Math.PI * r1 * r1 + Math.PI * r2 * r2 - LensArea(r1, r2, d);

        private static float Distance(float ax, float az, float bx, float bz)
        {
            var dx = ax - bx;
            var dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private bool CoversEveryType(int cluster, int[] types, float x, float z)
        {
            foreach (var type in types)
                if (!TypeCoversVanilla(cluster, type, x, z)) return false;
            return true;
        }

        private int[] TypesIn(int cluster)
        {
            // Sized for every node being a distinct type, then trimmed to the types found, in
            // first-seen order.
            var types = new int[_nodes.Length];
            var count = 0;
            for (var i = 0; i < _nodes.Length; i++)
            {
                if (_cluster[i] != cluster || Array.IndexOf(types, _nodes[i].Type, 0, count) >= 0) continue;
                types[count++] = _nodes[i].Type;
            }
            Array.Resize(ref types, count);
            return types;
        }

        private int BuildClusters(float linkSlack)
        {
            var parent = new int[_nodes.Length];
            for (var i = 0; i < parent.Length; i++) parent[i] = i;

            var order = new int[_nodes.Length];
            for (var i = 0; i < order.Length; i++) order[i] = i;
            // Larger ranges come first, so big stations become the anchors that smaller ones join.
            Array.Sort(order, ComparePriority);

            var admitted = new bool[_nodes.Length];

            var roots = new int[_nodes.Length];
            var rootDistance = new float[_nodes.Length];
            // Take ranges of 20 m in this order. Workbench W1 at x 0 reaches nothing and is
            // admitted. Forge F at x 15 links W1 and takes it. Workbench W2 at x 30 reaches only
            // F, whose cluster already holds a workbench, so W2 is a duplicate.
            foreach (var s in order)
            {
                var rootCount = CollectLinkedRoots(s, linkSlack, parent, admitted, roots, rootDistance);
                var accepted = AcceptRoots(s, parent, admitted, roots, rootCount);

                // A station that reaches nothing is admitted as a new cluster. One that reaches
                // clusters but is refused by all of them is left out of every cluster.
                if (rootCount > 0 && accepted == 0)
                {
                    _duplicate[s] = true;
                }
                else
                {
                    admitted[s] = true;
                    // The new station becomes the root of each accepted cluster, which merges them
                    // into one.
                    for (var i = 0; i < accepted; i++) parent[roots[i]] = s;
                }
            }

            var clusterOf = new int[_nodes.Length];
            for (var i = 0; i < clusterOf.Length; i++) clusterOf[i] = -1;
            var next = 0;
            // Cluster numbers run from 0 with no gaps, ordered by each cluster's lowest node
            // index.
            for (var i = 0; i < _nodes.Length; i++)
            {
                var root = Find(parent, i);
                if (clusterOf[root] < 0) clusterOf[root] = next++;
                _cluster[i] = clusterOf[root];
            }

            return next;
        }

        // The roots whose membership reaches this station, nearest first.

        private int CollectLinkedRoots(int s, float linkSlack, int[] parent, bool[] admitted,
            int[] roots, float[] rootDistance)
        {
            var count = 0;
            for (var i = 0; i < _nodes.Length; i++)
            {
                // Only admitted stations count, so a duplicate never pulls a later station in.
                if (!admitted[i] || !AreLinked(in _nodes[s], in _nodes[i], linkSlack)) continue;

                var root = Find(parent, i);
                var distance = Distance(in _nodes[s], in _nodes[i]);
                var existing = Array.IndexOf(roots, root, 0, count);
                if (existing >= 0)
                {
                    // A cluster reached by several members keeps its smallest distance, and that
                    // distance sets its place after the sort.
                    rootDistance[existing] = Math.Min(rootDistance[existing], distance);
                }
                else
                {
                    roots[count] = root;
                    rootDistance[count] = distance;
                    count++;
                }
            }

            // The distance array is the sort key and roots is carried along with it.
            Array.Sort(rootDistance, roots, 0, count);
            return count;
        }

        // A cluster is one station of each type, so a type already in one refuses the whole
        // cluster.

        private int AcceptRoots(int s, int[] parent, bool[] admitted, int[] roots, int rootCount)
        {
            // Holds the new station's type plus the types of every cluster accepted so far. That
            // is at most one entry per node plus one.
            var seen = new int[_nodes.Length + 1];
            seen[0] = _nodes[s].Type;
            var seenCount = 1;
            var accepted = 0;
            for (var r = 0; r < rootCount; r++)
            {
                // A refused cluster does not stop the loop; farther clusters are still tried
                // against the types gathered so far.
                if (TypesConflict(roots[r], parent, admitted, seen, seenCount)) continue;

                for (var i = 0; i < _nodes.Length; i++)
                    if (admitted[i] && Find(parent, i) == roots[r]) seen[seenCount++] = _nodes[i].Type;
                roots[accepted++] = roots[r];
            }
            return accepted;
        }

        private bool TypesConflict(int root, int[] parent, bool[] admitted, int[] seen, int seenCount)
        {
            for (var i = 0; i < _nodes.Length; i++)
                if (admitted[i] && Find(parent, i) == root && Array.IndexOf(seen, _nodes[i].Type, 0, seenCount) >= 0)
                    return true;
            return false;
        }

        private int ComparePriority(int a, int b)
        {
            // The arguments are swapped so larger ranges sort first. The later keys make the order
            // total, since Array.Sort is not stable.
            var byRange = _nodes[b].Range.CompareTo(_nodes[a].Range);
            if (byRange != 0) return byRange;

            var byOrder = _nodes[a].Order.CompareTo(_nodes[b].Order);
            if (byOrder != 0) return byOrder;

            var byX = _nodes[a].X.CompareTo(_nodes[b].X);
            if (byX != 0) return byX;

            var byZ = _nodes[a].Z.CompareTo(_nodes[b].Z);
            return byZ != 0 ? byZ : a.CompareTo(b);
        }

        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                // Path halving points each visited node at its grandparent, which shortens later
                // lookups.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

    }
}
