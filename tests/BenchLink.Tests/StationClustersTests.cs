/*
 * Exercises StationClusters in this process: which station of a cluster covers a point, when the
 * graph is rebuilt, and when a change is reported. Place takes x then z, so a forge placed at 15,
 * 0 stands at (15, 0, 0). The short wait lets the stations start before Invalidate reads them.
 */
using BenchLink.Clusters;
using UnityEngine;
using Xunit;

namespace BenchLink.Tests
{
    public class StationClustersTests
    {
        [Fact]
        public void PreferLinkedSwapsADuplicateForThePrimaryCoveringThePoint()
        {
            Scene.Start();
            Scene.Place<CraftingStation>("workbench", 0, 0);
            var primary = Scene.Place<CraftingStation>("forge", 15, 0);
            var duplicate = Scene.Place<CraftingStation>("forge", 5, 10);
            Scene.Wait(0.1f);
            StationClusters.Invalidate();
            // (0, 0, 5) is about 15.8 m from the primary at (15, 0, 0), inside its 20 m, so the
            // primary is returned. (0, 0, 28) is 31.8 m from it but 18.7 m from the duplicate at
            // (5, 0, 10), which is kept.
            Assert.Same(primary, StationClusters.PreferLinked(duplicate, new Vector3(0f, 0f, 5f)));
            Assert.Same(duplicate, StationClusters.PreferLinked(duplicate, new Vector3(0f, 0f, 28f)));
        }

        [Fact]
        public void ALinkSlackChangeOrAnInvalidateRebuildsAtOnce()
        {
            Scene.Start();
            Scene.Place<CraftingStation>("workbench", 0, 0);
            Scene.Place<CraftingStation>("forge", 25, 0);
            Scene.Wait(0.1f);
            StationClusters.Invalidate();
            // The stations are 25 m apart: separate at slack 0, joined at 10, with no Invalidate
            // between.
            Assert.Equal(2, StationClusters.Graph.ClusterCount);
            BenchLinkConfig.LinkSlack.Value = 10f;
            Assert.Equal(1, StationClusters.Graph.ClusterCount);

            Scene.Place<CraftingStation>("forge", 100, 0);
            Scene.Wait(0.1f);
            // A station placed later isn't counted until Invalidate.
            Assert.Equal(2, StationClusters.Graph.Count);
            StationClusters.Invalidate();
            Assert.Equal(3, StationClusters.Graph.Count);
        }

        [Fact]
        public void AChangeIsReportedOnceAfterSettlingAndOnlyWhereItCoversThePlayer()
        {
            Scene.Start();
            var linked = new CraftingStation[2];
            for (var i = 0; i < 2; i++)
            {
                Scene.Place<CraftingStation>("workbench", 300 * i, 0);
                linked[i] = Scene.Place<CraftingStation>("forge", 300 * i + 15, 0);
                Scene.Place<CraftingStation>("forge", 300 * i + 5, 10);
            }
            Scene.Wait(0.1f);
            StationClusters.Invalidate();
            var reported = "";
            void Note()
            {
                StationClusters.Poll();
                if (StationClusters.TryTakeChanged(out var names)) reported += names + ";";
            }
            Scene.Wait(5f, Note);
            Assert.Equal("", reported);

            Object.Destroy(linked[0].gameObject);
            Object.Destroy(linked[1].gameObject);
            Scene.Wait(0.1f);
            StationClusters.Invalidate();
            Scene.Wait(2.5f, Note);
            // Nothing is reported without a change, nor within 2.5 s of losing both primaries.
            // Later only one name comes, for one of the two groups 300 m apart.
            Assert.Equal("", reported);
            Scene.Wait(5f, Note);
            Assert.Equal("$piece_forge;", reported);
        }
    }
}
