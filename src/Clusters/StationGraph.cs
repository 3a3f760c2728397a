/*
 * Groups stations into clusters once, at construction, and then answers coverage queries against
 * those fixed clusters. BuildClusters visits stations largest bubble first and merges each into
 * the already formed clusters it links to, as long as no cluster ends up holding two stations of
 * one type. A station that links to clusters but can join none is flagged duplicate and left in a
 * cluster of its own. The per-station arrays _cluster and _duplicate, filled there, drive every
 * query, while _stamp and _stampId are scratch state reused by FindLinked. The area helpers sample
 * a cluster's coverage on a grid, and LensArea and UnionArea give exact two-circle figures.
 */
using System;

namespace BenchLink.Clusters
{
    internal sealed class StationGraph
    {
        private readonly StationNode[] _nodes;
        private readonly int[] _cluster;
        /// <summary>
        /// Indexed by cluster id, not by station; cluster ids stay below the node count, so it
        /// always fits. A cluster counts as marked for the current FindLinked call when its entry
        /// equals _stampId, so the array never needs clearing between calls.
        /// </summary>
        private readonly int[] _stamp;
        private readonly bool[] _duplicate;
        private int _stampId;

        public StationGraph(StationNode[] nodes, float linkSlack)
        {
            // The array is kept by reference, so the clusters computed below describe it only as
            // it is now; later changes by the caller are not re-clustered.
            _nodes = nodes;
            _cluster = new int[nodes.Length];
            _stamp = new int[nodes.Length];
            _duplicate = new bool[nodes.Length];
            // Must run after the arrays above exist, since it writes _duplicate and _cluster.
            ClusterCount = BuildClusters(linkSlack);
        }

        public int Count => _nodes.Length;
        public int ClusterCount { get; }
        public StationNode this[int index] => _nodes[index];
        public int ClusterOf(int index) => _cluster[index];
        public bool IsDuplicate(int index) => _duplicate[index];
        public bool HasDuplicates
        {
            get
            {
                foreach (var d in _duplicate)
                    if (d) return true;
                return false;
            }
        }

        // The nearest non-duplicate station of `type` whose own bubble
        // covers (x, z).
        public int FindPrimaryCovering(float x, float z, int type)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (var i = 0; i < _nodes.Length; i++)
            {
                if (_nodes[i].Type != type || _duplicate[i] || !Covers(i, x, z)) continue;
                var d = Distance(_nodes[i].X, _nodes[i].Z, x, z);
                // The strict comparison keeps the lower index on an exact distance tie; -1 remains
                // when no non-duplicate station of the type covers the point.
                if (d >= bestDist) continue;
                best = i;
                bestDist = d;
            }
            return best;
        }

        // How many stations belong to the cluster.
        public int ClusterSize(int cluster)
        {
            var n = 0;
            for (var i = 0; i < _cluster.Length; i++)
                if (_cluster[i] == cluster) n++;
            return n;
        }

        public static float Distance(in StationNode a, in StationNode b) =>
            Distance(a.X, a.Z, b.X, b.Z);

        /// <summary>
        /// Strict, using the larger range: ranges 10 and 20 with slack 2 link when the centres are
        /// under 22 apart, so the smaller bubble need not reach the other centre.
        /// </summary>
        public static bool AreLinked(in StationNode a, in StationNode b, float linkSlack) =>
            Distance(in a, in b) < Math.Max(a.Range, b.Range) + linkSlack;

        /// <summary>
        /// Strict, so a point exactly Range away is outside.
        /// </summary>
        public bool Covers(int index, float x, float z) =>
            Distance(_nodes[index].X, _nodes[index].Z, x, z) < _nodes[index].Range;

        // The nearest station of `type` in any cluster that has a bubble
        // covering (x, z), or -1 when no bubble covers it.
        public int FindLinked(float x, float z, int type)
        {
            // Bumping the stamp invalidates every mark from the previous call in one step. Every
            // bubble covering the point, of any type and including duplicates, marks its whole
            // cluster.
            _stampId++;
            var reached = false;
            for (var i = 0; i < _nodes.Length; i++)
            {
                if (!Covers(i, x, z)) continue;
                _stamp[_cluster[i]] = _stampId;
                reached = true;
            }
            if (!reached) return -1;

            var best = -1;
            var bestDist = float.MaxValue;
            for (var i = 0; i < _nodes.Length; i++)
            {
                // The chosen station only has to sit in a marked cluster; its own bubble may not
                // cover the point. The result is also -1 when the reached clusters hold no station
                // of the type.
                if (_nodes[i].Type != type || _stamp[_cluster[i]] != _stampId) continue;
                var d = Distance(_nodes[i].X, _nodes[i].Z, x, z);
                if (d >= bestDist) continue;
                best = i;
                bestDist = d;
            }
            return best;
        }

        // Does this cluster's own vanilla bubbles reach (x, z) for one type?
        // Deliberately ignores `duplicate`.
        public bool TypeCoversVanilla(int cluster, int type, float x, float z)
        {
            for (var i = 0; i < _nodes.Length; i++)
                if (_cluster[i] == cluster && _nodes[i].Type == type && Covers(i, x, z))
                    return true;
            return false;
        }

        public bool ClusterCovers(int cluster, float x, float z)
        {
            for (var i = 0; i < _nodes.Length; i++)
                if (_cluster[i] == cluster && Covers(i, x, z))
                    return true;
            return false;
        }

        // Area of the cluster's own coverage, as (allTypesCovered, anyTypeCovered)
        // in m^2. Point sampling with a doubling cell size (until at most maxCells
        // cells span the bounds) keeps worst-case cost fixed however far the bubbles
        // spread; covered cells are summed, so a double-covered arc is not counted twice.
        public (double allTypes, double anyType) EstimateAreas(int cluster, int maxCells)
        {
            var (minX, minZ, maxX, maxZ) = ClusterBounds(cluster);
            var cell = 1f;
            // Example: bounds of 100 by 60 with maxCells 1000 give 6000 cells at size 1, 1500 at 2
            // and 375 at 4, so the cell size ends at 4.
            while (((maxX - minX) / cell) * ((maxZ - minZ) / cell) > maxCells)
                cell *= 2f;

            var types = TypesIn(cluster);
            long all = 0;
            long any = 0;
            // Samples sit at cell centres, half a cell in from the lower bounds.
            for (var x = minX + cell / 2f; x < maxX; x += cell)
                for (var z = minZ + cell / 2f; z < maxZ; z += cell)
                {
                    if (!ClusterCovers(cluster, x, z)) continue;
                    any++;
                    // A point counts toward allTypes only when every type present in the cluster
                    // reaches it. A duplicate sits in its own cluster, so it never adds to another
                    // cluster's figures.
                    if (CoversEveryType(cluster, types, x, z)) all++;
                }

            var cellArea = (double)cell * cell;
            return (all * cellArea, any * cellArea);
        }

        // Axis-aligned bounds of a cluster's own bubbles.
        public (float minX, float minZ, float maxX, float maxZ) ClusterBounds(int cluster)
        {
            // For a cluster id with no members, the bounds come back inverted: MaxValue as the
            // minimum and MinValue as the maximum.
            var minX = float.MaxValue; var maxX = float.MinValue;
            var minZ = float.MaxValue; var maxZ = float.MinValue;
            for (var i = 0; i < _nodes.Length; i++)
            {
                if (_cluster[i] != cluster) continue;
                minX = Math.Min(minX, _nodes[i].X - _nodes[i].Range);
                maxX = Math.Max(maxX, _nodes[i].X + _nodes[i].Range);
                minZ = Math.Min(minZ, _nodes[i].Z - _nodes[i].Range);
                maxZ = Math.Max(maxZ, _nodes[i].Z + _nodes[i].Range);
            }
            return (minX, minZ, maxX, maxZ);
        }

        // Row-major (width * height) flags, cell centres at
        // (minX, minZ) + index * cellSize.
        public bool[] CoverageMask(
            int cluster, float minX, float minZ, float cellSize, int width, int height)
        {
            var mask = new bool[width * height];
            for (var z = 0; z < height; z++)
            {
                // Each sample is the centre of its cell, half a cell past minX or minZ plus the
                // index times cellSize.
                var wz = minZ + (z + 0.5f) * cellSize;
                for (var x = 0; x < width; x++)
                    mask[z * width + x] = ClusterCovers(cluster, minX + (x + 0.5f) * cellSize, wz);
            }
            return mask;
        }

        // Area of the intersection of two circles with radii r1 and r2 whose
        // centres lie d apart.
        public static double LensArea(double r1, double r2, double d)
        {
            // Circles that are apart or only touching share no area.
            if (d >= r1 + r2) return 0d;
            // One circle lies inside the other, which includes d = 0, so the overlap is the whole
            // smaller circle.
            if (d <= Math.Abs(r1 - r2))
            {
                var rm = Math.Min(r1, r2);
                return Math.PI * rm * rm;
            }
            // a and b are the circular sectors, each from the angle at one centre found by the law
            // of cosines, and c is the kite between the centres and the two crossing points. For
            // example, with r1 = r2 = 1 and d = 1, each Acos gives π/3 ≈ 1.0472, c = 0.5·√3 ≈
            // 0.8660, and the lens area is about 1.2284.
            var a = r1 * r1 * Math.Acos((d * d + r1 * r1 - r2 * r2) / (2 * d * r1));
            var b = r2 * r2 * Math.Acos((d * d + r2 * r2 - r1 * r1) / (2 * d * r2));
            var c = 0.5 * Math.Sqrt((-d + r1 + r2) * (d + r1 - r2) * (d - r1 + r2) * (d + r1 + r2));
            return a + b - c;
        }

        public static double UnionArea(double r1, double r2, double d)
        {
            // By inclusion-exclusion, two unit circles 1 apart cover 2π − 1.2284 ≈ 5.0548.
            return Math.PI * r1 * r1 + Math.PI * r2 * r2 - LensArea(r1, r2, d);
        }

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
            var types = new int[_nodes.Length];
            var n = 0;
            for (var i = 0; i < _nodes.Length; i++)
            {
                // A linear IndexOf over the n types found so far keeps each type once; the array
                // is then trimmed to n.
                if (_cluster[i] != cluster || Array.IndexOf(types, _nodes[i].Type, 0, n) >= 0) continue;
                types[n++] = _nodes[i].Type;
            }
            Array.Resize(ref types, n);
            return types;
        }

        private int BuildClusters(float linkSlack)
        {
            // Union-find over station indices; every station starts as its own root.
            var parent = new int[_nodes.Length];
            for (var i = 0; i < parent.Length; i++) parent[i] = i;

            var order = new int[_nodes.Length];
            for (var i = 0; i < order.Length; i++) order[i] = i;
            // The priority order decides which station of a contested type stays primary: the
            // earlier one is admitted first, and a later station of the same type linked to that
            // cluster is refused.
            Array.Sort(order, ComparePriority);

            var admitted = new bool[_nodes.Length];
            var roots = new int[_nodes.Length];
            var rootDistance = new float[_nodes.Length];

            foreach (var candidate in order)
            {
                var rootCount = CollectLinkedRoots(candidate, linkSlack, parent, admitted, roots, rootDistance);
                var accepted = AcceptRoots(candidate, parent, admitted, roots, rootCount);

                // Example: forge A (range 20) is admitted, then forge B (range 10) 15 apart links
                // to it; A's cluster already holds a forge, so B is flagged. A flagged station is
                // never admitted and stays its own parent, so it becomes a singleton cluster that
                // no later station can link through. A station that links to nothing is admitted
                // alone.
                if (rootCount > 0 && accepted == 0)
                {
                    _duplicate[candidate] = true;
                    continue;
                }

                admitted[candidate] = true;
                // The candidate is still its own root, so hanging each accepted root under it
                // merges them into one cluster rooted at the candidate. Rejected roots stay
                // separate clusters.
                for (var i = 0; i < accepted; i++) parent[roots[i]] = candidate;
            }

            // Roots are compacted into cluster ids 0, 1, … in order of each cluster's lowest
            // station index; next ends as the cluster count.
            var remap = new int[_nodes.Length];
            for (var i = 0; i < remap.Length; i++) remap[i] = -1;
            var next = 0;
            for (var i = 0; i < _nodes.Length; i++)
            {
                var root = Find(parent, i);
                if (remap[root] < 0) remap[root] = next++;
                _cluster[i] = remap[root];
            }
            return next;
        }

        // The distinct clusters that link to s (centre distance < max(rangeA,
        // rangeB) + slack), each once at its closest linked station, sorted
        // nearest-first.
        private int CollectLinkedRoots(
            int s, float linkSlack, int[] parent, bool[] admitted, int[] roots, float[] rootDistance)
        {
            var n = 0;
            for (var i = 0; i < _nodes.Length; i++)
            {
                // Only admitted stations count, so duplicates and stations not yet visited are
                // never linked to.
                if (!admitted[i] || !AreLinked(_nodes[s], _nodes[i], linkSlack)) continue;
                var root = Find(parent, i);
                var d = Distance(_nodes[s], _nodes[i]);
                // roots and rootDistance are parallel arrays; a second linked station in a known
                // cluster can only lower that cluster's distance.
                var at = Array.IndexOf(roots, root, 0, n);
                if (at >= 0)
                {
                    rootDistance[at] = Math.Min(rootDistance[at], d);
                    continue;
                }
                roots[n] = root;
                rootDistance[n] = d;
                n++;
            }
            // Sorts the distances as keys and carries the roots along, so roots[0] becomes the
            // nearest cluster.
            Array.Sort(rootDistance, roots, 0, n);
            return n;
        }

        // Walk the roots nearest-first, accepting those whose type our own
        // cluster doesn't already hold.
        private int AcceptRoots(int s, int[] parent, bool[] admitted, int[] roots, int rootCount)
        {
            // Holds the candidate's type plus one entry per admitted station in the accepted
            // clusters, so the length always suffices.
            var types = new int[_nodes.Length + 1];
            types[0] = _nodes[s].Type;
            var typeCount = 1;

            var accepted = 0;
            for (var r = 0; r < rootCount; r++)
            {
                // A cluster that clashes with the candidate or with a nearer accepted cluster is
                // skipped, but farther clusters are still tried. For example, a workbench near two
                // clusters that each hold a forge joins only the nearer one.
                if (TypesConflict(roots[r], parent, admitted, types, typeCount)) continue;

                for (var i = 0; i < _nodes.Length; i++)
                    if (admitted[i] && Find(parent, i) == roots[r])
                        types[typeCount++] = _nodes[i].Type;
                // Compacts the accepted roots to the front in place; accepted never exceeds r, so
                // no unread entry is overwritten.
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

        // Claim order: a larger bubble claims first, then the lower Order,
        // then position.
        // A strict ordering with no ties (the index breaks them), so the sort
        // is deterministic on any input.
        private int ComparePriority(int a, int b)
        {
            // Comparing b against a makes range descending; Order, X and Z then sort ascending.
            var range = _nodes[b].Range.CompareTo(_nodes[a].Range);
            if (range != 0) return range;
            var order = _nodes[a].Order.CompareTo(_nodes[b].Order);
            if (order != 0) return order;
            var x = _nodes[a].X.CompareTo(_nodes[b].X);
            if (x != 0) return x;
            var z = _nodes[a].Z.CompareTo(_nodes[b].Z);
            return z != 0 ? z : a.CompareTo(b);
        }

        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                // Path halving: each step points a node at its grandparent, so later Find calls
                // take shorter walks.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }
    }
}
