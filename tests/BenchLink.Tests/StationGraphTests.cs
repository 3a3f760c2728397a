/*
 * Tests StationGraph, which groups stations on the x–z plane into clusters by distance and type,
 * using small hand-placed layouts. Each test builds a graph from nodes and a slack value. It then
 * checks cluster membership and counts, duplicate flags, and the FindLinked and
 * FindPrimaryCovering lookups. The node indices passed to queries follow each layout's array
 * order.
 */
using BenchLink.Clusters;
using Xunit;

namespace BenchLink.Tests
{
    public class StationGraphTests
    {
        private const int Workbench = 0, Forge = 1, Stonecutter = 2;

        /// <summary>
        /// Reorders arguments for the constructor, which takes range before type and order; range
        /// defaults to 20.
        /// </summary>
        private static StationNode Node(float x, float z, int type, long order, float range = 20f) => new StationNode(x, z, range, type, order);

        [Fact]
        public void StationsLinkStrictlyCloserThanTheLargerRangePlusSlack()
        {
            var atRange = new[] { Node(0, 0, Workbench, 1, 10f), Node(10, 0, Forge, 2, 10f) };
            // The nodes are exactly 10 apart with range 10, so zero slack keeps them apart and 0.5
            // slack links them.
            Assert.Equal(2, new StationGraph(atRange, 0f).ClusterCount);
            Assert.Equal(1, new StationGraph(atRange, 0.5f).ClusterCount);
            var smallOneShort = new[] { Node(0, 0, Workbench, 1, 5f), Node(15, 0, Forge, 2, 20f) };
            // A distance of 15 is under the larger range of 20, so the smaller range of 5 does not
            // block the link.
            Assert.Equal(1, new StationGraph(smallOneShort, 0f).ClusterCount);
        }

        [Fact]
        public void ASecondStationOfATypeIsLeftAloneAsDuplicate()
        {
            var graph = new StationGraph(new[] { Node(0, 0, Workbench, 1), Node(10, 0, Forge, 2), Node(0, 10, Forge, 3), Node(0, 26, Stonecutter, 4) }, 0f);
            Assert.Equal(graph.ClusterOf(0), graph.ClusterOf(1));
            Assert.True(graph.IsDuplicate(2));
            // The forge at (0,10) is a second forge in reach of the workbench, so it stays alone.
            Assert.Equal(1, graph.ClusterSize(graph.ClusterOf(2)));
            // Nothing links through a duplicate.
            Assert.Equal(1, graph.ClusterSize(graph.ClusterOf(3)));
            // The stonecutter is 26 from the workbench and about 27.9 from the kept forge, so it
            // is alone but not a duplicate.
            Assert.False(graph.IsDuplicate(3));
        }

        [Fact]
        public void TheLargerRangeThenTheLowerOrderClaimsFirst()
        {
            var graph = new StationGraph(new[] { Node(0, 0, Workbench, 5), Node(10, 0, Forge, 1, 10f), Node(-10, 0, Forge, 2) }, 0f);
            // Both forges are 10 away, and range 20 beats range 10 despite the higher order.
            Assert.True(graph.IsDuplicate(1));
            Assert.False(graph.IsDuplicate(2));

            graph = new StationGraph(new[] { Node(0, 0, Workbench, 5), Node(5, 0, Forge, 2), Node(-5, 0, Forge, 1) }, 0f);
            // With equal distance and range, order 1 at index 2 wins.
            Assert.True(graph.IsDuplicate(1));
            Assert.False(graph.IsDuplicate(2));
        }

        [Fact]
        public void AStationBridgesClustersUnlessTheyHoldTheSameType()
        {
            var bridged = new StationGraph(new[] { Node(0, 0, Workbench, 1), Node(36, 0, Forge, 2), Node(18, 0, Stonecutter, 3) }, 0f);
            // The stonecutter is 18 from each end, which are 36 apart, so it joins them.
            Assert.Equal(1, bridged.ClusterCount);

            // A workbench between two forges joins the nearer one.
            var split = new StationGraph(new[] { Node(0, 0, Forge, 1), Node(34, 0, Forge, 2), Node(16, 0, Workbench, 3) }, 0f);
            // The workbench is 16 from one forge and 18 from the other, so it joins the forge at
            // 0.
            Assert.Equal(split.ClusterOf(0), split.ClusterOf(2));
            Assert.NotEqual(split.ClusterOf(1), split.ClusterOf(2));
            Assert.False(split.IsDuplicate(1));
        }

        [Fact]
        public void FindLinkedReachesEveryTypeOfTheClustersCoveringThePoint()
        {
            var graph = new StationGraph(new[] { Node(0, 0, Workbench, 1), Node(15, 0, Forge, 2), Node(200, 0, Stonecutter, 3) }, 0f);
            // The point is 15 from the workbench but 30 from the forge, and the covering cluster
            // supplies the forge.
            Assert.Equal(1, graph.FindLinked(-15, 0, Forge));
            Assert.Equal(-1, graph.FindLinked(-15, 0, Stonecutter));
            Assert.Equal(-1, graph.FindLinked(-40, 0, Forge));
        }

        [Fact]
        public void FindPrimaryCoveringPassesOverDuplicates()
        {
            var graph = new StationGraph(new[] { Node(0, 0, Workbench, 1), Node(10, 0, Forge, 2), Node(0, 10, Forge, 3) }, 0f);
            // The duplicate is nearer, about 5.4 away, but the kept forge about 19.2 away is
            // returned.
            Assert.Equal(1, graph.FindPrimaryCovering(-5, 12, Forge));
            // Only the duplicate lies within 20 of this point, so nothing is found.
            Assert.Equal(-1, graph.FindPrimaryCovering(0, 25, Forge));
        }
    }
}
