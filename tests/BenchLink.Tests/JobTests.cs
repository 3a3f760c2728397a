/*
 * Drives the example program end to end: each test feeds a list of player commands through
 * Example.Run in a new folder and matches the text it prints. Output of the "screen" command
 * begins with "player at ", so splitting on that phrase gives one piece per screen dump, with
 * piece 0 holding what came before the first one. Positions in commands read x then z, with an
 * optional height. Pieces are numbered from 1 in the order they are placed, as "piece 3: iron_gate
 * at (-15, 0, 0)" shows. A folder made with config text starts the program with those settings;
 * without it, the program writes its defaults.
 */
using System.IO;
using Xunit;

namespace BenchLink.Tests
{
    // Each job as the player meets it, through the start.
    public class JobTests
    {
        /// <summary>
        /// benchlink runs before anything is placed, so it finds no stations, and no feature is
        /// reported off. The config then on disk must hold every setting with its default. A second
        /// run with LinkSlack edited to 5 must report 5, so the file is read back at start.
        /// </summary>
        [Fact]
        public void StartAnswersTheCommandInEnglishAndKeepsItsSettings()
        {
            var folder = Example.NewFolder();
            var output = Example.Run(folder, "benchlink", "place workbench 0 0", "move 0 -1", "hover 1");
            Assert.Contains("BenchLink: LinkSlack 0, 0 stations loaded\nNo stations within 100 m of you.", output);
            Assert.Contains("[Left Shift + E] Show linked stations", output);
            Assert.DoesNotContain("is off", output);

            var config = Path.Combine(folder.FullName, Example.ConfigPath);
            var saved = File.ReadAllText(config);
            foreach (var key in new[] { "LinkSlack = 0", "Indicator = WhileBuilding", "HighlightDuration = 3", "MapCoverage = True", "[Debug]", "DisabledFeatures =" })
                Assert.Contains(key, saved);
            File.WriteAllText(config, saved.Replace("LinkSlack = 0", "LinkSlack = 5"));
            Assert.Contains("BenchLink: LinkSlack 5, 0 stations loaded", Example.Run(folder, "benchlink"));
        }

        /// <summary>
        /// The workbench at 0 and the forge at 15 form one cluster. The first gate at -15 is 15 m
        /// from the workbench but 30 m from the forge, yet it is placed as piece 3. The gate at -40
        /// is 40 m from the workbench and is refused, and no stonecutter exists for the wall. The
        /// count of 2 loaded shows that only stations are counted. After the workbench (piece 1) is
        /// removed, a gate at (-15, 2) is refused, and the run ends on that message.
        /// </summary>
        [Fact]
        public void BuildingNearAnyStationOfAClusterCountsForEveryTypeInIt()
        {
            var output = Example.Run(Example.NewFolder(), "place workbench 0 0", "place forge 15 0", "place iron_gate -15 0", "place iron_gate -40 0",
                "place stone_wall 5 5", "hammer forge", "benchlink", "remove 1", "place iron_gate -15 2");
            Assert.Contains("piece 3: iron_gate at (-15, 0, 0)\niron_gate not placed\n[centre] Needs a Forge in range\n" +
                            "stone_wall not placed\n[centre] Needs a Stonecutter in range\nBenchLink: LinkSlack 0, 2 stations loaded", output);
            Assert.EndsWith("iron_gate not placed\n[centre] Needs a Forge in range\n", output);
        }

        /// <summary>
        /// The player starts at the origin, so the forge at (5, 10) is sqrt(25 + 100) ≈ 11.2 m
        /// away. As a second forge, it forms a cluster of its own. "vanilla" counts the area where
        /// every type in the cluster is in range by itself, and "linked" the area where any bench
        /// is, so the two match for a lone station. The stations near x = 200 count as loaded but
        /// aren't listed, and at (500, 500) none are near.
        /// </summary>
        [Fact]
        public void CommandListsTheClustersNearThePlayer()
        {
            var output = Example.Run(Example.NewFolder(), "place workbench 0 0", "place forge 15 0", "place forge 5 10", "place workbench 200 0",
                "place stonecutter 210 0", "benchlink", "move 500 500", "benchlink");
            Assert.Contains("""
                BenchLink: LinkSlack 0, 5 stations loaded
                Cluster 0 (2 stations)
                  [0] Workbench level 1, range 20 m, 0 m from you, you are in range
                  [1] Forge level 1, range 20 m, 15 m from you, you are in range
                  links:
                  [0]-[1] 15 m
                  area with every type in range: vanilla 678 m2, linked 1,850 m2 (any bench in range)
                Cluster 1 (1 stations)
                  [2] Forge level 1, range 20 m, 11.2 m from you, you are in range, duplicate type: not linked
                  area with every type in range: vanilla 1,264 m2, linked 1,264 m2 (any bench in range)
                BenchLink: LinkSlack 0, 5 stations loaded
                No stations within 100 m of you.
                """, output);
        }

        /// <summary>
        /// While a building tool is held, the linked pair (pieces 1 and 2) is drawn gold, and the
        /// lone workbench 100 m away (piece 3) isn't drawn from the origin. Hovering piece 2 turns
        /// its ring blue. At (100, 0) only piece 3 shows, untinted, and putting the hammer away
        /// clears every marker.
        /// </summary>
        [Fact]
        public void RangeIndicatorShowsTheClustersAroundThePlayerWhileBuilding()
        {
            const string gold = "tint RGBA(0.94, 0.69, 0.29, 0.60), 63 segments";
            var output = Example.Run(Example.NewFolder(), "place workbench 0 0", "place forge 15 0", "place workbench 100 0", "hammer wood_floor", "screen",
                "hover 2", "screen", "hover off", "move 100 0", "screen", "hammer off", "screen");
            var screens = output.Split("player at ");
            Assert.Contains($"marker of piece 1: radius 20, {gold}", screens[1]);
            Assert.Contains($"marker of piece 2: radius 20, {gold}", screens[1]);
            Assert.DoesNotContain("piece 3", screens[1]);
            Assert.Contains("marker of piece 2: radius 20, tint RGBA(0.60, 0.80, 1.00, 0.60)", screens[2]);
            Assert.Contains("marker of piece 3: radius 20, tint none", screens[3]);
            Assert.DoesNotContain("piece 1", screens[3]);
            Assert.DoesNotContain("marker", screens[4]);

            // With Indicator = Off, holding the hammer draws nothing, but hovering piece 1 still
            // shows its own ring alone, untinted.
            output = Example.Run(Example.NewFolder("[Look]\nIndicator = Off\n"), "place workbench 0 0", "place forge 15 0", "hammer wood_floor", "screen", "hover 1", "screen");
            screens = output.Split("player at ");
            Assert.DoesNotContain("marker", screens[1]);
            Assert.Contains("marker of piece 1: radius 20, tint none", screens[2]);
            Assert.DoesNotContain("piece 2", screens[2]);
        }

        [Fact]
        public void NoticesTellOfADuplicateJustPlacedAndOfAChangedCluster()
        {
            // The forge at (5, 10) duplicates the one at 15, so its notice shows at once with
            // alpha 1 and later screens catch it fading to 0. Removing piece 2, the forge at 15,
            // brings the change notice after the 4 s wait and before piece 4. The workbench 300 m
            // away brings none, so the output ends with its placement line.
            var output = Example.Run(Example.NewFolder(), "place workbench 0 0", "place forge 15 0", "place forge 5 10", "screen", "wait 2.5", "screen", "wait 2", "screen",
                "remove 2", "wait 4", "place workbench 300 0", "wait 4");
            Assert.Contains("[centre] Duplicate Forge: it won't extend the cluster\nplayer at (0, 0, 0) facing 0, hammer off\n" +
                            "centre \"Duplicate Forge: it won't extend the cluster\" alpha 1\n", output);
            // Fading from 3 s after it was shown, where the game would keep it a second longer.
            Assert.Contains("centre \"Duplicate Forge: it won't extend the cluster\" alpha 0.38\n", output);
            Assert.Contains("centre \"Duplicate Forge: it won't extend the cluster\" alpha 0\n[centre] Cluster Forge changed!\npiece 4", output);
            Assert.EndsWith("piece 4: workbench at (300, 0, 0)\n", output);
        }

        [Fact]
        public void AltUseLightsTheWholeCluster()
        {
            // With the chopping block at (1, 1) beside it, the workbench reads Level 2 of 3. The
            // mod takes alt-use on piece 1 (use: False) and lights both stations with glows and
            // screen markers. Turning to 180 moves the workbench marker to (960, 1010) with its
            // arrow at 180 and pins the forge's at x = 70 with its arrow at 270. After 4 s all of
            // it is gone, and a plain use opens the station. Alt-use on the lone workbench (piece
            // 4) or the duplicate forge (piece 5) says why nothing is linked.
            var output = Example.Run(Example.NewFolder(), "place workbench 0 0", "place chopping_block 1 1", "place forge 15 0", "move 0 -1", "hover 1", "use 1 alt",
                "screen", "move 0 -1 0 180", "screen", "wait 4", "screen", "use 1", "place workbench 100 0", "move 100 -1", "use 4 alt",
                "move 0 -1", "place forge 5 10", "use 5 alt");
            var screens = output.Split("player at ");
            Assert.Contains("[Left Shift + E] Show linked stations\nuse: False\n[top-left] Showing 2 linked stations", screens[0]);
            Assert.Contains("glow on piece 1", screens[1]);
            Assert.Contains("glow on piece 3", screens[1]);
            Assert.Contains("marker at (960, 624.8): \"Workbench / Level 2 of 3 · 1 m\", arrow at 0 degrees", screens[1]);
            Assert.Contains("\"Forge / Level 1 of 2 · 15 m\"", screens[1]);
            Assert.Contains("marker at (960, 1010): \"Workbench / Level 2 of 3 · 1 m\", arrow at 180 degrees", screens[2]);
            Assert.Contains("marker at (70, 545.9): \"Forge / Level 1 of 2 · 15 m\", arrow at 270 degrees", screens[2]);
            Assert.DoesNotContain("glow", screens[3]);
            Assert.DoesNotContain("marker", screens[3]);
            Assert.Contains("use: True\n", screens[3]);
            Assert.Contains("[top-left] Workbench stands on its own: no linked stations", screens[3]);
            Assert.EndsWith("use: False\n[top-left] Forge is a duplicate type here: not linked\n", output);
        }

        [Fact]
        public void MapsShadeWhatEachClusterCovers()
        {
            // Each cluster's image is centred on it under the small map. The pair spans x from -20
            // to 35, centre 7.5, so it shows at 107.5 and is 56 wide, against 41 for the lone
            // workbench; linked clusters are gold and lone ones white. Moving 50 m turns 107.5
            // into 57.5. Once a forge joins at 105, the second cluster spans 80 to 125 with centre
            // 102.5, which shows at 152.5. The large map halves the sizes.
            var output = Example.Run(Example.NewFolder(), "place workbench 0 0", "place forge 15 0", "place workbench 100 0", "map small", "screen", "map large",
                "screen", "map small", "move 50 0", "screen", "place forge 105 0", "wait 1", "screen", "map off", "screen");
            var screens = output.Split("player at ");
            Assert.Contains("image under MapSmall at (107.5, 100) size (56, 41): 7368 lit texels, colour 240 176 74", screens[1]);
            Assert.Contains("image under MapSmall at (200, 100) size (41, 41): 5024 lit texels, colour 255 255 255", screens[1]);
            Assert.Contains("image under MapLarge at (503.8, 500) size (28, 20.5)", screens[2]);
            Assert.DoesNotContain("MapSmall", screens[2]);
            Assert.Contains("image under MapSmall at (57.5, 100) size (56, 41)", screens[3]);
            Assert.Contains("image under MapSmall at (152.5, 100) size (46, 41): 5824 lit texels, colour 240 176 74", screens[4]);
            Assert.DoesNotContain("image", screens[5]);

            output = Example.Run(Example.NewFolder("[Look]\nMapCoverage = false\n"), "place workbench 0 0", "map small", "screen");
            Assert.DoesNotContain("image", output);
        }

        [Fact]
        public void RangeRingsLieOnFloorsAndGround()
        {
            // The workbench and both floors stand at height 3, the floor at 19 lying under the
            // edge of the 20 m ring. The ring's heights run from 0 to 3, so its segments rest on
            // the floors where there are any and on the ground elsewhere.
            var output = Example.Run(Example.NewFolder(), "place workbench 0 0 3", "place wood_floor 0 0 3", "place wood_floor 19 0 3", "move 0 0 3",
                "hammer wood_floor", "screen");
            Assert.Contains("marker of piece 1: radius 20, tint none, 63 segments at heights 0..3", output);
        }

        [Fact]
        public void FeaturesTurnedOffInTheConfigLeaveTheRestWorking()
        {
            // Turning the cluster highlight off leaves alt-use to the game: use is True and no
            // "Showing" notice appears. Placement notices, building through links, the gold ring
            // and the command still work. An unknown name only draws a warning, and the known one
            // is logged in its own spelling.
            var output = Example.Run(Example.NewFolder("[Debug]\nDisabledFeatures = cluster highlight, Nowhere\n"), "place workbench 0 0", "place forge 15 0",
                "place forge 5 10", "place iron_gate -15 0", "hover 1", "use 1 alt", "hover off", "hammer wood_floor", "screen", "benchlink");
            Assert.Contains("[Warning: Bench Link] DisabledFeatures: there is no feature called \"Nowhere\".", output);
            Assert.Contains("[Info: Bench Link] Feature \"Cluster highlight\" is off: turned off in the config.", output);
            Assert.Contains("hover: Workbench\n[E] Use\nuse: True\n", output);
            Assert.DoesNotContain("Showing", output);
            Assert.Contains("[centre] Duplicate Forge: it won't extend the cluster", output);
            Assert.Contains("piece 4: iron_gate at (-15, 0, 0)", output);
            Assert.Contains("marker of piece 1: radius 20, tint RGBA(0.94, 0.69, 0.29, 0.60), 63 segments at heights 0..0", output);
            Assert.Contains("Cluster 0 (2 stations)", output);
        }

        [Fact]
        public void DisabledFeaturesMatchAnyCaseAndSkipEmptyEntries()
        {
            // Blank entries and letter case are ignored. The info line is the first thing printed,
            // so no warning comes before it. No duplicate notice appears even though a second
            // forge is placed, and alt-use still shows the cluster.
            var output = Example.Run(Example.NewFolder("[Debug]\nDisabledFeatures = , PLACEMENT notice,,\n"), "place workbench 0 0", "place forge 15 0", "place forge 5 10",
                "move 0 -1", "use 1 alt");
            Assert.StartsWith("[Info: Bench Link] Feature \"Placement notice\" is off: turned off in the config.\npiece 1", output);
            Assert.DoesNotContain("Duplicate", output);
            Assert.Contains("[top-left] Showing 2 linked stations", output);
        }
    }
}
