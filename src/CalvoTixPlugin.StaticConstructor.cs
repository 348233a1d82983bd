/*
 * Fills the plugin's static tables once, when the type is first used, with the fixed data the rest
 * of the partial class reads: world positions, outlines and sign triples for each island's plots,
 * barn, dock and yard placements, texture rectangles, colours, NPC text and the Lines table of
 * crops. Each island section writes its coordinate arrays first and then a Plot array that names
 * them, so an outline must be assigned above the Plot array that uses it. A few entries are
 * computed rather than written: ChDirOf, ChBedPoly, the Coffee and Kicia garden helpers,
 * GravelLinePts, GrcBedRect, and Mathf.Sin and Mathf.Cos. Those calls run in the order they
 * appear. Plots name their crop by its position in Lines, and many arrays are read in parallel
 * with another by index, so the order of entries is part of the data. The dictionaries and sets
 * created along the way start empty and, being static, are shared by every instance.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CalvoTix
{
    public partial class CalvoTixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A static constructor runs once per process, before the first instance of the plugin is
        /// created and before any static member is used. Its statements run top to bottom, so a
        /// line that reads another static field sees only what field initializers or the lines
        /// above have set; moving a block upward can hand a plot a null outline. If any line here
        /// throws, the runtime wraps it in a TypeInitializationException and the plugin type cannot
        /// be used for the rest of the process.
        /// </summary>
        static CalvoTixPlugin()
        {
            // ---------------- The Abbey ----------------
            AbPathVia = new float[] { AbDockE, AbDockN, 737f, 839f, 733.1f, 826f, 730.8f, 810f, 734.8f, 800f, 756.9f, 766f, 761.8f, 749f };
            // Two names, each paired by order with two floats of AbTreeFrom and two of AbTreeTo.
            AbTreeNames = new string[] { "tree_cypress (1)", "tree_cypress" };
            // Read two floats at a time: the first tree goes with 749.47, 749.23 and the second
            // with 752.91, 745.13. Against AbTreeTo that is a change of 8.53, 32.07 for the first
            // tree and 5.09, -13.83 for the second. A third name needs two more floats here and
            // two in AbTreeTo.
            AbTreeFrom = new float[] { 749.47f, 749.23f, 752.91f, 745.13f };
            // Both targets share 758 on the first axis and are 50 apart on the second, 781.3
            // against 731.3. The pairing with AbTreeNames is by order only, so swapping the two
            // names swaps which target each tree gets.
            AbTreeTo = new float[] { 758f, 781.3f, 758f, 731.3f };
            // Six ascending values from -9.96 to 8.88, spaced 3.48, 4.49, 3.66, 3.86 and 3.35
            // apart. They are not mirrored about 0: the two ends differ in size by 1.08.
            AbPortX = new float[] { -9.96f, -6.48f, -1.99f, 1.67f, 5.53f, 8.88f };
            // Two values 11.74 apart, -6.025 and 5.715. Like AbPortX and AbCasementX they are
            // single digits, not the 700s of AbPathVia and the Abbey plots.
            AbPortApseZ = new float[] { -6.025f, 5.715f };
            // Four ascending values with gaps of 8, 6.9 and 8.3. The outer two, -11.1 and 12.1,
            // reach past both ends of AbPortX.
            AbCasementX = new float[] { -11.1f, -3.1f, 3.8f, 12.1f };
            // Six floats per strip, four strips. The sixth value is 0 on the first two strips and
            // 1 on the last two, which is the index of the vineyard in AbbeyPlots that each pair
            // stands beside: 714.65, 798.87 is near the bay vineyard's sign at 725.8, 810.6, and
            // 772, 761.38 near the lower vineyard's sign at 756.4, 773.5. Reordering AbbeyPlots
            // leaves these pointing at the wrong vineyard.
            AbVineStrips = new float[]
            {
                714.65f, 798.87f, 60f, 26.9f, 3.2f, 0f,
                710.48f, 804.43f, 60f, 26.6f, 3f, 0f,
                772f, 761.38f, 159.2f, 29.8f, 3.6f, 1f,
                766.13f, 758.93f, 159.2f, 29.5f, 3.5f, 1f
            };
            // Five floats per bed, three beds, in the same order as the three garden beds in
            // AbbeyPlots. Each bed's sign stands a few units from its row's first two values:
            // 747.5, 788.8 by 754.35, 792.1, for example.
            AbBeds = new float[]
            {
                754.35f, 792.1f, 58.5f, 8.6f, 3f,
                757.38f, 787.13f, 58.5f, 8.6f, 3f,
                738.08f, 780.91f, 4.6f, 10f, 3.2f
            };
            // Crop numbers are positions in Lines: the two vineyards take 8 and the three beds 2,
            // 15 and 3, which are Carrots, Cabbages and Potatoes. Only the vineyards set tree.
            // Each signs array is one triple whose third value, 90, 315 or 238.5, lies between 0
            // and 360, as the third value of every written sign triple in this constructor does.
            // None of the five plots sets poly, quad or rect.
            AbbeyPlots = new Plot[]
            {
                new Plot { name = "the vineyard by the bay", tree = true, crop = 8, signs = new float[] { 725.8f, 810.6f, 90f } },
                new Plot { name = "the vineyard below the garden", tree = true, crop = 8, signs = new float[] { 756.4f, 773.5f, 315f } },
                new Plot { name = "the west garden bed", crop = 2, signs = new float[] { 747.5f, 788.8f, 238.5f } },
                new Plot { name = "the east garden bed", crop = 15, signs = new float[] { 751f, 783.5f, 238.5f } },
                new Plot { name = "the long garden bed", crop = 3, signs = new float[] { 742.3f, 782.2f, 90f } }
            };
            // Two floats on the small scale of AbCrateAt below, not the island scale of
            // AbbeyPlots. On the first axis it sits 4.15 from the nearer crate column: -17.85
            // against -22.
            AbBookAt = new float[] { -17.85f, 1.55f };
            // Eight pairs in two columns at -22 and -23.2, four steps of 0.9 from 4.1 to 6.8.
            AbCrateAt = new float[] { -22f, 4.1f, -22f, 5f, -22f, 5.9f, -22f, 6.8f, -23.2f, 4.1f, -23.2f, 5f, -23.2f, 5.9f, -23.2f, 6.8f };

            // ---------------- Chronos ----------------
            ChYard = new float[] { 542.77f, 390.29f, 284f };
            // Three floats in the layout of a sign triple: a position and 15 as third value. The
            // saw sits 15.23 more than ChYard on the first axis and 2.29 less on the second.
            ChSawAt = new float[] { 558f, 388f, 15f };
            // The pad's position is 8.23 and 3.21 from ChYard's on the two axes, about 8.83 away,
            // and its third value of 45 differs from ChYard's 284.
            ChPad = new float[] { 551f, 393.5f, 45f };
            // Doubled, 6.7 gives 13.4. Together with ChPadHalfWide doubled, that is 13.4 by 4.1,
            // an area of about 54.9.
            ChPadHalfLong = 6.7f;
            // 2.05 is less than a third of ChPadHalfLong's 6.7, so the two lengths describe a long
            // narrow strip, not a square.
            ChPadHalfWide = 2.05f;
            // Five vertices as first, second pairs. Lumber plot one's sign at 512, 688 stands
            // about 1.08 from the vertex 511.6, 689, at the edge of the wood.
            ChL1 = new float[] { 502.6f, 772.6f, 545.7f, 789.7f, 573.7f, 709.9f, 511.6f, 689f, 501.1f, 704f };
            // Nine vertices, 18 floats, spanning 521.5 to 638.7 on the first axis and 521.5 to
            // 636.8 on the second. Lumber plot two's sign, 552, 544.7, falls within both spans.
            ChL2 = new float[] { 521.5f, 586.1f, 563.1f, 636.8f, 610f, 635.3f, 638.7f, 598f, 621.3f, 542.9f, 563f, 521.5f, 555.5f, 537.5f, 550.5f, 552.5f, 538.5f, 565.5f };
            // Five vertices. Lumber plot three's sign, 806, 607, is about 4.8 from the vertex
            // 802.9, 610.7.
            ChL3 = new float[] { 780.2f, 661.4f, 833.1f, 662.9f, 874.7f, 648f, 825.6f, 586.1f, 802.9f, 610.7f };
            // Six vertices spanning 901.2 to 1026 and 290 to 441.5. Lumber plot four's sign at
            // 935, 287 is 3 below the lowest second value, 290 at 935.3, so it stands outside the
            // outline.
            ChL4 = new float[] { 999.5f, 441.5f, 1026f, 422f, 980.6f, 327.4f, 935.3f, 290f, 901.2f, 317.7f, 939f, 394.5f };
            // Four corners, eight floats. The sides measure about 5.15, from 582.1, 523.6 to
            // 586.6, 526.1, and 11.4, from 586.6, 526.1 to 592.6, 516.4, a narrow four-sided
            // shape.
            ChG1 = new float[] { 582.1f, 523.6f, 586.6f, 526.1f, 592.6f, 516.4f, 588f, 513.8f };
            // The same shape as ChG1, shifted: its corners lie 7.3, 4.8; 7.1, 4.6; 7.2, 4.6 and
            // 7.4, 4.6 from ChG1's, corner for corner.
            ChG2 = new float[] { 589.4f, 528.4f, 593.7f, 530.7f, 599.8f, 521f, 595.4f, 518.4f };
            // Four corners with sides of about 31.3, from 609.4, 521 to 630.3, 544.3, and 4.7,
            // from 630.3, 544.3 to 633.7, 541.1, far longer than ChG1 and ChG2.
            ChG3 = new float[] { 609.4f, 521f, 630.3f, 544.3f, 633.7f, 541.1f, 612.8f, 517.8f };
            // The four lumber plots take their outlines from ChL1 to ChL4 above. Each garden plot
            // gets poly and quad from two separate ChBedPoly calls with the same index, 0 to 2,
            // made now, so any static data ChBedPoly reads must already be set by this point. The
            // gardens carry an empty signs array and a label. Their crops 2, 15 and 3 are Carrots,
            // Cabbages and Potatoes; the last ChBlurbs line also names peas, which no plot here
            // grows.
            ChPlots = new Plot[]
            {
                new Plot { name = "lumber plot one", tree = true, crop = LogLine, size = 2, signs = new float[] { 512f, 688f, 180f }, poly = ChL1 },
                new Plot { name = "lumber plot two", tree = true, crop = LogLine, size = 2, signs = new float[] { 552f, 544.7f, 250f }, poly = ChL2 },
                new Plot { name = "lumber plot three", tree = true, crop = LogLine, size = 2, signs = new float[] { 806f, 607f, 225f }, poly = ChL3 },
                new Plot { name = "lumber plot four", tree = true, crop = LogLine, size = 2, signs = new float[] { 935f, 287f, 200f }, poly = ChL4 },
                new Plot { name = "garden plot one", label = "Garden 1", crop = 2, signs = new float[0], poly = ChBedPoly(0), quad = ChBedPoly(0) },
                new Plot { name = "garden plot two", label = "Garden 2", crop = 15, signs = new float[0], poly = ChBedPoly(1), quad = ChBedPoly(1) },
                new Plot { name = "garden plot three", label = "Garden 3", crop = 3, signs = new float[0], poly = ChBedPoly(2), quad = ChBedPoly(2) }
            };
            // Four lumber plots, the first four entries of ChPlots.
            ChBlurbs = new string[]
            {
                "Welcome to the Chronos timber yard. I keep the work book for the four woods across the islands. Talk to me and I will tell you how it works.",
                "Four lumber plots are for sale, each with a sign at the edge of its wood. My book on the table has them all.",
                "A lumber plot gives one bundle of logs in about ninety days. The woods are never clear cut: the trees stand as you see them.",
                "Bring a bundle of logs to the saw and use it there: it is sawn into lumber and set out here. Your own logs are sawn free.",
                "The two joined houses on the rise north-east of the lane are for sale as one, their walled garden with them. The garden's book is under the tent in the yard.",
                "The seed on my table is Chronos seed: carrots, potatoes, cabbages and peas, for farms on other islands. Bring me seed from another island's farm and the house garden can grow that crop."
            };
            // Calls a helper now, so ChHOut and anything ChDirOf reads must already hold their
            // values when this line runs.
            ChAxOut = ChDirOf(ChHOut);
            // Same helper as the line above. ChHAlong is read but never assigned in this
            // constructor, so its value comes from a constant or a field initializer. C# runs
            // static field initializers before the static constructor body, so that value is
            // already in place here.
            ChAxAlong = ChDirOf(ChHAlong);
            // At 1.5 on the middle axis, against ChFNeighP's 1.77. On the other two axes the two
            // positions are 5.56 and 11.935 apart, about 13.17 in all.
            ChFHouseP = new Vector3(31.86f, 1.5f, 45.395f);
            // Paired with ChFNeighQ as ChFHouseP is with ChFHouseQ. Its values are tens of units,
            // while ChFTree and ChFBush below are in the 500s and 600s.
            ChFNeighP = new Vector3(37.42f, 1.77f, 57.33f);
            // Unity's Quaternion constructor does not normalise. Both rotations are written unit
            // length: 2 × (0.0517² + 0.7052²) ≈ 0.99996 here, and 2 × (0.4513² + 0.5443²) ≈
            // 0.99986 for ChFNeighQ. An edit should keep the four components' squares summing to
            // 1.
            ChFHouseQ = new Quaternion(-0.0517f, -0.7052f, -0.7052f, 0.0517f);
            // In both rotations the second and third components are equal, and the first and
            // fourth have equal size: -0.5443 twice and ±0.4513 here.
            ChFNeighQ = new Quaternion(0.4513f, -0.5443f, -0.5443f, -0.4513f);
            // A two-value position on the island scale, 3 beyond ChG3's largest first value,
            // 633.7, unlike the Vector3 positions above it.
            ChFTree = new Vector2(636.7f, 516.3f);
            // About 12.3 from ChFTree: 4.9 less on the first axis and 11.3 more on the second.
            ChFBush = new Vector2(631.8f, 527.6f);
            // Five rows of two: a first value of 1 or -1, then a second value. The three rows with
            // 1 sit at 0.555, 5.555 and 7.555; the two with -1 at 1.995 and 3.995. Within each
            // group the steps are 2, apart from the step of 5 between the first two.
            ChWin1 = new float[][]
            {
                new float[] { 1f, 0.555f },
                new float[] { 1f, 5.555f },
                new float[] { 1f, 7.555f },
                new float[] { -1f, 1.995f },
                new float[] { -1f, 3.995f }
            };
            // Parallel to ChDoorSz, 13 entries each. The middle entry, index 6, has Sx 0 where Sz
            // peaks at 2.133. Sz mirrors about that entry and both ends are 0.
            ChDoorSx = new float[] { ChLeafHalf, ChLeafHalf, 0.6085f, 0.4905f, 0.3725f, 0.1865f, 0f, -0.1865f, -0.3725f, -0.4905f, -0.6085f, -0.6365f, -0.6365f };
            // Sz rises fastest at the ends, 0 to 1.577 in one step, and flattens toward the top,
            // where the last step is only 2.118 to 2.133.
            ChDoorSz = new float[] { 0f, 1.577f, 1.807f, 1.972f, 2.053f, 2.118f, 2.133f, 2.118f, 2.053f, 1.972f, 1.807f, 1.577f, 0f };
            // Two values, 3.2 and 10. ChRoomDoorS below is 1.8 more on the first and 0.3 more on
            // the second.
            ChRoomDoorN = new float[] { 3.2f, 10f };
            // Same two-value layout as ChRoomDoorN.
            ChRoomDoorS = new float[] { 5f, 10.3f };
            // Five titles, so an index into this array must stay between 0 and 4.
            PlannerTitles = new string[] { "Land Planner", "Tree planters", "Planter trees", "Planter fruit", "Potted plants" };

            // ---------------- Fey Valley ----------------
            FeyYard = new float[] { 32.5f, 256.5f, 0f };
            // Differs from FeyBarnWas only in the first value (8.5 against 17). Like every
            // barn array in this file, five floats ending 6, 4.6; only OasisBarnAt ends 8, 6.
            FeyBarnAt = new float[] { 8.5f, 253.5f, 0f, 6f, 4.6f };
            FeyBarnWas = new float[] { 17f, 253.5f, 0f, 6f, 4.6f };
            // A quad is not always the poly's corners. The south-west grain quad drops the
            // 118, 214 vertex. The south-east grain quad uses four points that are not in its
            // poly at all.
            FeyPlots = new Plot[]
            {
                new Plot
                {
                    // The house garden's quad holds the same four corners as its poly but starts
                    // from a different corner. The two arrays are not interchangeable copies, so
                    // do not make them match. The sign at -98.8, 177.58 stands beside the corner
                    // -98.447, 177.623.
                    name = "the house garden", crop = 1, signs = new float[] { -98.8f, 177.58f, 206f },
                    poly = new float[] { -91.715f, 174.317f, -95.241f, 167.136f, -101.973f, 170.442f, -98.447f, 177.623f },
                    quad = new float[] { -101.973f, 170.442f, -98.447f, 177.623f, -91.715f, 174.317f, -95.241f, 167.136f }
                },
                new Plot
                {
                    name = "the potato field", crop = 3, signs = new float[] { 36.8f, 264.6f, 110f },
                    poly = new float[] { 12.2f, 284.2f, 14.6f, 263.1f, 17.9f, 260.6f, 23.4f, 258.4f, 33.3f, 261.9f, 35.6f, 264.3f, 35.6f, 273.6f, 34.5f, 292.4f, 31.6f, 298f, 20.4f, 297.1f, 13.4f, 291.2f },
                    quad = new float[] { 16.2f, 262.6f, 34.8f, 264f, 33f, 294.5f, 14f, 289.5f }
                },
                new Plot
                {
                    name = "the carrot field", crop = 2, signs = new float[] { 13.4f, 218.8f, 315f },
                    poly = new float[] { 8.4f, 205f, 13.5f, 201.8f, 18.1f, 199.8f, 23.9f, 198.6f, 27.4f, 201f, 30.4f, 205.7f, 32.7f, 210f, 35.3f, 216.5f, 36f, 219f, 33.6f, 223.6f, 31.6f, 223.2f, 27.8f, 216.4f, 25.6f, 215.7f, 15f, 217.2f, 11.6f, 213f, 9f, 209f },
                    quad = new float[] { 11.5f, 205f, 15.5f, 216f, 31.5f, 214.5f, 27.5f, 202.5f }
                },
                new Plot
                {
                    name = "the north-west grain field", crop = 13, signs = new float[] { 117.4f, 267.6f, 135f },
                    poly = new float[] { 85f, 267f, 118f, 267f, 118f, 329f, 85f, 329f },
                    quad = new float[] { 85f, 267f, 118f, 267f, 118f, 329f, 85f, 329f }
                },
                new Plot
                {
                    name = "the south-west grain field", crop = 13, signs = new float[] { 117.4f, 261.4f, 45f },
                    poly = new float[] { 85f, 199f, 106f, 200f, 118f, 214f, 118f, 262f, 85f, 262f },
                    quad = new float[] { 85f, 199f, 106f, 200f, 118f, 262f, 85f, 262f }
                },
                new Plot
                {
                    name = "the north-east grain field", crop = 13, signs = new float[] { 122.6f, 267.6f, 225f },
                    poly = new float[] { 122f, 267f, 154f, 267f, 163f, 281f, 164f, 306f, 157f, 318f, 145f, 328f, 122f, 329f },
                    quad = new float[] { 122f, 267f, 154f, 267f, 157f, 318f, 122f, 329f }
                },
                new Plot
                {
                    name = "the south-east grain field", crop = 13, signs = new float[] { 122.6f, 261.4f, 315f },
                    poly = new float[] { 122f, 262f, 150f, 262f, 144f, 249f, 134f, 237f, 125f, 224f, 122f, 216f },
                    quad = new float[] { 122.3f, 220.5f, 133f, 237.5f, 148.5f, 261.5f, 122.3f, 261.5f }
                },
                new Plot { name = "the top orchard", tree = true, crop = 5, signs = new float[] { 53.2f, 274f, 270f } },
                new Plot { name = "the middle orchard", tree = true, crop = 5, signs = new float[] { 52.2f, 250f, 270f } },
                new Plot { name = "the new orchard", tree = true, crop = 5, signs = new float[] { 60.6f, 196.2f, 225f } }
            };
            // Every value is a valid position in FeyPlots, which has ten entries. 0 is the house
            // garden and 3 to 6 are the four grain fields. Reordering FeyPlots changes which plots
            // these pick.
            FeySown = new int[] { 0, 3, 4, 5, 6 };
            // With FeyMidNorth this makes a 3 by 4 grid of 12 points. Columns are 9 apart, 56.4 to
            // 74.4. All of them fall inside the middle orchard's box of 52.9 to 77.9 by 230.6 to
            // 268.6 in FeyOrchardBoxes.
            FeyMidEast = new float[] { 56.4f, 65.4f, 74.4f };
            // Rows 10, 10 and then 11 apart; all within 230.6 to 268.6.
            FeyMidNorth = new float[] { 234.1f, 244.1f, 254.1f, 265.1f };
            // With FeyNewNorth this grid must stay inside the new orchard's box
            // of 60.5 to 81.5 by 197.5 to 225.5.
            FeyNewEast = new float[] { 64f, 71f, 78f };
            // Rows are 7 apart, 201 to 222, all within 197.5 to 225.5.
            FeyNewNorth = new float[] { 201f, 208f, 215f, 222f };
            // Both this and FeyGardenTreeAt lie inside the house garden's outline in FeyPlots.
            FeyLaundryAt = new Vector2(-97.9f, 171.1f);
            // About 4.4 from FeyLaundryAt: 2.7 more on the first axis and 3.5 more on the second.
            // The house garden outline spans -101.973 to -91.715 and 167.136 to 177.623, and both
            // points lie within those spans.
            FeyGardenTreeAt = new Vector2(-95.2f, 174.6f);
            // Ten lines. The second names the potato and carrot fields, four grain fields and
            // three orchards, nine of the ten FeyPlots entries; the house garden appears only in
            // the last line, which sells it with the big house.
            FeyBlurbs = new string[]
            {
                "Welcome to the Fey Valley farm. I manage the fields and the orchard here. Talk to me and I will tell you how it works.",
                "The potato and carrot fields, the four grain fields beyond the orchard's fence and the three apple orchards are for sale, each with a sign. My book on the table has them all, and their prices.",
                "Own a field and plant it from my book. The planting fee pays for seed and hands. A crop grows for a month.",
                "The harvest comes into my store. I hold two harvests a plot, two months each, then they spoil. Claim them from the book and they come out in front of my table.",
                "Pay ahead for the next rotation and I plant it as soon as the last comes in, while you are away at sea.",
                "Mind the seasons. Plant in a crop's season and the harvest is bigger; out of season it is poor. My book shows the date and every crop's season.",
                "Fertilizer gives a bigger harvest. Buy it in the book for the crop in the ground.",
                "Change an empty field to grain, potatoes, carrots or cucumbers from my book. They grow here, so no seed is needed. The orchards keep their apple trees.",
                "A crop from another island needs its seed. Bring me a crate from that island's farm and each one gives you two field changes here.",
                "The barn beside my yard is for sale, if you need room for your crates. The big house by the falls is for sale too, and its garden goes with it."
            };
            // Three strips 1.6 wide on the first two values, all sharing 9 to 15.8 on the others.
            FeyBeds = new float[][]
            {
                new float[] { -3.2f, -1.6f, 9f, 15.8f },
                new float[] { -0.95f, 0.65f, 9f, 15.8f },
                new float[] { 1.3f, 2.9f, 9f, 15.8f }
            };
            // An island-scale pair, 5.953 below the house garden's lowest second value, 167.136.
            FeyHouseC = new float[] { -102.175f, 161.183f };
            // About 5.5 from FeyHouseC: 2.425 less on the first axis and 4.933 less on the second.
            FeyBigAt = new float[] { -104.6f, 156.25f };
            // Within 0.6 of FeyBigAt on the first axis and 10.93 more on the second, so the two
            // lie on either side of FeyHouseC.
            FeyWingAt = new float[] { -104f, 167.18f };
            // 1.3 and 1.42 from FeyWingAt on the two axes, about 1.9 away.
            FeyXDoorAt = new float[] { -105.3f, 168.6f };
            // Two equal values of -0.1.
            FeyGroundTops = new float[] { -0.1f, -0.1f };
            // Read as two ranges, -3.9 to 3.6 and 8.4 to 16.4, every FeyBeds row fits inside: each
            // row's first two values lie within -3.2 to 2.9 and its last two are 9 to 15.8.
            FeyGardenH = new float[] { -3.9f, 3.6f, 8.4f, 16.4f };
            // Starts empty. Each key is a string and each value a Unity Material; being static,
            // the dictionary is shared by every instance and is not cleared by a scene change.
            _feyWoods = new Dictionary<string, Material>();
            // Two negative values 2.2 apart, -3.35 and -1.15.
            FeyEastWins = new float[] { -3.35f, -1.15f };
            // A single small-scale position with 3.16 on the middle axis.
            TwAt = new Vector3(-4.282f, 3.16f, 6.46f);
            // Same five-float barn layout as FeyBarnAt, with 270 as third value. Its position,
            // 252.7, -140.55, falls within FfIsletBox's spans of 128 to 290 and -182 to -92.
            CiBarnAt = new float[] { 252.7f, -140.55f, 270f, 6f, 4.6f };
            // Four floats: a position, then 270 and 8. The position 250, 172.5 lies 7.1 below
            // FfTerrace's lowest second value, 179.6, and 8.9 below coffee field three's sign at
            // 246.5, 181.4.
            Coffee3Pier = new float[] { 250f, 172.5f, 270f, 8f };

            // ---------------- Fire Fish ----------------
            FireFishYard = new float[] { 5f, -21.5f, 90f };
            // 3.8 less than FireFishYard on the first axis and 1 more on the second, with the same
            // third value, 90.
            FireFishPad = new float[] { 1.2f, -20.5f, 90f };
            // Fifteen places, rows of 3, 3, 5 and 4, 1.6 apart across and 1.8 down.
            FireFishCratePlaces = new Vector2[]
            {
                new Vector2(-0.1f, -1f), new Vector2(1.5f, -1f), new Vector2(3.1f, -1f),
                new Vector2(-0.1f, -2.8f), new Vector2(1.5f, -2.8f), new Vector2(3.1f, -2.8f),
                new Vector2(-3.3f, -4.6f), new Vector2(-1.7f, -4.6f), new Vector2(-0.1f, -4.6f), new Vector2(1.5f, -4.6f), new Vector2(3.1f, -4.6f),
                new Vector2(-1.7f, -6.4f), new Vector2(-0.1f, -6.4f), new Vector2(1.5f, -6.4f), new Vector2(3.1f, -6.4f)
            };
            // Six vertices spanning 64 to 80 and -27.3 to 2.6. Paddy one's sign, 62.2, -8.5, is
            // 1.8 below the smallest first value, so it stands outside the paddy.
            FireFishR1 = new float[] { 66.6f, -26.5f, 73.1f, -27.3f, 78.8f, -24.6f, 80f, -2.7f, 68f, 2.6f, 64f, -0.6f };
            // Twelve vertices, spanning 55.2 to 107.8 and 7.6 to 76, the largest paddy outline.
            // Paddy two's sign, 63.5, 27.8, is about 3.1 from the vertex 66.6, 27.6.
            FireFishR2 = new float[] { 69.8f, 12.9f, 75f, 7.6f, 98.3f, 16.6f, 107.8f, 27.7f, 102f, 36.9f, 98.9f, 45.6f, 78.8f, 76f, 68.9f, 74.3f, 55.2f, 65.9f, 66.6f, 27.6f, 68.8f, 23.4f, 68.9f, 19.4f };
            // Six vertices. Each corner of paddy three's quad in FireFishPlots lies within about
            // 1.2 of one of these: 94.6, 62.6 against 94.1, 61.9, for one.
            FireFishR3 = new float[] { 94.1f, 61.9f, 105.6f, 59.4f, 119.7f, 61f, 123f, 85.2f, 96f, 86f, 92.1f, 83f };
            // Six vertices. Each corner of paddy four's quad lies within 1.5 of one of these: 136,
            // 67.5 against 135.7, 66.1, for one.
            FireFishR4 = new float[] { 131.5f, 72.7f, 135.7f, 66.1f, 163.6f, 77.7f, 166.2f, 88.3f, 158.7f, 94.8f, 130.8f, 80.8f };
            // Nine vertices spanning 23.6 to 47 and -36.4 to -15.9. Orchard one's sign, 46, -20,
            // falls within both spans.
            FireFishO1 = new float[] { 23.6f, -35.9f, 24.7f, -15.9f, 40.7f, -16.4f, 42.6f, -19.9f, 45.1f, -23.5f, 47f, -27f, 47f, -30.6f, 41.8f, -30.5f, 41.4f, -36.4f };
            // Six vertices whose largest second value is -25.9. Orchard two's sign at 59.4, -24.4
            // is beyond that, 3.5 from the vertex 59.1, -27.9.
            FireFishO2 = new float[] { 51.7f, -31.5f, 52.3f, -45.8f, 69.9f, -45.6f, 69.9f, -27.8f, 59.1f, -27.9f, 56.2f, -25.9f };
            // Nineteen vertices, 38 floats, the most detailed orchard outline. Orchard three's
            // sign, 43.6, 47, is about 2.1 from the vertex 43, 45.
            FireFishO3 = new float[] { 50.3f, 29f, 48.8f, 34.4f, 49.7f, 39.2f, 51.6f, 45f, 51f, 46.4f, 45.6f, 48.3f, 43f, 45f, 39.6f, 40.7f, 33.2f, 44.6f, 35f, 49.4f, 37.6f, 53.4f, 40.8f, 56.8f, 44.9f, 62.1f, 51.1f, 59.8f, 53.6f, 52.6f, 53.9f, 50f, 55.4f, 39f, 56.4f, 34f, 54.5f, 29f };
            // Paddy two is the only paddy with size 2 and stuck set, and the only one without a
            // quad. The other paddies' quads lie a little inside their outlines. The labels
            // "Coffee 1" to "Coffee 3" also appear on the Old Ankh plots, and names such as
            // "orange orchard one" repeat at Kicia Bay, so a label or name alone does not pick out
            // a plot. The first seven entries are indexed by FireFishSheet and FireFishSheetAt, so
            // reordering them breaks that pairing.
            FireFishPlots = new Plot[]
            {
                new Plot { name = "rice paddy one", crop = RiceLine, signs = new float[] { 62.2f, -8.5f, 270f }, poly = FireFishR1, quad = new float[] { 66.8f, -25.5f, 78.2f, -24.2f, 79.2f, -3.2f, 64.8f, -0.8f } },
                new Plot { name = "rice paddy two", crop = RiceLine, size = 2, stuck = FireFishFlooded, signs = new float[] { 63.5f, 27.8f, 270f }, poly = FireFishR2 },
                new Plot { name = "rice paddy three", crop = RiceLine, signs = new float[] { 92.7f, 59.4f, 225f }, poly = FireFishR3, quad = new float[] { 94.6f, 62.6f, 119.2f, 61.8f, 122.2f, 84.6f, 93.2f, 83.4f } },
                new Plot { name = "rice paddy four", crop = RiceLine, signs = new float[] { 129.5f, 76.5f, 270f }, poly = FireFishR4, quad = new float[] { 136f, 67.5f, 163.2f, 78.6f, 158.6f, 93.4f, 131.8f, 80.2f } },
                new Plot { name = "orange orchard one", tree = true, crop = 6, signs = new float[] { 46f, -20f, 45f }, poly = FireFishO1 },
                new Plot { name = "orange orchard two", tree = true, crop = 6, signs = new float[] { 59.4f, -24.4f, 0f }, poly = FireFishO2 },
                new Plot { name = "orange orchard three", tree = true, crop = 6, signs = new float[] { 43.6f, 47f, 225f }, poly = FireFishO3 },
                new Plot { name = "coffee field one", label = "Coffee 1", tree = true, size = 2, crop = CoffeeLine, signs = new float[] { 229.2f, -120.6f, 180f }, poly = Coffee1Poly() },
                new Plot { name = "coffee field two", label = "Coffee 2", tree = true, crop = CoffeeLine, signs = new float[] { 223.2f, -131.6f, 90f }, poly = Coffee2Poly() },
                new Plot { name = "coffee field three", label = "Coffee 3", tree = true, size = 2, crop = CoffeeLine, signs = new float[] { 246.5f, 181.4f, 180f }, poly = Coffee3Poly() }
            };
            // The second sentence counts four paddies, three orchards and three coffee fields, the
            // ten entries of FireFishPlots. Plot counts in every blurb list are written by hand.
            FireFishBlurbs = new string[]
            {
                "Welcome to the Fire Fish farm. I manage the rice paddies, the orange orchards and the coffee fields here. Talk to me and I will tell you how it works.",
                "Four rice paddies, three orange orchards and three coffee fields are for sale, each with a sign: the coffee on Coffee Island and on the terrace under the big rock. My book on the table has them all, and their prices.",
                "Own a plot and plant it from my book. The planting fee pays for seed and hands. A crop grows for a month.",
                "The harvest comes into my store. I hold two harvests a plot, two months each, then they spoil. Claim them from the book and they come out on the market floor in front of my table.",
                "Pay ahead for the next rotation and I plant it as soon as the last comes in, while you are away at sea.",
                "Mind the seasons. Plant in a crop's season and the harvest is bigger; out of season it is poor. My book shows the date and every crop's season.",
                "Fertilizer gives a bigger harvest. Buy it in the book for the crop in the ground.",
                "The big paddy across the boardwalk is flooded by the sea. It grows rice and nothing else. The three small paddies can be changed from my book: a paddy is drained for another crop and flooded again for rice.",
                "A crop from another island needs its seed. Bring me a crate from that island's farm and each one gives you two field changes here.",
                "Rice grows only here: I sell no seed of it, and a paddy goes back to rice from my book without any. The orchards keep their orange trees."
            };
            // Entries follow FireFishPlots by index. The three named entries are paddies one,
            // three and four. Paddy two, the flooded one with stuck set, gets null, and so do
            // indices 4 to 6 (orange orchards one to three). The strings are kept exactly as
            // written.
            FireFishSheet = new string[] { "water levle (3)", null, "water levle (1)", "water levle (2)", null, null, null };
            // Two floats per FireFishSheet entry, same order, 14 floats for its 7 entries. Each
            // named entry's pair lies inside its own paddy: 70.72, -12.61 is inside FireFishR1,
            // 107.54, 74.28 inside FireFishR3 and 148.46, 80.34 inside FireFishR4. The null
            // entries carry 0, 0.
            FireFishSheetAt = new float[] { 70.72f, -12.61f, 0f, 0f, 107.54f, 74.28f, 148.46f, 80.34f, 0f, 0f, 0f, 0f, 0f, 0f };
            // Read in the order FeyOrchardBoxes uses, it spans 128 to 290 and -182 to -92. Every
            // FfIsletMoveTo point, FfIsletTop, the coffee field one and two signs and CiBarnAt's
            // position fall inside those spans.
            FfIsletBox = new float[] { 128f, 290f, -182f, -92f };
            // Four names. tree_fat_002 (20) here and tree_fat_002 (21) in FfIsletMoveNames differ
            // only by the number in brackets, as do bush (20) and bush (19), and tree_east 2 (8)
            // and tree_east 2 (9). They are different strings.
            FfIsletTreesOut = new string[] { "tree_swamp (8)", "tree_fat_002 (20)", "bush (20)", "tree_east 2 (8)" };
            // Three names, in the same order as the three rows of FfIsletMoveTo.
            FfIsletMoveNames = new string[] { "tree_fat_002 (21)", "tree_east 2 (9)", "bush (19)" };
            // One row per FfIsletMoveNames entry, two floats each. All three targets lie inside
            // FfIsletBox's spans and within about 31 of FfIsletTop.
            FfIsletMoveTo = new float[][]
            {
                new float[] { 209.1f, -161.4f },
                new float[] { 230.6f, -150.7f },
                new float[] { 223.6f, -113.3f }
            };
            // A two-value point inside FfIsletBox's spans, 1.2 from coffee field one's sign on the
            // first axis and 16.4 on the second.
            FfIsletTop = new float[] { 228f, -137f };
            // Twenty vertices, 40 floats, spanning 239.7 to 318.7 and 179.6 to 208.8. Coffee field
            // three's sign, 246.5, 181.4, lies about 2.1 from the vertex 244.8, 182.7. Coffee3Poly
            // takes no argument, so it is not handed this array here.
            FfTerrace = new float[] { 239.7f, 189.7f, 241f, 195.6f, 244.8f, 201.6f, 251.3f, 205.9f, 262.9f, 207.8f, 275.8f, 208.8f, 288.8f, 207.2f, 299.1f, 204.1f, 309.4f, 201.6f, 317.2f, 199.5f, 318.7f, 196.4f, 315.9f, 192.2f, 309.4f, 188.6f, 300.4f, 187.1f, 291.3f, 182.7f, 281f, 179.6f, 268.1f, 180.9f, 255.2f, 180.9f, 244.8f, 182.7f, 240.4f, 186f };

            // ---------------- the fort and the merchants' courtyard ----------------
            ShCentre = new Vector3(-61.09f, 0f, -3.83f);
            // The left side is written as -0.652 and the right side comes from DoorHoleHalf. The
            // arch points at ±0.482 mirror about 0 and the top is 0, 2.135.
            DoorHole = new Vector2[]
            {
                new Vector2(-0.652f, 0f), new Vector2(DoorHoleHalf, 0f), new Vector2(DoorHoleHalf, 1.78f), new Vector2(0.482f, 2.03f),
                new Vector2(0f, 2.135f), new Vector2(-0.482f, 2.03f), new Vector2(-0.652f, 1.78f)
            };
            // Sixty-one points, indices 0 to 60. LaneEnds picks edges by index: 14 and 15 are
            // 32.2, 78 and 29.4, 78.5; 58 and 59 are -6, 62.55 and -2.85, 60.65. Inserting or
            // removing a point before index 59 shifts those indices, so LaneEnds must be
            // renumbered with it.
            CourtOutline = new Vector2[]
            {
                new Vector2(7.8f, 62.3f), new Vector2(8.05f, 60.7f), new Vector2(12.4f, 59.2f), new Vector2(16.98f, 57.02f),
                new Vector2(17.4f, 57.9f), new Vector2(16.1f, 58.7f), new Vector2(16.4f, 60.5f), new Vector2(17.2f, 62.55f),
                new Vector2(18.7f, 65.65f), new Vector2(19.1f, 66.4f), new Vector2(24.4f, 64.6f), new Vector2(25.4f, 64.4f),
                new Vector2(29.9f, 68f), new Vector2(31.7f, 75f), new Vector2(32.2f, 78f), new Vector2(29.4f, 78.5f),
                new Vector2(29.2f, 77f), new Vector2(27.5f, 73.2f), new Vector2(25.75f, 69.4f), new Vector2(24.6f, 68.2f),
                new Vector2(23.2f, 68.5f), new Vector2(21.2f, 69.4f), new Vector2(18.1f, 71.1f), new Vector2(17.5f, 71.3f),
                new Vector2(13.4f, 72.75f), new Vector2(12f, 74.85f), new Vector2(10.65f, 75.85f), new Vector2(9.1f, 76.3f),
                new Vector2(7.3f, 75.5f), new Vector2(6f, 73.3f), new Vector2(3.2f, 75f), new Vector2(2.4f, 77.8f),
                new Vector2(3.5f, 79.2f), new Vector2(3.35f, 79.6f), new Vector2(6.85f, 87.05f), new Vector2(7.3f, 88.6f),
                new Vector2(4.3f, 90f), new Vector2(4.15f, 88.1f), new Vector2(2.65f, 84.85f), new Vector2(1.1f, 81.6f),
                new Vector2(-1.3f, 80.85f), new Vector2(-7.6f, 83.85f), new Vector2(-10.35f, 85.15f), new Vector2(-12.5f, 86.5f),
                new Vector2(-16.7f, 87.8f), new Vector2(-20.4f, 89.5f), new Vector2(-20.2f, 88.3f), new Vector2(-18.8f, 85.6f),
                new Vector2(-11.4f, 82.2f), new Vector2(-9.3f, 82.6f), new Vector2(-7.8f, 81.4f), new Vector2(-7.5f, 79.4f),
                new Vector2(-8.3f, 77.9f), new Vector2(-6.4f, 76.9f), new Vector2(-1.85f, 74.75f), new Vector2(0f, 72.3f),
                new Vector2(-1.9f, 68.65f), new Vector2(-2.3f, 68f), new Vector2(-6f, 62.55f), new Vector2(-2.85f, 60.65f),
                new Vector2(-0.75f, 64.95f)
            };
            // Each entry names two consecutive CourtOutline indices and a direction. The gaps
            // between the named points are about 2.84, 3.31, 1.22 and 3.68. Each dir is close to
            // unit length: 0.26² + 0.97² ≈ 1.008, and 0.9² + 0.43² ≈ 0.995.
            LaneEnds = new LaneEnd[]
            {
                new LaneEnd { a = 14, b = 15, dir = new Vector2(0.26f, 0.97f), name = "north-east to the quay" },
                new LaneEnd { a = 35, b = 36, dir = new Vector2(0.42f, 0.91f), name = "north to the quay" },
                new LaneEnd { a = 45, b = 46, dir = new Vector2(-0.9f, 0.43f), name = "north-west to the quay" },
                new LaneEnd { a = 58, b = 59, dir = new Vector2(-0.52f, -0.86f), name = "south-west to the merchants' courtyard" }
            };
            // SlabV is SlabU turned a quarter turn. Both are unit length to three places (0.906² +
            // 0.423² ≈ 0.9997) and their dot product is 0. Change them as a pair.
            SlabU = new Vector2(0.906f, -0.423f);
            SlabV = new Vector2(0.423f, 0.906f);
            // Three object names. bush_04 (10) and bush_04 (11) differ only in the bracketed
            // number.
            CourtBushes = new string[] { "bush_02 (4)", "bush_04 (10)", "bush_04 (11)" };
            // Two object names, apart from the three in CourtBushes.
            CourtLift = new string[] { "market stall medi 3 (11)", "streetlamp medi (26)" };
            // Four points. The first, 16.92, 57.59, is about 0.57 from CourtOutline's 16.98,
            // 57.02. The last, 28.4, 48.93, is 0.1 from where the third FortPaths line starts,
            // 28.3, 48.93.
            GravelWay = new Vector2[] { new Vector2(16.92f, 57.59f), new Vector2(21.25f, 55.55f), new Vector2(24.3f, 49.05f), new Vector2(28.4f, 48.93f) };
            // A position with 4.15 on the middle axis. Its other two values, 35.66 and 49.29, fall
            // inside HouseFloor's corner spans of 27.818 to 37.043 and 43.891 to 54.56.
            FortTriggerAt = new Vector3(35.66f, 4.15f, 49.29f);
            // Three floats: a position, 40.39, 40.68, followed by 7.4.
            GardenAt = new float[] { 40.39f, 40.68f, 7.4f };
            // The four corners form a rectangle turned off the axes. The sides 7.822, -1.154 and
            // 1.403, 9.515 have a dot product of about -0.006 and lengths of about 7.91 and 9.62.
            // Moving one corner alone skews it.
            HouseFloor = new Vector2[] { new Vector2(27.818f, 45.045f), new Vector2(35.64f, 43.891f), new Vector2(37.043f, 53.406f), new Vector2(29.222f, 54.56f) };
            // Three beds 2.8 wide, 1 to 3.8, 4.6 to 7.4 and 8.2 to 11, with 0.8 between them. All
            // share 9.5 as their far edge.
            GardenPlots = new Plot[]
            {
                new Plot { name = "plot 1", rect = new float[] { 1f, 1.1f, 3.8f, 9.5f }, crop = 2, signs = new float[0] },
                new Plot { name = "plot 2", rect = new float[] { 4.6f, 1.1f, 7.4f, 9.5f }, crop = 3, signs = new float[0] },
                new Plot { name = "plot 3", rect = new float[] { 8.2f, 1.1f, 11f, 9.5f }, crop = 15, signs = new float[0] }
            };
            // Lies within the span of the GardenSlots grid below, -2.4 to 0 by 1.3 to 3.7. It
            // falls between the -2.4 and -1.2 columns and between the 2.5 and 3.7 rows.
            GardenTentAt = new float[] { -1.455f, 2.95f };
            // A 3 by 3 grid 1.2 apart, plus two places at -3.2.
            GardenSlots = new Vector2[]
            {
                new Vector2(-2.4f, 1.3f), new Vector2(-1.2f, 1.3f), new Vector2(0f, 1.3f),
                new Vector2(-2.4f, 2.5f), new Vector2(-1.2f, 2.5f), new Vector2(0f, 2.5f),
                new Vector2(-2.4f, 3.7f), new Vector2(-1.2f, 3.7f), new Vector2(0f, 3.7f),
                new Vector2(-3.2f, 1.3f), new Vector2(-3.2f, 2.5f)
            };
            // The fourth line's half width of 0.65000004f is the next float above 0.65f, so it is
            // not equal to 0.65f under ==; keep the literal as written. The first two lines start
            // at the same point, 25.4, 49.45. The third ends on the second's second point, 26.4,
            // 49.05. The three lines marked g chain end to start. The eighth line ends at 53,
            // 61.6, one unit short of FortDockAt's 54, 61.6 on the first axis.
            FortPaths = new PathLine[]
            {
                new PathLine { pts = new float[] { 25.4f, 49.45f, 24f, 49.6f, 23.2f, 51f, 22.6f, 54f, 19.5f, 55.9f, 16.5f, 57.4f, 14f, 60f, 12.5f, 63f }, half = 0.7f },
                new PathLine { pts = new float[] { 25.4f, 49.45f, 26.4f, 49.05f, 26.2f, 46.3f, 26.4f, 44.5f, 28.4f, 43.75f, 32f, 43.2f, 35.2f, 42.75f, 36.2f, 42.94f }, half = 0.65f },
                new PathLine { pts = new float[] { 28.3f, 48.93f, 26.4f, 49.05f }, half = 0.65f },
                new PathLine { pts = GravelLinePts(), half = 0.65000004f },
                new PathLine { pts = new float[] { -4.45f, 1.7f, -4.45f, 10.2f }, g = true, half = 0.65f },
                new PathLine { pts = new float[] { -4.45f, 10.2f, 11.35f, 10.2f }, g = true, half = 0.65f },
                new PathLine { pts = new float[] { -1.3f, 10.2f, -1.3f, 13.5f, -1.6f, 16.5f }, g = true, half = 0.65f },
                new PathLine { pts = new float[] { 40.93f, 57.25f, 44f, 59.8f, 49f, 61f, 53f, 61.6f }, half = 0.75f },
                new PathLine { pts = new float[] { 15.5f, 66f, 19f, 67.3f, 22f, 67.4f, 25.5f, 66.6f, 28.5f, 65f, 30f, 64.3f, 38f, 63f, 44f, 62.2f, 49f, 61f }, half = 0.85f }
            };
            // Three ascending values, 3.6 and then 3.56 apart.
            StoneRows = new float[] { 4.2f, 7.8f, 11.36f };
            // Four floats: a position, 54, 61.6, then 70 and 14.3. MaleficDockAt and OasisDockAt
            // share the layout, with third values 90 and 17.2 and fourth values 65 and 45.
            FortDockAt = new float[] { 54f, 61.6f, 70f, 14.3f };
            // The second point, 40.39, 40.68, repeats the first two values of GardenAt. Moving the
            // garden without it splits them.
            YardOutline = new Vector2[]
            {
                new Vector2(23.9f, 42.7f), new Vector2(40.39f, 40.68f), new Vector2(52.29f, 39.13f),
                new Vector2(53.95f, 51.87f), new Vector2(39.27f, 53.76f), new Vector2(25.7f, 56.3f)
            };
            // Eight points spanning 0 to 22 and 57.5 to 77. It is smaller and simpler than
            // CourtOutline, which reaches from -20.4 to 32.2 on the first axis.
            FortCourtyard = new Vector2[]
            {
                new Vector2(1f, 58f), new Vector2(14f, 57.5f), new Vector2(20f, 59.5f), new Vector2(22f, 64f),
                new Vector2(20f, 71f), new Vector2(14f, 76f), new Vector2(6f, 77f), new Vector2(0f, 72f)
            };
            // Four ascending values, -0.2 to 12.56.
            GrassStrip = new float[] { -0.2f, 10.85f, 11.7f, 12.56f };
            // Four object names, three walls and one wall post.
            FortWallsOut = new string[] { "ita garden wall (30)", "ita garden wall (33)", "ita garden wall post (12)", "ita garden wall (34)" };
            // Positions in Lines: 1 Cucumbers, 9 Green tobacco, 11 Blue tobacco, 3 Potatoes.
            PotCrops = new int[] { 1, PeaLine, 9, 11, 3 };
            // Positions in Lines: 17 Limes, 12 Figs, 7 Bananas.
            PotTrees = new int[] { 17, 12, 7 };

            // ---------------- the garden houses ----------------
            GrcLeftAt = new Vector3(-7.9416f, 1.0464f, 3.015f);
            // Left and right positions differ by 13.96 on the first axis, 0.79 on the middle and
            // 0.1 on the third.
            GrcRightAt = new Vector3(6.015f, 0.2579f, 2.9148f);
            // Three points from 0.6, 4.72 to 0, 5.24, ending on 0 on the first axis. The arch
            // rises 0.52 over that half width.
            MainDoorArch = new Vector2[] { new Vector2(0.6f, 4.72f), new Vector2(0.4f, 4.98f), new Vector2(0f, 5.24f) };
            // Same three-point layout as MainDoorArch but smaller: half width 0.33, rise 0.46,
            // starting 0.22 lower.
            SideDoorArch = new Vector2[] { new Vector2(0.33f, 4.5f), new Vector2(0.22f, 4.74f), new Vector2(0f, 4.96f) };
            // Nine pairs mirrored about 0 on the first axis, peaking at 0, 1.887. Keep each change
            // mirrored.
            MidWinRing = new float[] { 0.333f, 0f, 0.302f, 0.752f, 0.2745f, 1.515f, 0.184f, 1.703f, 0f, 1.887f, -0.184f, 1.703f, -0.2745f, 1.515f, -0.302f, 0.752f, -0.333f, 0f };
            // Eight descriptions read by index; GrcSrcDrop below holds one flag for each.
            GrcSrcNames = new string[]
            {
                "the middle house's inside (brown walls, raised earth floor and rim, the door's stone arch)",
                "the double door's porch",
                "the left building's front ledge",
                "the left building's back ledge",
                "the right building's front ledge",
                "the right building's side ledge",
                "the right building's logs",
                "the middle door's canopy"
            };
            // Parallel to GrcSrcNames, eight entries each.
            GrcSrcDrop = new bool[] { true, true, true, true, true, true, true, true };
            // Each row is a lead value followed by nine pairs, 19 floats. The pairs rise from the
            // first pair's second value to 8.796 and back. Lead values step 1.111 in rows 0 to 4,
            // 1.262 in rows 5 to 9, and about 1.054 in rows 10 to 12, which use 6.38 as the
            // second value of their end pairs.
            GrcWinRings = new float[][]
            {
                new float[] { -10.19f, 0.351f, 6.758f, 0.323f, 7.578f, 0.3f, 8.392f, 0.215f, 8.588f, 0.023f, 8.796f, -0.173f, 8.605f, -0.278f, 8.396f, -0.315f, 7.561f, -0.351f, 6.758f },
                new float[] { -9.079f, 0.35f, 6.758f, 0.315f, 7.578f, 0.299f, 8.392f, 0.214f, 8.588f, 0.022f, 8.796f, -0.173f, 8.605f, -0.279f, 8.396f, -0.308f, 7.561f, -0.351f, 6.758f },
                new float[] { -7.969f, 0.351f, 6.758f, 0.315f, 7.578f, 0.3f, 8.392f, 0.215f, 8.588f, 0.023f, 8.796f, -0.173f, 8.605f, -0.278f, 8.396f, -0.307f, 7.561f, -0.351f, 6.758f },
                new float[] { -6.858f, 0.35f, 6.758f, 0.322f, 7.578f, 0.299f, 8.392f, 0.214f, 8.588f, 0.022f, 8.796f, -0.173f, 8.605f, -0.278f, 8.396f, -0.315f, 7.561f, -0.351f, 6.758f },
                new float[] { -5.748f, 0.351f, 6.758f, 0.316f, 7.578f, 0.3f, 8.392f, 0.215f, 8.588f, 0.023f, 8.796f, -0.173f, 8.605f, -0.278f, 8.396f, -0.308f, 7.561f, -0.35f, 6.758f },
                new float[] { -10.542f, 0.398f, 6.758f, 0.349f, 7.561f, 0.316f, 8.396f, 0.196f, 8.605f, -0.026f, 8.796f, -0.245f, 8.588f, -0.341f, 8.392f, -0.359f, 7.578f, -0.399f, 6.758f },
                new float[] { -9.28f, 0.398f, 6.758f, 0.357f, 7.561f, 0.316f, 8.396f, 0.196f, 8.605f, -0.026f, 8.796f, -0.244f, 8.588f, -0.341f, 8.392f, -0.367f, 7.578f, -0.399f, 6.758f },
                new float[] { -8.018f, 0.398f, 6.758f, 0.349f, 7.561f, 0.316f, 8.396f, 0.196f, 8.605f, -0.026f, 8.796f, -0.244f, 8.588f, -0.341f, 8.392f, -0.358f, 7.578f, -0.399f, 6.758f },
                new float[] { -6.756f, 0.398f, 6.758f, 0.349f, 7.561f, 0.316f, 8.396f, 0.196f, 8.605f, -0.026f, 8.796f, -0.244f, 8.588f, -0.341f, 8.392f, -0.359f, 7.578f, -0.399f, 6.758f },
                new float[] { -5.494f, 0.398f, 6.758f, 0.357f, 7.561f, 0.316f, 8.396f, 0.196f, 8.605f, -0.026f, 8.796f, -0.244f, 8.588f, -0.341f, 8.392f, -0.367f, 7.578f, -0.399f, 6.758f },
                new float[] { 4.865f, 0.333f, 6.38f, 0.306f, 7.139f, 0.285f, 7.893f, 0.204f, 8.075f, 0.021f, 8.267f, -0.164f, 8.09f, -0.264f, 7.897f, -0.299f, 7.124f, -0.333f, 6.38f },
                new float[] { 5.92f, 0.333f, 6.38f, 0.299f, 7.139f, 0.284f, 7.893f, 0.203f, 8.075f, 0.021f, 8.267f, -0.165f, 8.09f, -0.265f, 7.897f, -0.293f, 7.124f, -0.333f, 6.38f },
                new float[] { 6.974f, 0.333f, 6.38f, 0.299f, 7.139f, 0.285f, 7.893f, 0.204f, 8.075f, 0.022f, 8.267f, -0.164f, 8.09f, -0.264f, 7.897f, -0.291f, 7.124f, -0.333f, 6.38f }
            };
            // Steps of 2.33, -3.2, -0.87, 1.46.
            GrcBedU = new float[] { -3.2f, -0.87f, 1.46f };
            // Crops 0, 4 and 10 are Sweet potatoes, Saffron and Brown tobacco in Lines.
            GrcPlots = new Plot[]
            {
                new Plot { name = "plot 1", label = "Plot 1", crop = 0, signs = new float[0], rect = GrcBedRect(0, false) },
                new Plot { name = "plot 2", label = "Plot 2", crop = 4, signs = new float[0], rect = GrcBedRect(1, false) },
                new Plot { name = "plot 3", label = "Plot 3", crop = 10, signs = new float[0], rect = GrcBedRect(2, false) }
            };
            // Six names in the same order as the colours in GrcShadeColours. A new shade needs an
            // entry in both.
            GrcShadeNames = new string[] { "Canvas", "Sand", "Faded red", "Ochre", "Indigo", "Olive" };
            // Parallel to GrcShadeNames, six each. Alpha 255 is fully opaque.
            GrcShadeColours = new Color32[]
            {
                new Color32(214, 202, 176, 255),
                new Color32(200, 178, 140, 255),
                new Color32(150, 84, 72, 255),
                new Color32(176, 138, 74, 255),
                new Color32(74, 82, 110, 255),
                new Color32(118, 118, 86, 255)
            };

            // ---------------- Kicia Bay ----------------
            KiciaBarnAt = new float[] { -82.55f, 237.1f, 19.6f, 6f, 4.6f };
            // About half a unit from the first two values of KiciaBarnAt.
            KiciaBarnHouseAt = new Vector2(-82.09f, 236.96f);
            // The yard's third value, 295, is 180.7 more than KiciaPad's 114.3. The two positions
            // are 9.6 and 4.8 apart on the two axes, about 10.7.
            KiciaYard = new float[] { -47.2f, 115.5f, 295f };
            // KSawAt's -53.25, 115.3 lies between this pad and KiciaYard on both axes.
            KiciaPad = new float[] { -56.8f, 110.7f, 114.3f };
            // Thirty-three vertices, all on a 10-unit grid. Lumber plot one's sign at -5, 159.4
            // sits 0.6 off the edge from 20, 160 to -10, 160.
            KiciaL1 = new float[] { -180f, 290f, -150f, 290f, -140f, 280f, -120f, 270f, -80f, 230f, -70f, 230f, -30f, 210f, 0f, 210f, 40f, 190f, 70f, 190f, 90f, 170f, 100f, 150f, 110f, 140f, 110f, 130f, 120f, 110f, 110f, 100f, 90f, 100f, 90f, 110f, 50f, 150f, 30f, 150f, 20f, 160f, -10f, 160f, -40f, 190f, -60f, 200f, -70f, 210f, -90f, 210f, -120f, 230f, -150f, 230f, -160f, 240f, -190f, 240f, -200f, 260f, -200f, 270f, -190f, 270f };
            // Eighteen vertices. It holds the points 130, -200 and 10, -70 joined by an edge, and
            // KiciaL3 holds the same edge run the other way, so the two woods meet along it.
            // Lumber plot two's sign at 56, 18 is 2 off the edge from 50, 20 to 80, 20.
            KiciaL2 = new float[] { 100f, 30f, 110f, 30f, 130f, 10f, 151f, -63f, 160f, -80f, 150f, -150f, 130f, -200f, 10f, -70f, 10f, -30f, 10f, -20f, 20f, -20f, 20f, -10f, 30f, 0f, 30f, 10f, 40f, 10f, 50f, 20f, 80f, 20f, 90f, 30f };
            // Fifteen vertices. Lumber plot three's sign, 2, -68, is 2 off the edge from -20, -70
            // to 10, -70, which runs on into the edge shared with KiciaL2.
            KiciaL3 = new float[] { -70f, -50f, -20f, -70f, 10f, -70f, 130f, -200f, 130f, -210f, 40f, -210f, 10f, -200f, -10f, -190f, -20f, -190f, -50f, -160f, -50f, -110f, -70f, -90f, -70f, -80f, -80f, -70f, -80f, -50f };
            // A rectangle, -210 to -188 by 290 to 275. The orchard's sign at -189, 274
            // stands at its inner corner.
            KiciaO1 = new float[] { -210f, 290f, -188f, 290f, -188f, 275f, -210f, 275f };
            // Four corners. Orchard two's sign, -52, 223, is about 1.25 below the edge from -25,
            // 211 to -80, 238, which crosses -52 at about 224.25.
            KiciaO2 = new float[] { -75f, 248f, -19f, 221f, -25f, 211f, -80f, 238f };
            // Five plots take outlines assigned above. The house garden's poly and quad come from
            // two separate KiciaGardenPoly calls and its signs from KiciaGardenSign, all run now.
            // The lumber plots set size 2; the orchards leave size unset.
            KiciaPlots = new Plot[]
            {
                new Plot { name = "lumber plot one", tree = true, crop = LogLine, size = 2, signs = new float[] { -5f, 159.4f, 180f }, poly = KiciaL1 },
                new Plot { name = "lumber plot two", tree = true, crop = LogLine, size = 2, signs = new float[] { 56f, 18f, 0f }, poly = KiciaL2 },
                new Plot { name = "lumber plot three", tree = true, crop = LogLine, size = 2, signs = new float[] { 2f, -68f, 0f }, poly = KiciaL3 },
                new Plot { name = "orange orchard one", tree = true, crop = 6, signs = new float[] { -189f, 274f, 135f }, poly = KiciaO1 },
                new Plot { name = "orange orchard two", tree = true, crop = 6, signs = new float[] { -52f, 223f, 205f }, poly = KiciaO2 },
                new Plot { name = "the house garden", crop = 0, signs = KiciaGardenSign(), poly = KiciaGardenPoly(), quad = KiciaGardenPoly() }
            };
            // Counts three lumber plots and two orchards, matching KiciaPlots apart from the house
            // garden, whose crop 0 is Sweet potatoes, the seed the last sentence names.
            KiciaBlurbs = new string[]
            {
                "Welcome to the Kicia Bay lumber yard. I keep the work book for the woods and the orange orchards. Talk to me and I will tell you how it works.",
                "Three lumber plots and two orange orchards are for sale, each with a sign. My book on the table has them all, and their prices.",
                "Own a plot and set the men to work from my book. The fee pays the hands. A lumber plot gives one bundle of logs in about ninety days. An orchard bears in a month.",
                "The old stump field east of the bay was hardwood, and it was over-harvested. The plots are never clear cut now. Mature trees are taken and more are planted in rotation, so the woods stand as you see them.",
                "What a plot gives comes into my store. I hold two harvests a plot. Logs never spoil; oranges keep two months. Claim them from the book: logs are set out on the stacking ground south of the awnings, oranges before the barn by the orange grove.",
                "Pay ahead for the next rotation and the men start as soon as the last comes in, while you are away at sea.",
                "Carry a bundle of logs to the saw under the middle awning, hold it and use it on the saw. The wheel turns, and two bundles of lumber are set out on the stacking ground. Logs from your own plots are sawn free. Bought logs cost a fee.",
                "The orange orchards keep their trees. Tend them in season and the harvest is bigger. My book shows the date and the season.",
                "The barn at the west end of the orange grove is for sale, if you need room for your crates. What you leave in it is kept.",
                "The sweet potato seed on my table is Kicia Bay seed, for farms on other islands. Bring me seed from another island's farm and the house garden on the small island can grow that crop."
            };
            // Three sizes, 1.3 by 1.25 by 1.3: equal on the first and third axes, 0.05 less on the
            // middle.
            KiciaCrateSize = new Vector3(1.3f, 1.25f, 1.3f);
            // Three strips 1.5 wide, sharing 12.6 to 17.1.
            KiciaBeds = new float[][]
            {
                new float[] { -2.85f, -1.35f, 12.6f, 17.1f },
                new float[] { -0.75f, 0.75f, 12.6f, 17.1f },
                new float[] { 1.35f, 2.85f, 12.6f, 17.1f }
            };
            // Two values, 1.45 apart.
            KhFrontPosts = new float[] { 0.7f, 2.15f };
            // KhNotchX is read here but not assigned in this constructor, so it must be a constant
            // or have a field initializer, both of which are in place before this body runs. The
            // other two values are -2.495 and 1.2.
            KhBackPosts = new float[] { -2.495f, KhNotchX, 1.2f };
            // KhNotchZ, like KhNotchX, is read here and not assigned anywhere in this constructor.
            KhSidePosts = new float[] { KhNotchZ, 0.6f };
            // Four floats. The first pair, 1.78 and 2.73, is 0.95 apart. KhWinSill fills the third
            // place and is read, not assigned, here.
            KhSquareWin = new float[] { 1.78f, 2.73f, KhWinSill, 1.95f };
            // Four floats whose two pairs are 1.05 and 0.9 apart.
            KhVent = new float[] { 0.8f, 1.85f, 0.25f, 1.15f };
            // Four rows of three. The first values, 40, 130, 215 and 300, rise by 90, 85 and 85;
            // the second runs 2.2 to 3 and the third 6.7 to 7.8.
            KiMoss = new float[][]
            {
                new float[] { 40f, 2.2f, 7.4f },
                new float[] { 130f, 2.8f, 6.7f },
                new float[] { 215f, 2.4f, 7.8f },
                new float[] { 300f, 3f, 6.9f }
            };
            // Four floats. Read as two spans, -190 to -134 and 40 to 94, it is 56 by 54.
            KiIsletBox = new float[] { -190f, -134f, 40f, 94f };
            // About 1.17 from KMiddleAwning at -53.67, 116.39, and between KiciaYard and KiciaPad
            // on both axes.
            KSawAt = new float[] { -53.25f, 115.3f };
            // Three floats with 1.1 in the middle, where KSawAt has only two.
            KWheelAt = new float[] { -49.3f, 1.1f, 128.4f };
            // TsFlyS holds the same values with a positive last one.
            KFlyS = new float[] { -1.63f, 1.34f, -1.57f };
            // About 6.5 from KFencePanel, almost all of it on the second axis.
            KMiddleAwning = new Vector2(-53.67f, 116.39f);
            // 7.55 from KSawAt on the second axis, with nearly the same first value, -53.28
            // against -53.25.
            KFencePanel = new Vector2(-53.28f, 122.85f);

            // ---------------- the coconut grove ----------------
            LfPalms = new float[] { 83.3f, 17.5f, 90.6f, 18.9f, 77.3f, -5.1f, 68.6f, -8.6f, 74.4f, -8.8f, 83.4f, -6.9f, 84.6f, -11.9f, 68.6f, -13.6f, 62.1f, -12.8f, 71f, -18.2f, 74.4f, -24.2f, 114.7f, -17.9f, 121.3f, -17.5f, 122.4f, -31.2f, 125.7f, -36.3f, 78.3f, -47.3f, 85.5f, -50.8f, 98.9f, -50.6f };
            // Nine points from 74.6, -36.6 to 130, -62.6.
            LfPathPts = new float[] { 74.6f, -36.6f, 79f, -40.5f, 87f, -44f, 95f, -46.5f, 100f, -52f, 104f, -59f, 110f, -62.8f, 120f, -63.2f, 130f, -62.6f };
            // The grove's trees array is LfPalms, 36 floats, 18 palms, an even count of first and
            // second values.
            LfPlots = new Plot[]
            {
                new Plot { name = "the coconut grove", tree = true, crop = 14, size = 1, signs = new float[0], trees = LfPalms }
            };

            // ---------------- Mount Malefic ----------------
            MaleficBarnAt = new float[] { -485.7f, 357.2f, 75f, 6f, 4.6f };
            // Same four-float layout as FortDockAt. The dock's position, -480.4, 354, is about 6.8
            // from MaleficHouseAt and 6.2 from MaleficBarnAt.
            MaleficDockAt = new float[] { -480.4f, 354f, 90f, 65f };
            // The yard at -403.05, 337.1 is about 3.7 from the port road field's first vertex,
            // -402.3, 333.5, and about 4.5 from MaleficYardTreeAt.
            MaleficYard = new float[] { -403.05f, 337.1f, 136.2f };
            // A one-entry array. The name has no bracketed number, unlike tree_fat_002 (5) in
            // MaleficHouseTrees.
            MaleficYardTrees = new string[] { "tree_fat" };
            // 2 from the port road field's vertex -402.3, 333.5 on the first axis and 0.1 on the
            // second.
            MaleficYardTreeAt = new Vector2(-400.3f, 333.6f);
            // The quad of the far south, west and beach fields drops one or more poly vertices.
            // The port road field's quad corner -350.9, 378.2 is not a poly vertex: it is the
            // midpoint of -356.2, 377.7 and -345.6, 378.7. Quads here are four chosen points, not
            // always a subset of the outline.
            MaleficPlots = new Plot[]
            {
                new Plot
                {
                    // This field's quad is the first four poly vertices; the fifth, -498, 170, is
                    // left out. The sign at -443.5, 189 is about 3.7 from the vertex -446.5,
                    // 191.2.
                    name = "the far south field", crop = 13, signs = new float[] { -443.5f, 189f, 90f },
                    poly = new float[] { -497.5f, 191.2f, -446.5f, 191.2f, -445.6f, 149.8f, -488f, 149.8f, -498f, 170f },
                    quad = new float[] { -497.5f, 191.2f, -446.5f, 191.2f, -445.6f, 149.8f, -488f, 149.8f }
                },
                new Plot
                {
                    name = "the south field", crop = 13, signs = new float[] { -443.8f, 237.5f, 90f },
                    poly = new float[] { -502.3f, 240.2f, -446.9f, 240f, -445.6f, 201.2f, -496.5f, 199.8f },
                    quad = new float[] { -502.3f, 240.2f, -446.9f, 240f, -445.6f, 201.2f, -496.5f, 199.8f }
                },
                new Plot
                {
                    name = "the middle field", crop = 13, signs = new float[] { -447.8f, 287.5f, 90f },
                    poly = new float[] { -502.7f, 291.2f, -451.5f, 290.5f, -450.4f, 249.8f, -501.9f, 251f },
                    quad = new float[] { -502.7f, 291.2f, -451.5f, 290.5f, -450.4f, 249.8f, -501.9f, 251f }
                },
                new Plot
                {
                    name = "the west field", crop = 13, signs = new float[] { -451f, 312f, 90f },
                    poly = new float[] { -478.6f, 348.8f, -465.1f, 336.7f, -453.6f, 320f, -456.2f, 296.9f, -500.9f, 295.6f, -500.9f, 307.2f, -498.5f, 330.3f, -493.3f, 341.8f },
                    quad = new float[] { -493.3f, 341.8f, -465.1f, 336.7f, -456.2f, 296.9f, -500.9f, 295.6f }
                },
                new Plot
                {
                    name = "the beach field", crop = 13, signs = new float[] { -446f, 325f, 180f },
                    poly = new float[] { -461f, 349f, -420.6f, 379.6f, -383.1f, 370f, -411.9f, 350.8f, -446.5f, 327.7f, -457.4f, 330f },
                    quad = new float[] { -461f, 349f, -420.6f, 379.6f, -383.1f, 370f, -446.5f, 327.7f }
                },
                new Plot
                {
                    name = "the port road field", crop = 13, signs = new float[] { -396.8f, 320.5f, 225f },
                    poly = new float[] { -402.3f, 333.5f, -356.2f, 377.7f, -345.6f, 378.7f, -346.5f, 350.8f, -375.4f, 323.8f, -391.7f, 318.1f },
                    quad = new float[] { -402.3f, 333.5f, -350.9f, 378.2f, -346.5f, 350.8f, -391.7f, 318.1f }
                }
            };
            // Positions in MaleficPlots, which has six entries. 0, 2 and 4 are the far south,
            // middle and beach fields.
            MaleficSown = new int[] { 0, 2, 4 };
            // The six fields named here are the six entries of MaleficPlots.
            MaleficBlurbs = new string[]
            {
                "Welcome to the Mount Malefic farm. I manage the grain fields here. Talk to me and I will tell you how it works.",
                "The six fields round the town are for sale, each with a sign by the road. My book on the table has them all, and their prices.",
                "Own a field and plant it from my book. The planting fee pays for seed and hands. A crop grows for a month.",
                "The harvest comes into my store. I hold two harvests a field, two months each, then they spoil. Claim them from the book and they come out in front of my table.",
                "Pay ahead for the next rotation and I plant it as soon as the last comes in, while you are away at sea.",
                "Mind the seasons. Plant in a crop's season and the harvest is bigger; out of season it is poor. My book shows the date and every crop's season.",
                "Fertilizer gives a bigger harvest. Buy it in the book for the crop in the ground.",
                "Grain grows here, so it needs no seed. A crop from another island needs its seed: bring me a crate from that island's farm.",
                "The seed on my table is Malefic grain, for farms on other islands. The farm house on the north-west shore is for sale, and the barn beside it on its own. The dock in front of the house is free for anyone to tie up at."
            };
            // About 11.6 from MaleficBarnAt's position: 11.6 on the first axis, 0.7 on the second.
            MaleficHouseAt = new float[] { -474.1f, 356.5f };
            // Unit length to three places: 0.994² + 0.111² ≈ 1.0004.
            AFrontNormal = new Vector3(-0.994f, 0f, -0.111f);
            // A one-entry array whose name carries a bracketed suffix, unlike MaleficYardTrees'
            // bare tree_fat.
            MaleficHouseTrees = new string[] { "tree_fat_002 (5)" };
            // MeadowGreens and MeadowGreenShare are parallel, three entries each.
            MeadowFlowers = new string[] { "LGW_d44", "LGW_d34", "LGW_d31", "LGW_d29", "LGW_d33", "LGW_d42" };
            // Three names, one per share in MeadowGreenShare.
            MeadowGreens = new string[] { "LGW_d46", "LGW_d47", "LGW_d25" };
            // The shares sum to 1.0, since 0.5 + 0.15 + 0.35 = 1. Changing one leaves the sum off
            // 1 unless another changes by the opposite amount.
            MeadowGreenShare = new float[] { 0.5f, 0.15f, 0.35f };
            // Three boxes of four floats: from and to on the first axis, then from and to on the
            // second. The order is the top, middle and new orchard of FeyPlots. Each orchard's
            // sign stands just outside its box: the middle orchard's 52.2, 250 sits west of the
            // 52.9 edge.
            FeyOrchardBoxes = new float[] { 53.8f, 81.8f, 274.3f, 308.8f, 52.9f, 77.9f, 230.6f, 268.6f, 60.5f, 81.5f, 197.5f, 225.5f };

            // ---------------- Oasis ----------------
            OasisBarnAt = new float[] { -6.4f, 66.5f, 36.5f, 8f, 6f };
            // The yard's position is 16.2 from OasisPad's on the first axis and 0.8 on the second;
            // both have 270 as third value.
            OasisYard = new float[] { -36f, 33f, 270f };
            // 2.8 and 0.1 from CratePad's first two values, -17, 32.1.
            OasisPad = new float[] { -19.8f, 32.2f, 270f };
            // Four floats, read as two points 6.4 apart: -34.6, 30.9 and -35.7, 24.6.
            OasisWell = new float[] { -34.6f, 30.9f, -35.7f, 24.6f };
            // Begins at 116, 282, the last point of OasisRoads[3]. Plantation one's sign, 121,
            // 286.6, has a positive cross product against the direction 114, 18.5 from that start;
            // plantation two's, 121.7, 275.6, has a negative one. These are the same signs as
            // their side values 1 and -1.
            PlantRoad = new float[] { 116f, 282f, 230f, 300.5f };
            // The four fields carry only a quad; the lime orchard and the plantations carry no
            // outline at all. The lime orchard's trees array is 26 floats, 13 trees: six at
            // -159.5, five at -149.5 and two at -140.
            OasisPlots = new Plot[]
            {
                new Plot { name = "the far north field", quad = new float[] { -98.9f, 162.4f, -20.4f, 154.8f, -35.3f, 254.5f, -123.5f, 238f }, crop = 13, size = 2, signs = new float[] { -19.7f, 149.8f, 135f } },
                new Plot { name = "the north field", quad = new float[] { -116.9f, 42f, -29.9f, 40.2f, -28.6f, 134.3f, -94.8f, 139f }, crop = 13, size = 2, signs = new float[] { -34.5f, 39.6f, 180f } },
                new Plot { name = "the house field", quad = new float[] { -125f, -76.6f, -35.8f, -50.2f, -41.8f, 26.8f, -134.4f, 20.3f }, crop = 13, size = 2, signs = new float[] { -39.4f, 16.5f, 90f } },
                new Plot { name = "the south field", quad = new float[] { -95.6f, -159.7f, -14.6f, -131.8f, -29.1f, -65f, -117.6f, -88.7f }, crop = 13, size = 2, signs = new float[] { -27.4f, -63.3f, 40f } },
                new Plot
                {
                    name = "the west lime orchard", tree = true, crop = 17, signs = new float[] { -131.7f, -80.7f, 90f },
                    trees = new float[] { -159.5f, 1.7f, -159.5f, -19f, -159.5f, -41f, -159.5f, -61.7f, -159.5f, -80f, -159.5f, -100.7f, -149.5f, -10f, -149.5f, -32f, -149.5f, -51.7f, -149.5f, -89f, -149.5f, -110f, -140f, -80.7f, -140f, -100.7f }
                },
                new Plot { name = "plantation one", tree = true, crop = 14, size = 2, side = 1, signs = new float[] { 121f, 286.6f, 270f } },
                new Plot { name = "plantation two", tree = true, crop = 14, size = 2, side = -1, signs = new float[] { 121.7f, 275.6f, 270f } }
            };
            // Ten lines. The eighth offers grain and sweet potatoes, positions 13 and 0 in Lines;
            // all four fields in OasisPlots start on 13.
            OasisBlurbs = new string[]
            {
                "Welcome to the Oasis farm. I manage the fields here. Talk to me and I will tell you how it works.",
                "The fields, the coconut plantations and the lime orchard to the west are for sale, each with a sign at its gate. My book on the table has them all, and their prices.",
                "Own a field and plant it from my book. The planting fee pays for seed and hands. A crop grows for a month.",
                "The harvest comes into my store. I hold two harvests a field, two months each, then they spoil. Claim them from the book and they come out on the flat ground east of my table.",
                "Pay ahead for the next rotation and I plant it as soon as the last comes in, while you are away at sea.",
                "Mind the seasons. Plant in a crop's season and the harvest is bigger; out of season it is poor. My book shows the date and every crop's season.",
                "Fertilizer gives a bigger harvest. Buy it in the book for the crop in the ground.",
                "Change an empty field to grain or sweet potatoes from my book. They grow here, so no seed is needed.",
                "A crop from another island needs its seed. Bring me a crate from that island's farm, Saffron say, and each one gives you two field changes here.",
                "The seed on my table is Oasis seed, for farms on other islands. The barn on the road to the dock is for sale, if you need room for your crates."
            };
            // Four floats. Read as from and to on each axis, in the layout of FeyOrchardBoxes, it
            // spans -26 to 17 and -3 to 48, which holds OasisPad and CratePad but not OasisYard.
            FlatZone = new float[] { -26f, 17f, -3f, 48f };
            // Same four-float layout as FlatZone; read the same way it spans 2 to 40 and 48 to 64,
            // 38 by 16.
            SmoothZone = new float[] { 2f, 40f, 48f, 64f };
            // Shares its first value with the start of OasisRoads' last row, -31, 32.5, and is 2.5
            // from it on the second axis.
            JunctionAt = new float[] { -31f, 30f };
            // Four floats like FortDockAt. Row 0 of OasisRoads ends at 30.5, 101, 1.5 short of
            // this dock's 30.5, 102.5 on the second axis.
            OasisDockAt = new float[] { 30.5f, 102.5f, 17.2f, 45f };
            // Roads meet by repeating exact points. Rows 1 and 2 both end at -16.6, 145.4,
            // where row 3 starts. Rows 6 and 8 start at -26.3, -60.8. Row 9 ends at 1.1, 61, a
            // point of row 0. Row 3 ends at 116, 282, where PlantRoad starts. Moving a junction
            // means moving every copy of it.
            OasisRoads = new float[][]
            {
                new float[] { -33f, 34f, -30f, 36f, -20.9f, 45.9f, -9.8f, 46.1f, 1.1f, 61f, 30.5f, 101f },
                new float[] { -33.5f, 35.5f, -30.9f, 39.8f, -12.4f, 89.2f, -16.6f, 145.4f },
                new float[] { -96.4f, 153.9f, -16.6f, 145.4f },
                new float[] { -16.6f, 145.4f, -8.8f, 175.5f, -23.8f, 228.1f, -17.6f, 261.6f, 40f, 268f, 116f, 282f },
                new float[] { -125f, 31.6f, -38f, 33.4f },
                new float[] { -121f, -82.6f, -32.5f, -57.6f },
                new float[] { -26.3f, -60.8f, -5.3f, -123.7f },
                new float[] { -32.5f, 27.5f, -33.5f, 21f, -37f, 18.7f, -29.2f, -55f },
                new float[] { -26.3f, -60.8f, -6.4f, -40.7f, 10.5f, -26.8f },
                new float[] { -3.2f, 64.1f, 1.1f, 61f },
                new float[] { -31f, 32.5f, -22f, 32.3f }
            };
            // Three floats. The first two, -35.5, 32.5, are 0.5 from OasisYard's -36, 33 on each
            // axis.
            YardPad = new float[] { -35.5f, 32.5f, 6.5f };
            // Same layout as YardPad, with 5.5 as third value against YardPad's 6.5. It is 2.8
            // from OasisPad on the first axis.
            CratePad = new float[] { -17f, 32.1f, 5.5f };
            // Four floats. Read as from and to on each axis, it spans -170 to -110 and -140 to
            // -80, a 60 by 60 square.
            Meadow = new float[] { -170f, -110f, -140f, -80f };

            // ---------------- Old Ankh ----------------
            AkCarveStrips = new float[]
            {
                -0.99849f, -0.05496f, 0.7714f, 0.7563732f, 0.2736106f, 0.0019636f, -0.0017974f, -0.0019807f, -0.0016439f, -1.51e-05f, 0.001408f,
                -0.99947f, -0.03269f, 0.7656f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.99995f, -0.01037f, 0.7579f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.99993f, 0.01197f, 0.7575f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.99941f, 0.03428f, 0.7559f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.9984f, 0.05655f, 0.7392f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.9969f, 0.07873f, 0.7085f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.99491f, 0.1008f, 0.6327f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.99244f, 0.12272f, 0.5608f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.98951f, 0.14446f, 0.5066f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.98613f, 0.16599f, 0.4598f, 0.7546712f, 0.2775967f, 0.0019511f, -0.0016206f, -0.0019275f, -0.0017768f, 5.34e-05f, 0.0013747f,
                -0.9823f, 0.18729f, 0.408f, 0.7531805f, 0.2776753f, 0.0024163f, -0.0015066f, -0.0016392f, -0.0017122f, -0.0002296f, 0.0012633f,
                -0.97806f, 0.20833f, 0.3492f, 0.7531805f, 0.2776753f, 0.0024163f, -0.0015066f, -0.0016392f, -0.0017122f, -0.0002296f, 0.0012633f,
                -0.97341f, 0.22908f, 0.2848f, 0.7529575f, 0.2785163f, 0.0018086f, -0.0016159f, -0.001909f, -0.0017758f, 0.0001294f, 0.0012525f,
                -0.96837f, 0.24953f, 0.2228f, 0.7529575f, 0.2785163f, 0.0018086f, -0.0016159f, -0.001909f, -0.0017758f, 0.0001294f, 0.0012525f,
                -0.96296f, 0.26964f, 0.1684f, 0.7529575f, 0.2785163f, 0.0018086f, -0.0016159f, -0.001909f, -0.0017758f, 0.0001294f, 0.0012525f,
                -0.9572f, 0.28941f, 0.1231f, 0.7529575f, 0.2785163f, 0.0018086f, -0.0016159f, -0.001909f, -0.0017758f, 0.0001294f, 0.0012525f,
                -0.95112f, 0.30882f, 0.0781f, 0.7529575f, 0.2785163f, 0.0018086f, -0.0016159f, -0.001909f, -0.0017758f, 0.0001294f, 0.0012525f,
                -0.94473f, 0.32785f, 0.029f, 0.7529575f, 0.2785163f, 0.0018086f, -0.0016159f, -0.001909f, -0.0017758f, 0.0001294f, 0.0012525f,
                -0.93806f, 0.34649f, -0.0238f, 0.7529575f, 0.2785163f, 0.0018086f, -0.0016159f, -0.001909f, -0.0017758f, 0.0001294f, 0.0012525f,
                -0.93112f, 0.36472f, -0.0795f, 0.7529575f, 0.2785163f, 0.0018086f, -0.0016159f, -0.001909f, -0.0017758f, 0.0001294f, 0.0012525f,
                -0.92394f, 0.38255f, -0.1354f, 0.7526771f, 0.2781637f, 0.0018443f, -0.0014501f, -0.0018841f, -0.0016731f, 0.0001166f, 0.0010982f,
                -0.91653f, 0.39996f, -0.189f, 0.7526771f, 0.2781637f, 0.0018443f, -0.0014501f, -0.0018841f, -0.0016731f, 0.0001166f, 0.0010982f,
                -0.90893f, 0.41694f, -0.2415f, 0.7526771f, 0.2781637f, 0.0018443f, -0.0014501f, -0.0018841f, -0.0016731f, 0.0001166f, 0.0010982f,
                -0.90119f, 0.43343f, -0.295f, 0.7529382f, 0.2794055f, 0.0016104f, -0.001923f, -0.001988f, -0.0018958f, 0.0002398f, 0.0012848f,
                -0.89289f, 0.45028f, -0.3512f, 0.7529382f, 0.2794055f, 0.0016104f, -0.001923f, -0.001988f, -0.0018958f, 0.0002398f, 0.0012848f,
                -0.8841f, 0.4673f, -0.4115f, 0.7529382f, 0.2794055f, 0.0016104f, -0.001923f, -0.001988f, -0.0018958f, 0.0002398f, 0.0012848f,
                -0.87491f, 0.48429f, -0.4722f, 0.7503807f, 0.2800001f, 0.002043f, -0.0017747f, -0.0017268f, -0.0018292f, 5.14e-05f, 0.0010787f,
                -0.86541f, 0.50107f, -0.5307f, 0.7506937f, 0.2795101f, 0.0018942f, -0.001517f, -0.0017919f, -0.0017173f, 0.0001181f, 0.0009584f,
                -0.8557f, 0.51747f, -0.5885f, 0.7506937f, 0.2795101f, 0.0018942f, -0.001517f, -0.0017919f, -0.0017173f, 0.0001181f, 0.0009584f,
                -0.84592f, 0.53332f, -0.6449f, 0.7506937f, 0.2795101f, 0.0018942f, -0.001517f, -0.0017919f, -0.0017173f, 0.0001181f, 0.0009584f,
                -0.83619f, 0.54844f, -0.6948f, 0.7485097f, 0.2811639f, 0.0021452f, -0.0016365f, -0.0016245f, -0.0018064f, 2.4e-05f, 0.0009413f,
                -0.82667f, 0.56269f, -0.7368f, 0.7485097f, 0.2811639f, 0.0021452f, -0.0016365f, -0.0016245f, -0.0018064f, 2.4e-05f, 0.0009413f,
                -0.81752f, 0.5759f, -0.7746f, 0.7484594f, 0.2815164f, 0.0021512f, -0.0017229f, -0.0016214f, -0.0018447f, 2.46e-05f, 0.0009672f,
                -0.80892f, 0.58792f, -0.808f, 0.7484594f, 0.2815164f, 0.0021512f, -0.0017229f, -0.0016214f, -0.0018447f, 2.46e-05f, 0.0009672f,
                -0.80106f, 0.59859f, -0.8368f, 0.7484594f, 0.2815164f, 0.0021512f, -0.0017229f, -0.0016214f, -0.0018447f, 2.46e-05f, 0.0009672f,
                -0.79331f, 0.60882f, -0.8621f, 0.7484594f, 0.2815164f, 0.0021512f, -0.0017229f, -0.0016214f, -0.0018447f, 2.46e-05f, 0.0009672f,
                -0.78515f, 0.6193f, -0.8851f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.77657f, 0.63003f, -0.9076f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.76753f, 0.64101f, -0.9313f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.75801f, 0.65225f, -0.9559f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.74798f, 0.66373f, -0.9812f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.7374f, 0.67545f, -1.0071f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.72626f, 0.68742f, -1.0332f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.71451f, 0.69962f, -1.0586f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.70213f, 0.71205f, -1.0815f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.68907f, 0.72469f, -1.1002f, 0.7528762f, 0.2826195f, 0.0017026f, -0.0017489f, -0.0019318f, -0.0018755f, 0.00023f, 0.0008901f,
                -0.67531f, 0.73753f, -1.1192f, 0.7505182f, 0.2809265f, 0.0018213f, -0.0017911f, -0.0018081f, -0.0017731f, 0.0001797f, 0.0007277f,
                -0.6608f, 0.75056f, -1.1374f, 0.7505182f, 0.2809265f, 0.0018213f, -0.0017911f, -0.0018081f, -0.0017731f, 0.0001797f, 0.0007277f,
                -0.64552f, 0.76374f, -1.1574f, 0.7505182f, 0.2809265f, 0.0018213f, -0.0017911f, -0.0018081f, -0.0017731f, 0.0001797f, 0.0007277f,
                -0.62941f, 0.77707f, -1.1787f, 0.7505182f, 0.2809265f, 0.0018213f, -0.0017911f, -0.0018081f, -0.0017731f, 0.0001797f, 0.0007277f,
                -0.61246f, 0.7905f, -1.2006f, 0.7505182f, 0.2809265f, 0.0018213f, -0.0017911f, -0.0018081f, -0.0017731f, 0.0001797f, 0.0007277f,
                -0.59461f, 0.80401f, -1.2222f, 0.7505182f, 0.2809265f, 0.0018213f, -0.0017911f, -0.0018081f, -0.0017731f, 0.0001797f, 0.0007277f,
                -0.57584f, 0.81756f, -1.2422f, 0.7505182f, 0.2809265f, 0.0018213f, -0.0017911f, -0.0018081f, -0.0017731f, 0.0001797f, 0.0007277f,
                -0.55611f, 0.83111f, -1.2598f, 0.7505182f, 0.2809265f, 0.0018213f, -0.0017911f, -0.0018081f, -0.0017731f, 0.0001797f, 0.0007277f,
                -0.53539f, 0.8446f, -1.2759f, 0.7499014f, 0.281867f, 0.0019994f, -0.00185f, -0.0017799f, -0.0017979f, 0.0002356f, 0.0006455f,
                -0.51367f, 0.85799f, -1.2873f, 0.7499014f, 0.281867f, 0.0019994f, -0.00185f, -0.0017799f, -0.0017979f, 0.0002356f, 0.0006455f,
                -0.4909f, 0.87122f, -1.2992f, 0.7499014f, 0.281867f, 0.0019994f, -0.00185f, -0.0017799f, -0.0017979f, 0.0002356f, 0.0006455f,
                -0.46709f, 0.88421f, -1.3091f, 0.7499014f, 0.281867f, 0.0019994f, -0.00185f, -0.0017799f, -0.0017979f, 0.0002356f, 0.0006455f,
                -0.44221f, 0.89691f, -1.3133f, 0.7499014f, 0.281867f, 0.0019994f, -0.00185f, -0.0017799f, -0.0017979f, 0.0002356f, 0.0006455f,
                -0.41627f, 0.90924f, -1.3101f, 0.7499014f, 0.281867f, 0.0019994f, -0.00185f, -0.0017799f, -0.0017979f, 0.0002356f, 0.0006455f,
                -0.38927f, 0.92112f, -1.3099f, 0.7499014f, 0.281867f, 0.0019994f, -0.00185f, -0.0017799f, -0.0017979f, 0.0002356f, 0.0006455f,
                -0.36123f, 0.93248f, -1.3202f, 0.7499014f, 0.281867f, 0.0019994f, -0.00185f, -0.0017799f, -0.0017979f, 0.0002356f, 0.0006455f,
                -0.33217f, 0.94322f, -1.3371f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.30214f, 0.95326f, -1.3545f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.27118f, 0.96253f, -1.3718f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.23935f, 0.97093f, -1.3856f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.20674f, 0.9784f, -1.3931f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.17342f, 0.98485f, -1.3951f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.13949f, 0.99022f, -1.3975f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.10507f, 0.99447f, -1.4042f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.07026f, 0.99753f, -1.4149f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                -0.03519f, 0.99938f, -1.4282f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                0f, 1f, -1.4421f, 0.7517837f, 0.2816342f, 0.001975f, -0.0017656f, -0.001857f, -0.0017679f, 0.0002292f, 0.0005739f,
                0.03519f, 0.99938f, -1.4549f, 0.7509502f, 0.281699f, 0.0017025f, -0.0019364f, -0.0018337f, -0.0017655f, 0.0002837f, 0.000555f,
                0.07026f, 0.99753f, -1.465f, 0.7509502f, 0.281699f, 0.0017025f, -0.0019364f, -0.0018337f, -0.0017655f, 0.0002837f, 0.000555f,
                0.10507f, 0.99447f, -1.4762f, 0.7509502f, 0.281699f, 0.0017025f, -0.0019364f, -0.0018337f, -0.0017655f, 0.0002837f, 0.000555f,
                0.13949f, 0.99022f, -1.4913f, 0.7509502f, 0.281699f, 0.0017025f, -0.0019364f, -0.0018337f, -0.0017655f, 0.0002837f, 0.000555f,
                0.17342f, 0.98485f, -1.5106f, 0.7509502f, 0.281699f, 0.0017025f, -0.0019364f, -0.0018337f, -0.0017655f, 0.0002837f, 0.000555f,
                0.20674f, 0.9784f, -1.531f, 0.7501124f, 0.2804911f, 0.0017832f, -0.0018039f, -0.0017991f, -0.001712f, 0.0002735f, 0.0005216f,
                0.23935f, 0.97093f, -1.5476f, 0.7501124f, 0.2804911f, 0.0017832f, -0.0018039f, -0.0017991f, -0.001712f, 0.0002735f, 0.0005216f,
                0.27118f, 0.96253f, -1.5569f, 0.7501124f, 0.2804911f, 0.0017832f, -0.0018039f, -0.0017991f, -0.001712f, 0.0002735f, 0.0005216f,
                0.30214f, 0.95326f, -1.5591f, 0.7501124f, 0.2804911f, 0.0017832f, -0.0018039f, -0.0017991f, -0.001712f, 0.0002735f, 0.0005216f,
                0.33217f, 0.94322f, -1.5577f, 0.7501124f, 0.2804911f, 0.0017832f, -0.0018039f, -0.0017991f, -0.001712f, 0.0002735f, 0.0005216f,
                0.36123f, 0.93248f, -1.5572f, 0.7501124f, 0.2804911f, 0.0017832f, -0.0018039f, -0.0017991f, -0.001712f, 0.0002735f, 0.0005216f,
                0.38927f, 0.92112f, -1.5613f, 0.7501124f, 0.2804911f, 0.0017832f, -0.0018039f, -0.0017991f, -0.001712f, 0.0002735f, 0.0005216f,
                0.41627f, 0.90924f, -1.5692f, 0.7488519f, 0.281592f, 0.0019238f, -0.001845f, -0.0017695f, -0.0017357f, 0.0003377f, 0.000434f,
                0.44221f, 0.89691f, -1.5809f, 0.7488519f, 0.281592f, 0.0019238f, -0.001845f, -0.0017695f, -0.0017357f, 0.0003377f, 0.000434f,
                0.46709f, 0.88421f, -1.5917f, 0.7488519f, 0.281592f, 0.0019238f, -0.001845f, -0.0017695f, -0.0017357f, 0.0003377f, 0.000434f,
                0.4909f, 0.87122f, -1.5955f, 0.7488519f, 0.281592f, 0.0019238f, -0.001845f, -0.0017695f, -0.0017357f, 0.0003377f, 0.000434f,
                0.51367f, 0.85799f, -1.594f, 0.7488519f, 0.281592f, 0.0019238f, -0.001845f, -0.0017695f, -0.0017357f, 0.0003377f, 0.000434f,
                0.53539f, 0.8446f, -1.5897f, 0.7485272f, 0.2817385f, 0.0018899f, -0.0018807f, -0.0017588f, -0.0017346f, 0.0003626f, 0.000415f,
                0.55611f, 0.83111f, -1.587f, 0.7485272f, 0.2817385f, 0.0018899f, -0.0018807f, -0.0017588f, -0.0017346f, 0.0003626f, 0.000415f,
                0.57584f, 0.81756f, -1.5871f, 0.7485272f, 0.2817385f, 0.0018899f, -0.0018807f, -0.0017588f, -0.0017346f, 0.0003626f, 0.000415f,
                0.59461f, 0.80401f, -1.5882f, 0.7485272f, 0.2817385f, 0.0018899f, -0.0018807f, -0.0017588f, -0.0017346f, 0.0003626f, 0.000415f,
                0.61246f, 0.7905f, -1.5872f, 0.7485272f, 0.2817385f, 0.0018899f, -0.0018807f, -0.0017588f, -0.0017346f, 0.0003626f, 0.000415f,
                0.62941f, 0.77707f, -1.5826f, 0.7508067f, 0.2817729f, 0.0015778f, -0.0018591f, -0.0018259f, -0.001734f, 0.0003922f, 0.0003949f,
                0.64552f, 0.76374f, -1.5751f, 0.7508067f, 0.2817729f, 0.0015778f, -0.0018591f, -0.0018259f, -0.001734f, 0.0003922f, 0.0003949f,
                0.6608f, 0.75056f, -1.5667f, 0.7508067f, 0.2817729f, 0.0015778f, -0.0018591f, -0.0018259f, -0.001734f, 0.0003922f, 0.0003949f,
                0.67531f, 0.73753f, -1.5591f, 0.7508067f, 0.2817729f, 0.0015778f, -0.0018591f, -0.0018259f, -0.001734f, 0.0003922f, 0.0003949f,
                0.68907f, 0.72469f, -1.5541f, 0.7508067f, 0.2817729f, 0.0015778f, -0.0018591f, -0.0018259f, -0.001734f, 0.0003922f, 0.0003949f,
                0.70213f, 0.71205f, -1.5544f, 0.7508067f, 0.2817729f, 0.0015778f, -0.0018591f, -0.0018259f, -0.001734f, 0.0003922f, 0.0003949f,
                0.71451f, 0.69962f, -1.5661f, 0.7508067f, 0.2817729f, 0.0015778f, -0.0018591f, -0.0018259f, -0.001734f, 0.0003922f, 0.0003949f,
                0.72626f, 0.68742f, -1.5838f, 0.7508067f, 0.2817729f, 0.0015778f, -0.0018591f, -0.0018259f, -0.001734f, 0.0003922f, 0.0003949f,
                0.7374f, 0.67545f, -1.5884f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.74798f, 0.66373f, -1.5856f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.75801f, 0.65225f, -1.5829f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.76753f, 0.64101f, -1.5837f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.77657f, 0.63003f, -1.5877f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.78515f, 0.6193f, -1.5879f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.79331f, 0.60882f, -1.5833f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.80106f, 0.59859f, -1.5766f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.80892f, 0.58792f, -1.5694f, 0.7501238f, 0.2822925f, 0.0016746f, -0.0018476f, -0.0018245f, -0.0017462f, 0.0004512f, 0.0003457f,
                0.81752f, 0.5759f, -1.5655f, 0.7534413f, 0.2798075f, 0.0015453f, -0.0017887f, -0.0019444f, -0.0016703f, 0.0004844f, 0.0004159f,
                0.82667f, 0.56269f, -1.5861f, 0.7534413f, 0.2798075f, 0.0015453f, -0.0017887f, -0.0019444f, -0.0016703f, 0.0004844f, 0.0004159f,
                0.83619f, 0.54844f, -1.584f, 0.7534413f, 0.2798075f, 0.0015453f, -0.0017887f, -0.0019444f, -0.0016703f, 0.0004844f, 0.0004159f,
                0.84592f, 0.53332f, -1.5658f, 0.7529334f, 0.2804137f, 0.0016295f, -0.0019051f, -0.0019462f, -0.0016658f, 0.0005069f, 0.0003932f,
                0.8557f, 0.51747f, -1.5412f, 0.7529334f, 0.2804137f, 0.0016295f, -0.0019051f, -0.0019462f, -0.0016658f, 0.0005069f, 0.0003932f,
                0.86541f, 0.50107f, -1.5151f, 0.7529334f, 0.2804137f, 0.0016295f, -0.0019051f, -0.0019462f, -0.0016658f, 0.0005069f, 0.0003932f,
                0.87491f, 0.48429f, -1.4906f, 0.7529334f, 0.2804137f, 0.0016295f, -0.0019051f, -0.0019462f, -0.0016658f, 0.0005069f, 0.0003932f,
                0.8841f, 0.4673f, -1.4664f, 0.7525696f, 0.2803063f, 0.0016172f, -0.0018082f, -0.0019377f, -0.0016674f, 0.0005485f, 0.0003251f,
                0.89289f, 0.45028f, -1.444f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.90119f, 0.43343f, -1.4222f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.90893f, 0.41694f, -1.399f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.91653f, 0.39996f, -1.3719f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.92394f, 0.38255f, -1.3391f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.93112f, 0.36472f, -1.3032f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.93806f, 0.34649f, -1.2704f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.94473f, 0.32785f, -1.2407f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.95112f, 0.30882f, -1.2121f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.9572f, 0.28941f, -1.1826f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.96296f, 0.26964f, -1.1514f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.96837f, 0.24953f, -1.1185f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.97341f, 0.22908f, -1.0851f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.97806f, 0.20833f, -1.0517f, 0.7515078f, 0.2798816f, 0.0017604f, -0.0018519f, -0.0019151f, -0.0016578f, 0.0005015f, 0.0004041f,
                0.9823f, 0.18729f, -1.019f, 0.7525696f, 0.2803063f, 0.0016172f, -0.0018082f, -0.0019377f, -0.0016674f, 0.0005485f, 0.0003251f,
                0.98613f, 0.16599f, -0.9872f, 0.7525696f, 0.2803063f, 0.0016172f, -0.0018082f, -0.0019377f, -0.0016674f, 0.0005485f, 0.0003251f,
                0.98951f, 0.14446f, -0.9559f, 0.7525696f, 0.2803063f, 0.0016172f, -0.0018082f, -0.0019377f, -0.0016674f, 0.0005485f, 0.0003251f,
                0.99244f, 0.12272f, -0.9245f, 0.7525696f, 0.2803063f, 0.0016172f, -0.0018082f, -0.0019377f, -0.0016674f, 0.0005485f, 0.0003251f,
                0.99491f, 0.1008f, -0.8926f, 0.7525696f, 0.2803063f, 0.0016172f, -0.0018082f, -0.0019377f, -0.0016674f, 0.0005485f, 0.0003251f,
                0.9969f, 0.07873f, -0.8603f, 0.7525696f, 0.2803063f, 0.0016172f, -0.0018082f, -0.0019377f, -0.0016674f, 0.0005485f, 0.0003251f,
                0.9984f, 0.05655f, -0.83f, 0.7525696f, 0.2803063f, 0.0016172f, -0.0018082f, -0.0019377f, -0.0016674f, 0.0005485f, 0.0003251f,
                0.99941f, 0.03428f, -0.7985f, 0.7529334f, 0.2804137f, 0.0016295f, -0.0019051f, -0.0019462f, -0.0016658f, 0.0005069f, 0.0003932f,
                0.99993f, 0.01197f, -0.7724f, 0.7494284f, 0.2823884f, 0.0019095f, -0.0019973f, -0.0018676f, -0.0017097f, 0.0005477f, 0.0003084f,
                0.99995f, -0.01037f, -0.7457f, 0.7494284f, 0.2823884f, 0.0019095f, -0.0019973f, -0.0018676f, -0.0017097f, 0.0005477f, 0.0003084f,
                0.99947f, -0.03269f, -0.7181f, 0.7494284f, 0.2823884f, 0.0019095f, -0.0019973f, -0.0018676f, -0.0017097f, 0.0005477f, 0.0003084f,
                0.99849f, -0.05496f, -0.6909f, 0.7494284f, 0.2823884f, 0.0019095f, -0.0019973f, -0.0018676f, -0.0017097f, 0.0005477f, 0.0003084f
            };
            // The yard's first value, -33, is 12 more than coffee field three's sign at -45,
            // -21.5.
            AnkhYard = new float[] { -33f, -27f, 270f };
            // Fourteen vertices. The first and last share -238.6 and are 0.5 apart on the second
            // axis, so the outline does not repeat its start. Coffee one's sign at -199, 70.5 lies
            // 2.2 past the largest first value, -201.2.
            AnkhCoffee1 = new float[] { -238.6f, 73.8f, -229.1f, 67.2f, -225.7f, 65.3f, -208.9f, 58.7f, -208f, 58.8f, -205.4f, 62f, -201.2f, 67.9f, -201.2f, 69.5f, -206.7f, 75.5f, -210.1f, 78.5f, -222.7f, 85.3f, -227.7f, 87.1f, -228.6f, 87.1f, -238.6f, 74.3f };
            // Twenty vertices, ending like AnkhCoffee1: the first and last share -191.6 and are
            // 0.5 apart. Coffee two's sign at -110, 16 lies 2.2 past the largest first value,
            // -112.2.
            AnkhCoffee2 = new float[] { -191.6f, 47.4f, -185.4f, 41.5f, -182.2f, 38.5f, -165.9f, 23f, -154.1f, 14.6f, -150.5f, 12.6f, -125f, 7.7f, -120.2f, 7.3f, -116.2f, 7.4f, -115.4f, 8.4f, -113.8f, 13f, -112.2f, 18.1f, -112.2f, 19.6f, -120.7f, 24.7f, -127f, 27.8f, -130.1f, 29.4f, -182.8f, 51.6f, -186.7f, 53f, -187.5f, 53f, -191.6f, 47.9f };
            // Twenty-one vertices. Coffee three's sign at -45, -21.5 lies 2.4 past the largest
            // first value, -47.4. All three Old Ankh signs sit just past that side of their field
            // and share 90 as third value.
            AnkhCoffee3 = new float[] { -101f, -4.6f, -98.7f, -7.7f, -84.5f, -24f, -69.3f, -34.7f, -59.6f, -36.4f, -58.8f, -36.4f, -58f, -35.9f, -56.3f, -34.4f, -47.4f, -23.1f, -47.4f, -21.1f, -66.2f, -3.3f, -76.6f, 5.8f, -80.1f, 7.3f, -88.4f, 10.6f, -91.7f, 11.5f, -93.4f, 11.4f, -95.9f, 7.3f, -96.8f, 5.8f, -97.6f, 4.3f, -100.2f, -1f, -101f, -3f };
            // Coffee two and three have size 2 and coffee one has none. The second Old Ankh blurb
            // tells players the two big fields cost twice as much and give twice the crates, so
            // size and that sentence change together.
            AnkhPlots = new Plot[]
            {
                new Plot { name = "coffee field one", label = "Coffee 1", bushes = true, crop = CoffeeLine, signs = new float[] { -199f, 70.5f, 90f }, poly = AnkhCoffee1 },
                new Plot { name = "coffee field two", label = "Coffee 2", bushes = true, size = 2, crop = CoffeeLine, signs = new float[] { -110f, 16f, 90f }, poly = AnkhCoffee2 },
                new Plot { name = "coffee field three", label = "Coffee 3", bushes = true, size = 2, crop = CoffeeLine, signs = new float[] { -45f, -21.5f, 90f }, poly = AnkhCoffee3 }
            };
            // Ten lines. The first seven cover the same topics in the same order as FeyBlurbs and
            // MaleficBlurbs: welcome, what is for sale, planting, harvest, paying ahead, seasons
            // and fertilizer.
            AnkhBlurbs = new string[]
            {
                "Welcome to Old Ankh Town, where the first coffee was grown. I manage the coffee fields up the slope to the west, from here by the dock. Talk to me and I will tell you how it works.",
                "Three coffee fields are for sale, each with a sign. My book on the table has them all, and their prices. The two big ones cost twice as much and give twice the crates.",
                "Own a field and tend it from my book. The fee pays for the pickers. The bushes bear a crop in a month.",
                "The harvest comes into my store. I hold two harvests a field, two months each, then they spoil. Claim them from the book and they come out in front of my table.",
                "Pay ahead for the next rotation and I tend it as soon as the last comes in, while you are away at sea.",
                "Mind the seasons. Tend in coffee's season and the harvest is bigger; out of season it is poor. My book shows the date and the season.",
                "Fertilizer gives a bigger harvest. Buy it in the book for the field you want it in.",
                "These are old bushes. While a field grows coffee they stand as you see them. Sow another crop there and they are cut back for it. Sow coffee again and they come back.",
                "Coffee grows here, so it needs no seed. A crop from another island needs its seed. Bring me a crate from that island's farm and each one gives you two field changes here.",
                "The coffee seed on my table is Old Ankh seed, for farms on other islands."
            };
            // Four components, all between 0 and 1. The first two are 0.0886 apart and the last
            // two 0.3042 apart.
            AkPaneA = new Vector4(0.6413f, 0.7299f, 0.6678f, 0.972f);
            // The last two are also 0.3042 apart, as in AkPaneA. The first pair starts 0.1772
            // later and is 0.0929 wide; the third component is 0.0011 lower.
            AkPaneB = new Vector4(0.8185f, 0.9114f, 0.6667f, 0.9709f);
            // Four rows of two ranges. The first ranges are 0.34, 0.361, 0.354 and 0.339 wide; the
            // second are each under 0.02 wide. AkUpperWins has five rows, and its middle row at
            // 5.617 has no row here.
            AkFrontWins = new float[][]
            {
                new float[] { 3.705f, 4.045f, -16.733f, -16.724f },
                new float[] { 4.648f, 5.009f, -16.71f, -16.691f },
                new float[] { 6.868f, 7.222f, -16.644f, -16.643f },
                new float[] { 7.827f, 8.166f, -16.626f, -16.618f }
            };
            // A Vector2 whose two components, -10.075 and -10.165, are 0.09 apart.
            AkC0 = new Vector2(-10.075f, -10.165f);
            // A Vector3 about 16.13 long: √(15.9² + 1.75² + 2.04²) ≈ √260.03.
            AkMove = new Vector3(15.9f, 1.75f, -2.04f);
            // Five object names. None of them appears in AkHideNames, though both lists hold Cube_
            // and windows_ names.
            AkCopyNames = new string[] { "Cube_011", "Cube_010", "Cube_030", "windows_004", "windows_inner_001" };
            // Six names; Cube_024 (2) is the only one with a bracketed suffix.
            AkHideNames = new string[] { "Cube_032", "windows_001", "Cube_002", "windows_002", "Cube_005", "Cube_024 (2)" };
            // AkBR − AkB is 3.536, 3.536, equal components, so the offset runs along the 45°
            // diagonal with length 3.536 × √2 ≈ 5.00.
            AkB = new Vector2(21.104f, 9.604f);
            AkBR = new Vector2(24.64f, 13.14f);
            // Mirrored about 0: -3.4 to -1.9 and 1.9 to 3.4 read as two spans 1.5 wide with a 3.8
            // gap between them.
            AkWindows = new float[] { -3.4f, -1.9f, 1.9f, 3.4f };
            // Six floats. Read as from-to pairs on three axes like AkSolids, 0.225 to 1.3, 0.27 to
            // 2.56 and 0.1 to 0.225, it is a box 1.075 by 2.29 by 0.125.
            AkLeafBox = new float[] { 0.225f, 1.3f, 0.27f, 2.56f, 0.1f, 0.225f };
            // A position with 21.669 on the middle axis; AkBarrel and AkLampPost below sit at 21.3
            // and 21.2.
            AkD4Door = new Vector3(9.2735f, 21.669f, -18.075f);
            // AkBarrel and AkLampPost share -18.4 on the third axis and are 1.9 apart on the
            // first.
            AkBarrel = new Vector3(5.95f, 21.3f, -18.4f);
            AkLampPost = new Vector3(7.85f, 21.2f, -18.4f);
            // At -11.16 on the first axis, far from the door, barrel and lamp, which lie between
            // 5.95 and 9.27.
            AkTavernArch = new Vector3(-11.16f, 20.34f, -14.61f);
            // Ends at 9.05 on the first axis, where AkCutF2 begins.
            AkCutF1 = new float[] { 3.3f, 9.05f, 20.7f, 27f, -22f, -16.86f };
            // Read as from-to pairs like AkSolids: 9.05 to 10.65, 20.7 to 23.3 and -22 to -17.1.
            // It starts at AkCutF1's first-axis end and shares 20.7 and -22 with it, so the two
            // boxes touch there.
            AkCutF2 = new float[] { 9.05f, 10.65f, 20.7f, 23.3f, -22f, -17.1f };
            // Its first span, 10.05 to 10.6, lies inside AkCutF2's 9.05 to 10.65. Its middle span,
            // 21 to 23.8, runs 0.5 past AkCutF2's top of 23.3.
            AkSlotBack = new float[] { 10.05f, 10.6f, 21f, 23.8f, -17.05f, -16.8f };
            // 1.67 to 10.2, 20.7 to 26.8 and -16.9 to -7.62. The third span starts 0.04 below
            // AkCutF1's end at -16.86, so the two overlap slightly on that axis.
            AkCutR1 = new float[] { 1.67f, 10.2f, 20.7f, 26.8f, -16.9f, -7.62f };
            // Five floats: 3.3 to 10.45, which shares its start with AkCutF1, then -18.17 to
            // -16.8, then 19.
            AkStep = new float[] { 3.3f, 10.45f, -18.17f, -16.8f, 19f };
            // 2 to 6.6, 17 to 29 and -21 to -14.5. Its middle span is wider than all six AkSolids
            // boxes together, which cover 18.8 to 27.9.
            AkCutPilaster = new float[] { 2f, 6.6f, 17f, 29f, -21f, -14.5f };
            // Six floats per box as from-to pairs on three axes. Boxes stack in pairs: rows 0 and
            // 1 meet at 21.2, rows 2 and 3 at 21.2, rows 4 and 5 at 21.5. Changing one box's top
            // needs the box above changed too.
            AkSolids = new float[][]
            {
                new float[] { 0.72f, 3.9f, -18.2f, -14.84f, 18.98f, 21.2f },
                new float[] { 1.34f, 3.33f, -17.75f, -15.24f, 21.2f, 27.9f },
                new float[] { 7.73f, 10.91f, -17.71f, -14.36f, 18.98f, 21.2f },
                new float[] { 8.35f, 10.34f, -17.27f, -14.75f, 21.2f, 27.9f },
                new float[] { 9.73f, 13.17f, -19.82f, -16.18f, 18.8f, 21.5f },
                new float[] { 10.42f, 12.41f, -19.26f, -16.74f, 21.5f, 27.7f }
            };
            // In all three patches s has a zero first component and t a zero second component, so
            // the two are at right angles. s divided by ls is about 0.0167 in each: 0.1435 / 8.6
            // here. This patch's t is negative, -0.0445, where the floor's and ceiling's are
            // positive.
            AkWallP = new AkPatch { o = new Vector2(0.8582f, 0.003f), s = new Vector2(0f, 0.1435f), t = new Vector2(-0.0445f, 0f), ls = 8.6f, lt = 2.9f };
            // t over lt is 0.0671 / 4 ≈ 0.0168, and s over ls is 0.1436 / 8.6 ≈ 0.0167.
            AkFloorP = new AkPatch { o = new Vector2(0.5231f, 0.3684f), s = new Vector2(0f, 0.1436f), t = new Vector2(0.0671f, 0f), ls = 8.6f, lt = 4f };
            // Same lt of 4 as AkFloorP but ls 8.4 instead of 8.6. 0.1404 / 8.4 ≈ 0.0167 keeps the
            // s ratio of the other two.
            AkCeilP = new AkPatch { o = new Vector2(0.2985f, 0.4523f), s = new Vector2(0f, 0.1404f), t = new Vector2(0.0666f, 0f), ls = 8.4f, lt = 4f };
            // Seven floats per row, AkCutTop in the second column of every row. The rows from 2.05
            // to 4.05 have zeros in their last five values; the rows on either side do not.
            AkLineSoffit = new float[]
            {
                -5.45f, AkCutTop, 0.993f, 0.69727f, 0.25095f, 0.69739f, 0.25191f,
                -5.2f, AkCutTop, 0.93f, 0.69784f, 0.25059f, 0.69787f, 0.25146f,
                -4.95f, AkCutTop, 0.873f, 0.69838f, 0.25018f, 0.6984f, 0.251f,
                -4.7f, AkCutTop, 0.817f, 0.69892f, 0.24973f, 0.69894f, 0.25052f,
                -4.45f, AkCutTop, 0.761f, 0.69946f, 0.2493f, 0.69947f, 0.25003f,
                -4.2f, AkCutTop, 0.707f, 0.69981f, 0.24892f, 0.69997f, 0.24955f,
                -3.95f, AkCutTop, 0.658f, 0.70024f, 0.24848f, 0.70039f, 0.24907f,
                -3.7f, AkCutTop, 0.609f, 0.70066f, 0.24805f, 0.7008f, 0.24859f,
                -3.45f, AkCutTop, 0.56f, 0.70109f, 0.24761f, 0.70122f, 0.24811f,
                -3.2f, AkCutTop, 0.511f, 0.70151f, 0.24717f, 0.70163f, 0.24763f,
                -2.95f, AkCutTop, 0.468f, 0.70198f, 0.2468f, 0.70206f, 0.24714f,
                -2.7f, AkCutTop, 0.43f, 0.70244f, 0.24636f, 0.70251f, 0.24667f,
                -2.45f, AkCutTop, 0.391f, 0.70289f, 0.24591f, 0.70296f, 0.24619f,
                -2.2f, AkCutTop, 0.353f, 0.70335f, 0.24546f, 0.70341f, 0.24572f,
                -1.95f, AkCutTop, 0.325f, 0.70382f, 0.24503f, 0.7039f, 0.24524f,
                -1.7f, AkCutTop, 0.299f, 0.70432f, 0.24456f, 0.70439f, 0.24476f,
                -1.45f, AkCutTop, 0.272f, 0.70482f, 0.2441f, 0.70489f, 0.24428f,
                -1.2f, AkCutTop, 0.247f, 0.70531f, 0.24366f, 0.70538f, 0.2438f,
                -0.95f, AkCutTop, 0.223f, 0.70581f, 0.24322f, 0.70586f, 0.24335f,
                -0.7f, AkCutTop, 0.199f, 0.70631f, 0.24278f, 0.70635f, 0.24289f,
                -0.45f, AkCutTop, 0.174f, 0.7068f, 0.24233f, 0.70684f, 0.24243f,
                -0.2f, AkCutTop, 0.15f, 0.70729f, 0.24189f, 0.70733f, 0.24198f,
                0.05f, AkCutTop, 0.126f, 0.70779f, 0.24145f, 0.70782f, 0.24152f,
                0.3f, AkCutTop, 0.105f, 0.70822f, 0.24098f, 0.70825f, 0.24104f,
                0.55f, AkCutTop, 0.085f, 0.70865f, 0.2405f, 0.70867f, 0.24054f,
                0.8f, AkCutTop, 0.066f, 0.70909f, 0.24004f, 0.70911f, 0.24007f,
                1.05f, AkCutTop, 0.047f, 0.70954f, 0.23959f, 0.70955f, 0.23961f,
                1.3f, AkCutTop, 0.029f, 0.70998f, 0.23914f, 0.70999f, 0.23915f,
                1.55f, AkCutTop, 0.017f, 0.71045f, 0.23868f, 0.71045f, 0.23869f,
                1.8f, AkCutTop, 0.01f, 0.71093f, 0.23822f, 0.71093f, 0.23822f,
                2.05f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                2.3f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                2.55f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                2.8f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                3.05f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                3.3f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                3.55f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                3.8f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                4.05f, AkCutTop, 0f, 0f, 0f, 0f, 0f,
                4.3f, AkCutTop, 0.011f, 0.7152f, 0.23357f, 0.7152f, 0.23358f,
                4.55f, AkCutTop, 0.013f, 0.7156f, 0.23312f, 0.7156f, 0.23312f,
                4.8f, AkCutTop, 0.013f, 0.71598f, 0.23267f, 0.71599f, 0.23268f,
                5.05f, AkCutTop, 0.013f, 0.71637f, 0.23222f, 0.71637f, 0.23223f,
                5.3f, AkCutTop, 0.017f, 0.71677f, 0.23176f, 0.71678f, 0.23177f
            };
            // Seven floats per row. The first column is -5.45 throughout and the second steps by
            // 0.1 from 20.7 up to AkCutTop. The last
            // row is identical to the first row of AkLineSoffit, so the two lists meet at that
            // point and an edit to it belongs in both.
            AkLineNW = new float[]
            {
                -5.45f, 20.7f, 2.391f, 0.70459f, 0.25684f, 0.70455f, 0.26021f,
                -5.45f, 20.8f, 2.351f, 0.70439f, 0.25667f, 0.70436f, 0.25999f,
                -5.45f, 20.9f, 2.31f, 0.70404f, 0.25658f, 0.70416f, 0.25976f,
                -5.45f, 21f, 2.268f, 0.70384f, 0.2564f, 0.70397f, 0.25952f,
                -5.45f, 21.1f, 2.226f, 0.70365f, 0.25623f, 0.70377f, 0.25928f,
                -5.45f, 21.2f, 2.184f, 0.70346f, 0.25605f, 0.70358f, 0.25905f,
                -5.45f, 21.3f, 2.142f, 0.70388f, 0.25611f, 0.70339f, 0.25882f,
                -5.45f, 21.4f, 2.102f, 0.70293f, 0.25596f, 0.70321f, 0.25859f,
                -5.45f, 21.5f, 2.063f, 0.70274f, 0.25578f, 0.70301f, 0.25836f,
                -5.45f, 21.6f, 2.024f, 0.70255f, 0.2556f, 0.70281f, 0.25814f,
                -5.45f, 21.7f, 1.984f, 0.70236f, 0.25543f, 0.70262f, 0.25791f,
                -5.45f, 21.8f, 1.945f, 0.70217f, 0.25525f, 0.70242f, 0.25768f,
                -5.45f, 21.9f, 1.906f, 0.70198f, 0.25507f, 0.70223f, 0.25746f,
                -5.45f, 22f, 1.866f, 0.70179f, 0.25489f, 0.70203f, 0.25723f,
                -5.45f, 22.1f, 1.827f, 0.7016f, 0.25472f, 0.70183f, 0.257f,
                -5.45f, 22.2f, 1.788f, 0.70141f, 0.25454f, 0.70164f, 0.25678f,
                -5.45f, 22.3f, 1.748f, 0.70122f, 0.25436f, 0.70144f, 0.25655f,
                -5.45f, 22.4f, 1.709f, 0.70103f, 0.25418f, 0.70125f, 0.25632f,
                -5.45f, 22.5f, 1.67f, 0.70083f, 0.254f, 0.70105f, 0.2561f,
                -5.45f, 22.6f, 1.631f, 0.70064f, 0.25383f, 0.70085f, 0.25587f,
                -5.45f, 22.7f, 1.593f, 0.70048f, 0.25391f, 0.70066f, 0.25566f,
                -5.45f, 22.8f, 1.555f, 0.70029f, 0.25374f, 0.70047f, 0.25545f,
                -5.45f, 22.9f, 1.517f, 0.69991f, 0.25328f, 0.70027f, 0.25523f,
                -5.45f, 23f, 1.481f, 0.69971f, 0.25309f, 0.70006f, 0.25499f,
                -5.45f, 23.1f, 1.444f, 0.69951f, 0.2529f, 0.69986f, 0.25476f,
                -5.45f, 23.2f, 1.407f, 0.69931f, 0.25271f, 0.69965f, 0.25452f,
                -5.45f, 23.3f, 1.37f, 0.69911f, 0.25252f, 0.69944f, 0.25428f,
                -5.45f, 23.4f, 1.333f, 0.69891f, 0.25233f, 0.69923f, 0.25405f,
                -5.45f, 23.5f, 1.297f, 0.69871f, 0.25214f, 0.69903f, 0.25381f,
                -5.45f, 23.6f, 1.261f, 0.69877f, 0.25222f, 0.69883f, 0.25358f,
                -5.45f, 23.7f, 1.227f, 0.69859f, 0.25204f, 0.69866f, 0.25336f,
                -5.45f, 23.8f, 1.194f, 0.69842f, 0.25185f, 0.69848f, 0.25314f,
                -5.45f, 23.9f, 1.16f, 0.69817f, 0.25181f, 0.69831f, 0.25292f,
                -5.45f, 24f, 1.126f, 0.69799f, 0.25164f, 0.69812f, 0.25272f,
                -5.45f, 24.1f, 1.093f, 0.69781f, 0.25147f, 0.69794f, 0.25252f,
                -5.45f, 24.2f, 1.06f, 0.69763f, 0.2513f, 0.69776f, 0.25231f,
                -5.45f, 24.3f, 1.026f, 0.69745f, 0.25113f, 0.69757f, 0.25211f,
                -5.45f, AkCutTop, 0.993f, 0.69727f, 0.25095f, 0.69739f, 0.25191f
            };
            // Same row layout and same second column, row for row, as AkLineNW, with AkCutT in
            // place of -5.45. Keep the two lists the same length.
            AkLineSE = new float[]
            {
                AkCutT, 20.7f, 0.929f, 0.72408f, 0.23775f, 0.72459f, 0.23803f,
                AkCutT, 20.8f, 0.905f, 0.72389f, 0.23758f, 0.72439f, 0.23785f,
                AkCutT, 20.9f, 0.881f, 0.7237f, 0.2374f, 0.72419f, 0.23768f,
                AkCutT, 21f, 0.857f, 0.72352f, 0.23723f, 0.72399f, 0.2375f,
                AkCutT, 21.1f, 0.833f, 0.72333f, 0.23706f, 0.72379f, 0.23732f,
                AkCutT, 21.2f, 0.809f, 0.72314f, 0.23689f, 0.72359f, 0.23714f,
                AkCutT, 21.3f, 0.785f, 0.72296f, 0.23672f, 0.72339f, 0.23696f,
                AkCutT, 21.4f, 0.761f, 0.72277f, 0.23655f, 0.72319f, 0.23678f,
                AkCutT, 21.5f, 0.737f, 0.72258f, 0.23638f, 0.72299f, 0.23661f,
                AkCutT, 21.6f, 0.713f, 0.7224f, 0.23621f, 0.72279f, 0.23643f,
                AkCutT, 21.7f, 0.689f, 0.72221f, 0.23604f, 0.72259f, 0.23625f,
                AkCutT, 21.8f, 0.664f, 0.72202f, 0.23587f, 0.72239f, 0.23607f,
                AkCutT, 21.9f, 0.64f, 0.72184f, 0.23569f, 0.72219f, 0.23589f,
                AkCutT, 22f, 0.616f, 0.72165f, 0.23552f, 0.72199f, 0.23571f,
                AkCutT, 22.1f, 0.592f, 0.72146f, 0.23535f, 0.72179f, 0.23554f,
                AkCutT, 22.2f, 0.568f, 0.7213f, 0.23513f, 0.72158f, 0.23536f,
                AkCutT, 22.3f, 0.543f, 0.7211f, 0.23497f, 0.72138f, 0.23518f,
                AkCutT, 22.4f, 0.518f, 0.72091f, 0.2348f, 0.72117f, 0.23501f,
                AkCutT, 22.5f, 0.493f, 0.72071f, 0.23464f, 0.72096f, 0.23483f,
                AkCutT, 22.6f, 0.468f, 0.72052f, 0.23447f, 0.72075f, 0.23465f,
                AkCutT, 22.7f, 0.443f, 0.72032f, 0.2343f, 0.72055f, 0.23448f,
                AkCutT, 22.8f, 0.417f, 0.72013f, 0.23414f, 0.72034f, 0.2343f,
                AkCutT, 22.9f, 0.392f, 0.71993f, 0.23397f, 0.72013f, 0.23412f,
                AkCutT, 23f, 0.367f, 0.71974f, 0.2338f, 0.71992f, 0.23395f,
                AkCutT, 23.1f, 0.342f, 0.71954f, 0.23364f, 0.71972f, 0.23377f,
                AkCutT, 23.2f, 0.317f, 0.71935f, 0.23347f, 0.71951f, 0.23359f,
                AkCutT, 23.3f, 0.293f, 0.71914f, 0.23332f, 0.7193f, 0.23342f,
                AkCutT, 23.4f, 0.268f, 0.71895f, 0.23316f, 0.7191f, 0.23324f,
                AkCutT, 23.5f, 0.244f, 0.71875f, 0.23299f, 0.71889f, 0.23307f,
                AkCutT, 23.6f, 0.219f, 0.71856f, 0.23282f, 0.71868f, 0.23289f,
                AkCutT, 23.7f, 0.195f, 0.71837f, 0.23266f, 0.71847f, 0.23272f,
                AkCutT, 23.8f, 0.17f, 0.71817f, 0.23249f, 0.71827f, 0.23254f,
                AkCutT, 23.9f, 0.145f, 0.71799f, 0.23231f, 0.71806f, 0.23237f,
                AkCutT, 24f, 0.12f, 0.7178f, 0.23214f, 0.71786f, 0.23219f,
                AkCutT, 24.1f, 0.095f, 0.71761f, 0.23198f, 0.71765f, 0.23202f,
                AkCutT, 24.2f, 0.069f, 0.71741f, 0.23181f, 0.71745f, 0.23184f,
                AkCutT, 24.3f, 0.044f, 0.71722f, 0.23165f, 0.71724f, 0.23167f,
                AkCutT, AkCutTop, 0.018f, 0.71703f, 0.23148f, 0.71704f, 0.23149f
            };
            // Five pairs whose first values step 2.65 from -5.3, with 5.3 in the last place.
            AkPostGround = new float[] { -5.3f, 19.45f, -2.65f, 16.68f, 0f, 14.22f, 2.65f, 13.59f, 5.3f, 14.11f };
            // 0.7853982 rad is 45°, so both components are about 0.7071. With AkT this gives two
            // unit vectors at right angles: their dot product is sin·cos − cos·sin = 0.
            AkU = new Vector2(Mathf.Sin(0.7853982f), Mathf.Cos(0.7853982f));
            // Mathf.Sin and Mathf.Cos take radians and are evaluated once, when this constructor
            // runs. AkU's two components are equal, and AkT has the same values with the second
            // one negated.
            AkT = new Vector2(Mathf.Cos(0.7853982f), -Mathf.Sin(0.7853982f));
            // Paired with AkPointedF by index, five each: U rises 0 to 1 while F falls 1 to 0.
            AkPointedU = new float[] { 0f, 0.3754f, 0.653f, 0.8265f, 1f };
            // Both run five entries. U steps by 0.3754, 0.2776, 0.1735 and 0.1735; F by -0.284,
            // -0.154, -0.168 and -0.394, so F falls fastest in the last step, where U changes
            // least.
            AkPointedF = new float[] { 1f, 0.716f, 0.562f, 0.394f, 0f };
            // Seven floats per row. Only the middle row has a lower 24.479 to 25.769 span and a
            // non-zero seventh value, 0.363. The other rows' first two values are close to those
            // of AkFrontWins.
            AkUpperWins = new float[][]
            {
                new float[] { 3.705f, 4.039f, -16.71f, -16.701f, 24.729f, 25.882f, 0f },
                new float[] { 4.648f, 4.997f, -16.71f, -16.691f, 24.729f, 25.882f, 0f },
                new float[] { 5.617f, 6.251f, -16.731f, -16.714f, 24.479f, 25.769f, 0.363f },
                new float[] { 6.868f, 7.218f, -16.644f, -16.643f, 24.729f, 25.882f, 0f },
                new float[] { 7.826f, 8.16f, -16.604f, -16.595f, 24.729f, 25.882f, 0f }
            };
            // Its first value, 3.872, is the midpoint of AkUpperWins' first row span: (3.705 +
            // 4.039) / 2 = 3.872.
            AkUpperO = new Vector3(3.872f, 0f, -16.6855f);
            // Seven titles, so an index into this array must stay between 0 and 6.
            GuideTitles = new string[] { "How the farm works", "Buying land", "Planting", "Seasons", "Fertilizer", "Harvest and storage", "Seed and new crops" };
            // Five ascending whole numbers; the last three, 1252 to 1254, are consecutive.
            SisterNumbers = new int[] { 1217, 1232, 1252, 1253, 1254 };

            // ---------------- Saffron ----------------
            YardAt = new float[] { 151f, 153f };
            // The banana grove's signs array has six values, two triples where the
            // others have one. The vineyard has an empty signs array. Crops run 4 (Saffron) on
            // four fields, 0, 1 and 2 on the three parts of the big field, and 9, 10, 11 (the
            // three tobaccos) on the farmyard, north-west and hill fields.
            SaffronPlots = new Plot[]
            {
                new Plot { name = "the north field", signs = new float[] { 170f, 226.5f, 180f }, crop = 4 },
                new Plot { name = "the far field", signs = new float[] { 169.5f, 192f, 180f }, crop = 4 },
                new Plot { name = "the west field", signs = new float[] { 155.3f, 162.5f, 150f }, crop = 4 },
                new Plot { name = "the upper field", signs = new float[] { 163.9f, 157.5f, 270f }, crop = 4 },
                new Plot { name = "the big field, west end", signs = new float[] { 165.9f, 138.3f, 30f }, crop = 0 },
                new Plot { name = "the big field, middle", signs = new float[] { 178.7f, 131.5f, 30f }, crop = 1 },
                new Plot { name = "the big field, east end", signs = new float[] { 189.5f, 125.5f, 30f }, crop = 2 },
                new Plot { name = "the lower field", signs = new float[] { 192f, 130.7f, 205f }, crop = 3 },
                new Plot { name = "the farmyard field", signs = new float[] { 120.5f, 157.8f, 150f }, crop = 9 },
                new Plot { name = "the north-west field", signs = new float[] { 111.3f, 215f, 60f }, crop = 10 },
                new Plot { name = "the hill field", signs = new float[] { 156.3f, 224f, 120f }, crop = 11 },
                new Plot { name = "the orange orchard", signs = new float[] { 141.3f, 138.7f, 45f }, crop = 6, tree = true },
                new Plot { name = "the apple orchard", signs = new float[] { 138.5f, 154.2f, 0f }, crop = 5, tree = true },
                new Plot { name = "the banana grove", signs = new float[] { 101.9f, 177.1f, 45f, 120f, 100f, 90f }, crop = 7, tree = true },
                new Plot { name = "the fig orchard", signs = new float[] { 112.3f, 195f, 90f }, crop = 12, tree = true },
                new Plot { name = "the vineyard", signs = new float[0], crop = 8, tree = true }
            };
            // Plot.crop values elsewhere in this file line up with positions in this array: 2 is
            // Carrots, 3 Potatoes, 5 Apples, 6 Oranges, 8 Wine, 13 Grain, 14 Coconuts, 17 Limes,
            // 25 Cave mushrooms, and each matches the plot's name. Inserting or reordering an
            // entry shifts every crop number, PotCrops, PotTrees and the line fields of the
            // planter kinds, so new lines go at the end. Black, green and white tea all use crate
            // 5 and differ only in claimFood (388, 389, 387), so the crate number alone does not
            // tell them apart. The lines that set single to 150 to 153 or 3000 to 3002 all pair
            // PlainCrate with amount 12; every other line sets single to -1. The timber blurbs at
            // Chronos, Kicia Bay and Tamarack promise about ninety days, one bundle and logs that
            // never spoil, and the Logs line carries days 90, fixedCrates 1 and keeps; change the
            // text and these values together.
            Lines = new Line[]
            {
                new Line { name = "Sweet potatoes", crate = PlainCrate, single = 153, amount = 12, @field = true, clim = 1 },
                new Line { name = "Cucumbers", crate = PlainCrate, single = 151, amount = 12, @field = true, clim = 1 },
                new Line { name = "Carrots", crate = PlainCrate, single = 150, amount = 12, @field = true, clim = 2 },
                new Line { name = "Potatoes", crate = PlainCrate, single = 152, amount = 12, @field = true, clim = 2 },
                new Line { name = "Saffron", crate = 234, single = -1, @field = true, clim = 1 },
                new Line { name = "Apples", crate = 224, single = -1, clim = 2, foodName = "apple" },
                new Line { name = "Oranges", crate = 213, single = -1, clim = 1, foodName = "orange" },
                new Line { name = "Bananas", crate = 17, single = -1, clim = 1, foodName = "banana" },
                new Line { name = "Wine", crate = 13, single = -1, clim = 0 },
                new Line { name = "Green tobacco", crate = 208, single = -1, @field = true, clim = 1 },
                new Line { name = "Brown tobacco", crate = 210, single = -1, @field = true, clim = 1 },
                new Line { name = "Blue tobacco", crate = 211, single = -1, @field = true, clim = 1 },
                new Line { name = "Figs (dates crate)", crate = 2, single = -1, clim = 1, foodName = "date" },
                new Line { name = "Grain", crate = 25, single = -1, @field = true, clim = 1, claimFood = 3003 },
                new Line { name = "Coconuts", crate = -1, crateName = "coconut", single = -1, clim = 1, foodName = "coconut" },
                new Line { name = "Cabbages", crate = PlainCrate, single = 3000, amount = 12, @field = true, clim = 2 },
                new Line { name = "Peas", crate = PlainCrate, single = 3001, amount = 12, @field = true, clim = 2 },
                new Line { name = "Limes", crate = PlainCrate, single = 3002, amount = 12, clim = 1 },
                new Line { name = "Black tea", crate = 5, single = -1, @field = true, clim = 1, claimFood = 388 },
                new Line { name = "Logs", crate = LogItem, single = -1, clim = 2, days = 90, fixedCrates = 1, unit = "bundle", fee = 2000, keeps = true },
                new Line { name = "Rice", crate = 212, single = -1, @field = true, homeOnly = true, clim = 1 },
                new Line { name = "Coffee", crate = 232, single = -1, @field = true, clim = 3, claimFood = 373 },
                new Line { name = "Green tea", crate = 5, single = -1, @field = true, clim = 1, claimFood = 389 },
                new Line { name = "White tea", crate = 5, single = -1, @field = true, clim = 1, claimFood = 387 },
                new Line { name = "Field mushrooms", crate = PlainCrate, single = -1, @field = true, clim = 2 },
                new Line { name = "Cave mushrooms", crate = PlainCrate, single = -1, @field = true, clim = 0 }
            };
            // Ten lines. The eighth lists six crops: saffron, carrots, potatoes, cucumbers,
            // cabbages and peas, which are positions 4, 2, 3, 1, 15 and 16 in Lines.
            SaffronBlurbs = new string[]
            {
                "Welcome to the Saffron farm. I manage the land here. Talk to me and I will tell you how it works.",
                "Fields and orchards are for sale. Each has a sign at its gate. My book on the table has them all, and their prices.",
                "Own a plot and plant it from my book. The planting fee pays for seed and hands. A crop grows for a month.",
                "The harvest comes into my store. I hold two harvests a plot, two months each, then they spoil. Claim them from the book.",
                "Pay ahead for the next rotation and I plant it as soon as the last comes in, while you are away at sea.",
                "Mind the seasons. Plant in a crop's season and the harvest is bigger; out of season it is poor. My book shows the date and every crop's season.",
                "Fertilizer gives a bigger harvest. Buy it in the book for the crop in the ground.",
                "Change an empty field to any crop grown on Saffron from my book: saffron, carrots, potatoes, cucumbers, cabbages or peas. No seed is needed for those.",
                "A crop from another island needs its seed. Bring me a crate from that island's farm, Oasis say, and each one gives you two field changes here.",
                "The seed on my table is Saffron seed, for farms on other islands. Orchards keep their trees. The vineyard comes with the outpost."
            };
            // Starts empty, keyed by GameObject with one Vector3 per object. It is static like
            // _foodOf, so entries outlive the scene that made them unless removed.
            _bubbleBase = new Dictionary<GameObject, Vector3>();
            // Starts at -2 rather than -1; -1 already appears in Lines as the coconut line's crate
            // and as every "single = -1".
            _foodCrate = -2;
            // Static, so shared by every instance and kept across scene loads; Unity does not
            // reset static fields when a scene changes.
            _foodOf = new Dictionary<int, int>();
            // Five floats. The first two are 0.312 apart and the next two 0.364 apart.
            CandleLabel = new float[] { -0.155f, 0.157f, -0.181f, 0.183f, 0.127f };
            // Four values, all between 0 and 1.
            CandleLabelUV = new float[] { 0.303f, 0.258f, 0.207f, 0.26f };
            // Starts empty. As a HashSet it keeps one copy of each number, so adding the same
            // number twice has no effect.
            _tableSeeds = new HashSet<int>();
            // The end point 198.5, 122.5 is also the first point of GapPts and EastPts, and the
            // start 208, 70 is the last point of WestPathPts. Shared ends must move together.
            RoadPts = new float[] { 208f, 70f, 205.5f, 70.5f, 199.5f, 74f, 194.5f, 79f, 190.5f, 85f, 189.5f, 92f, 190f, 97f, 188.8f, 102.5f, 190.5f, 107.5f, 193.5f, 113.5f, 196.8f, 119.5f, 198.5f, 122.5f };
            // Starts where RoadPts ends. Ends at 168.5, 174.5, level on the second axis with
            // EastPts' end at 186, 174.5.
            GapPts = new float[] { 198.5f, 122.5f, 193.8f, 124.8f, 162.3f, 142.4f, 159.4f, 147f, 159.4f, 149.7f, 165.4f, 166.4f, 167f, 172f, 168.5f, 174.5f };
            // Four points from 180.5, 136.9 to 190, 163.4. None of its ends repeats a point of
            // RoadPts, GapPts or EastPts.
            MidPts = new float[] { 180.5f, 136.9f, 181.8f, 140.3f, 187.8f, 157.2f, 190f, 163.4f };
            // Eight points. From the shared start 198.5, 122.5 it rises to 214.8, 157 on the
            // second axis before turning back to 186, 174.5.
            EastPts = new float[] { 198.5f, 122.5f, 203.1f, 127.4f, 214.2f, 155.2f, 214.8f, 157f, 213f, 158.8f, 195.7f, 165f, 190f, 171f, 186f, 174.5f };
            // Ends at 187.5, 219.5, which is also the last point of PortPts.
            NorthPts = new float[] { 170f, 174f, 164f, 172.5f, 160.5f, 176f, 158.5f, 182f, 157.5f, 190f, 157.5f, 203f, 157.5f, 216f, 158.5f, 224f, 165f, 224.8f, 183f, 221.5f, 187.5f, 219.5f };
            // Seven points from 187, 180 to 187.5, 219.5. The start is 1 and 4 from ShorePts'
            // first point.
            PortPts = new float[] { 187f, 180f, 192f, 186f, 194.5f, 193f, 194f, 200f, 191.5f, 208f, 189f, 215f, 187.5f, 219.5f };
            // Four points running from 176 to 181 on the second axis. The first, 186, 176, shares
            // its first value with EastPts' end and is 1.5 beyond it.
            ShorePts = new float[] { 186f, 176f, 195f, 176f, 201f, 178.5f, 205.5f, 181f };
            // The point 118.3, 216.7 is the first point of FigLanePts.
            WestLanePts = new float[] { 157.7f, 217.5f, 150f, 217.3f, 140f, 217f, 128f, 216.6f, 118.3f, 216.7f, 111f, 216.3f };
            // Ten points. The last, 102.8, 177.6, is about 1 from the banana grove's first sign at
            // 101.9, 177.1.
            FigLanePts = new float[] { 118.3f, 216.7f, 118.7f, 210f, 118.3f, 204f, 117.5f, 199f, 116.3f, 194f, 114f, 190.5f, 111.3f, 186.7f, 108f, 182.5f, 105f, 179.5f, 102.8f, 177.6f };
            // Six points. The last, 119.5, 155.2, is about 2.8 from the farmyard field's sign at
            // 120.5, 157.8.
            YardLanePts = new float[] { 163.5f, 162.3f, 158f, 160.5f, 150f, 159f, 140f, 157.5f, 130f, 156.2f, 119.5f, 155.2f };
            // Six points. The last, 181, 183, is 4 and 6 from Plaza's centre at 185, 177, about
            // 7.2 away.
            PlazaLanePts = new float[] { 157.5f, 189.5f, 161f, 188.3f, 166f, 188f, 172f, 186.5f, 178f, 184.5f, 181f, 183f };
            // Three floats: a point and 8.5. MarketAt is about 8.3 from this point and the end of
            // PlazaLanePts about 7.2.
            Plaza = new float[] { 185f, 177f, 8.5f };
            // Two points, 213.1, 66.5 and 208.4, 57.7, near WestPathPts' start at 209.5, 65.5.
            RoadTrees = new float[] { 213.1f, 66.5f, 208.4f, 57.7f };
            // Two rows of two ranges. The first ranges are 26 and 25 long; the second, 2.4 to 6.8
            // and -6.8 to -2.4, mirror each other about 0.
            VineBands = new float[][]
            {
                new float[] { 2.81f, 28.81f, 2.4f, 6.8f },
                new float[] { 0.81f, 25.81f, -6.8f, -2.4f }
            };
            // Each row is a fence from one end point to the other. Almost every end matches a
            // corner of BigField, LowerField or SaffronFields: row 0 runs from 184, 101.1 to
            // 194.9, 120.6 along BigField, and row 2 along the first saffron field. Moving a field
            // corner leaves its fence where it was unless that is moved too.
            NewFences = new float[][]
            {
                new float[] { 184f, 101.1f, 194.9f, 120.6f },
                new float[] { 147.3f, 121.2f, 158.2f, 141.2f },
                new float[] { 168.8f, 168.4f, 185.5f, 161.3f },
                new float[] { 183.8f, 135.3f, 201.1f, 128.2f },
                new float[] { 194.9f, 163f, 212.2f, 156f },
                new float[] { 162.6f, 194.1f, 176.3f, 192.5f },
                new float[] { 163.8f, 217.9f, 182.8f, 215.5f },
                new float[] { 139.5f, 162.3f, 136.9f, 178.5f },
                new float[] { 152f, 200f, 135.5f, 197f },
                new float[] { 173.6f, 249.3f, 166.5f, 231.9f },
                new float[] { 183.2f, 225.4f, 190.3f, 242.8f }
            };
            // Three pairs that repeat the sign positions of the north-west field (crop 10), the
            // hill field (crop 11) and the farmyard field (crop 9) in SaffronPlots, in that order.
            // Moving one of those signs needs the same edit here.
            TobaccoGates = new float[] { 111.3f, 215f, 156.3f, 224f, 120.5f, 157.8f };
            // 0.5 and 8.3 from Plaza's first two values, 185, 177, about 8.3 away.
            MarketAt = new float[] { 184.5f, 185.3f };
            // 150 to 153 are the same numbers as the single values of Carrots, Cucumbers, Potatoes
            // and Sweet potatoes in Lines.
            TableWest = new int[] { 150, 150, 150, 152, 152, 152, 153, 153, 151, 151, 43, 43, 52, 52, 53, 55, 55, 55 };
            // Twelve entries in runs: 149 three times, 147 three times, then 44, 42 and WineBottle
            // twice each. WineBottle is read, not assigned, here.
            TableEast = new int[] { 149, 149, 149, 147, 147, 147, 44, 44, 42, 42, WineBottle, WineBottle };
            // Pairs of coordinates, 36 floats, 18 trees, in columns at 124.2, 134 and 144.5.
            // Oranges has 16 trees, Figs 11 and Bananas 21; each list must keep an even length.
            Apples = new float[] { 124.2f, 213.5f, 134f, 213.5f, 144.5f, 213.5f, 124.2f, 203.4f, 134f, 203.4f, 144.5f, 203.4f, 124.2f, 193.3f, 134f, 193.3f, 124.2f, 183f, 134f, 183f, 124.2f, 173.1f, 134f, 173.1f, 124.2f, 163f, 134f, 163f, 124.2f, 154f, 134f, 154f, 124.2f, 144f, 134f, 144f };
            // Sixteen pairs in rows at 133.9, 122.4, 113.5, 104.5 and 93.9 on the second axis. The
            // orange orchard's sign at 141.3, 138.7 stands 4.8 beyond the top row.
            Oranges = new float[] { 125f, 133.9f, 134.5f, 133.9f, 125f, 122.4f, 134.5f, 122.4f, 144.5f, 122.4f, 134.5f, 113.5f, 144.5f, 113.5f, 155f, 113.5f, 134.5f, 104.5f, 144.5f, 104.5f, 155f, 104.5f, 165f, 104.5f, 134.5f, 93.9f, 144.5f, 93.9f, 155f, 93.9f, 165f, 93.9f };
            // Eleven pairs, 22 floats, spanning 86 to 110 and 190.5 to 210. The fig orchard's sign
            // at 112.3, 195 sits 2.3 beyond the largest first value.
            Figs = new float[] { 90.3f, 210f, 95f, 204.5f, 104.5f, 204.5f, 90.3f, 200f, 100f, 200f, 110f, 200f, 86f, 196.5f, 95f, 195.5f, 104.5f, 195.5f, 100f, 190.5f, 110f, 190.5f };
            // Three quads of four corners, in the order of TobaccoGates. The first spans 96 to 110
            // and ends 1.3 short of the gate at 111.3, 215. The second spans 146 to 159 by 222 to
            // 233, which holds the hill gate 156.3, 224. The third spans 108.5 to 119 by 149.6 to
            // 160, with the farmyard gate 120.5, 157.8 1.5 past its edge.
            TobaccoFields = new Vector2[][]
            {
                new Vector2[] { new Vector2(96f, 213.5f), new Vector2(109f, 211.5f), new Vector2(110f, 222f), new Vector2(97.5f, 224.5f) },
                new Vector2[] { new Vector2(146f, 227f), new Vector2(153f, 222f), new Vector2(159f, 229f), new Vector2(152f, 233f) },
                new Vector2[] { new Vector2(108.5f, 149.6f), new Vector2(119f, 149.6f), new Vector2(119f, 160f), new Vector2(108.5f, 160f) }
            };
            // Six pairs, from 146, 139 to 200.2, 245.5, two of them at 160 on the first axis.
            NewCypresses = new float[] { 160f, 80f, 160f, 70f, 180f, 70f, 191.7f, 249.5f, 200.2f, 245.5f, 146f, 139f };
            // A single pair, 125.2, 176.5.
            GoneCypresses = new float[] { 125.2f, 176.5f };
            // Twenty-one pairs, 42 floats, spanning 79.1 to 117.9 and 82.6 to 189.3.
            Bananas = new float[] { 79.1f, 189.3f, 84f, 183.4f, 93.1f, 182.2f, 99.4f, 181.1f, 84.6f, 173.7f, 93f, 173.5f, 87.2f, 165.3f, 95.2f, 163f, 92f, 154.6f, 99.4f, 153.5f, 95.2f, 148.1f, 103f, 146.8f, 100f, 140.9f, 104.2f, 133.9f, 107.8f, 127.4f, 112.8f, 122f, 108.8f, 100.5f, 115.4f, 96.9f, 109.9f, 89.1f, 117.9f, 86.8f, 126.7f, 82.6f };
            // Four corners. The three big-field signs of SaffronPlots line up one to two units
            // outside the side from 158.2, 141.2 to 194.9, 120.6, spread along its length.
            BigField = new Vector2[] { new Vector2(147.2f, 121.2f), new Vector2(184.1f, 101.2f), new Vector2(194.9f, 120.6f), new Vector2(158.2f, 141.2f) };
            // Four corners. The lower field's sign at 192, 130.7 is about 1.2 off the side from
            // 183.8, 135.3 to 201.1, 128.2. NewFences rows 3 and 4 repeat this field's two long
            // sides.
            LowerField = new Vector2[] { new Vector2(183.8f, 135.3f), new Vector2(201.1f, 128.2f), new Vector2(212.2f, 156f), new Vector2(194.9f, 163f) };
            // Each field is four corners. The fence ends in NewFences copy these points.
            SaffronFields = new Vector2[][]
            {
                new Vector2[] { new Vector2(161.2f, 145.4f), new Vector2(177.8f, 138.1f), new Vector2(185.5f, 161.3f), new Vector2(168.8f, 168.4f) },
                new Vector2[] { new Vector2(139.5f, 162.3f), new Vector2(156.5f, 164.5f), new Vector2(152f, 200f), new Vector2(135.5f, 197f) },
                new Vector2[] { new Vector2(162.6f, 194.1f), new Vector2(176.3f, 192.5f), new Vector2(182.8f, 215.5f), new Vector2(163.8f, 217.9f) },
                new Vector2[] { new Vector2(166.5f, 231.9f), new Vector2(183.2f, 225.4f), new Vector2(190.3f, 242.8f), new Vector2(173.6f, 249.3f) }
            };
            // Two points about 4.74 apart.
            WestPathPts = new float[] { 209.5f, 65.5f, 208f, 70f };
            // -1 is outside Unity's layer range of 0 to 31 and is what LayerMask.NameToLayer
            // returns for an unknown name.
            _worldBtnLayer = -1;

            // ---------------- pier texture patches ----------------
            PierATop = new Rect[]
            {
                new Rect(0.00146f, 0.85295f, 0.00561f, 0.04098f), new Rect(0.00998f, 0.85295f, 0.00561f, 0.04098f),
                new Rect(0.1468f, 0.85324f, 0.00561f, 0.04098f), new Rect(0.17132f, 0.85229f, 0.00561f, 0.04098f),
                new Rect(0.3088f, 0.85802f, 0.00561f, 0.04098f), new Rect(0.66878f, 0.85654f, 0.00561f, 0.04098f),
                new Rect(0.80122f, 0.84895f, 0.00561f, 0.04098f), new Rect(0.80975f, 0.84895f, 0.00561f, 0.04098f),
                new Rect(0.86348f, 0.85033f, 0.00561f, 0.04098f), new Rect(0.88724f, 0.00146f, 0.00561f, 0.04098f)
            };
            // Every rect in a group shares its size. The A end patches measure 0.00171 by 0.00561,
            // the side width by the top and bottom width, and the two caps, 0.00524 and 0.0044
            // square, match two pile widths. All rects stay within 0 to 1: the highest top edge is
            // 0.99383 + 0.00561 = 0.99944.
            PierABottom = new Rect[]
            {
                new Rect(0.02159f, 0.8586f, 0.00561f, 0.04098f), new Rect(0.1628f, 0.85229f, 0.00561f, 0.04098f),
                new Rect(0.34319f, 0.85589f, 0.00561f, 0.04098f), new Rect(0.37661f, 0.85468f, 0.00561f, 0.04098f),
                new Rect(0.38513f, 0.85468f, 0.00561f, 0.04098f), new Rect(0.49792f, 0.85334f, 0.00561f, 0.04098f),
                new Rect(0.52727f, 0.85685f, 0.00561f, 0.04098f), new Rect(0.606f, 0.85693f, 0.00561f, 0.04098f),
                new Rect(0.75708f, 0.85645f, 0.00561f, 0.04098f)
            };
            // Fourteen rects, each 0.00171 by 0.04098. Ten of them sit at x between 0.922 and
            // 0.927.
            PierASide = new Rect[]
            {
                new Rect(0.06419f, 0.85959f, 0.00171f, 0.04098f), new Rect(0.1955f, 0.86786f, 0.00171f, 0.04098f),
                new Rect(0.58281f, 0.88122f, 0.00171f, 0.04098f), new Rect(0.73405f, 0.74209f, 0.00171f, 0.04098f),
                new Rect(0.922f, 0.33297f, 0.00171f, 0.04098f), new Rect(0.92224f, 0.28595f, 0.00171f, 0.04098f),
                new Rect(0.92231f, 0.23728f, 0.00171f, 0.04098f), new Rect(0.92255f, 0.43437f, 0.00171f, 0.04098f),
                new Rect(0.92299f, 0.72314f, 0.00171f, 0.04098f), new Rect(0.9243f, 0.00146f, 0.00171f, 0.04098f),
                new Rect(0.92491f, 0.85318f, 0.00171f, 0.04098f), new Rect(0.92543f, 0.59219f, 0.00171f, 0.04098f),
                new Rect(0.92576f, 0.14319f, 0.00171f, 0.04098f), new Rect(0.92645f, 0.47829f, 0.00171f, 0.04098f)
            };
            // Twelve rects. Eleven sit at x 0.99287 to 0.99383 and one at 0.65046. The rightmost
            // edge is 0.99383 + 0.00171 = 0.99554.
            PierAEnd = new Rect[]
            {
                new Rect(0.65046f, 0.98998f, 0.00171f, 0.00561f), new Rect(0.99287f, 0.32894f, 0.00171f, 0.00561f),
                new Rect(0.99297f, 0.60495f, 0.00171f, 0.00561f), new Rect(0.99312f, 0.48783f, 0.00171f, 0.00561f),
                new Rect(0.99312f, 0.18251f, 0.00171f, 0.00561f), new Rect(0.99314f, 0.08667f, 0.00171f, 0.00561f),
                new Rect(0.99317f, 0.90018f, 0.00171f, 0.00561f), new Rect(0.99327f, 0.12236f, 0.00171f, 0.00561f),
                new Rect(0.99329f, 0.52526f, 0.00171f, 0.00561f), new Rect(0.99357f, 0.35063f, 0.00171f, 0.00561f),
                new Rect(0.9938f, 0.09918f, 0.00171f, 0.00561f), new Rect(0.99383f, 0.93533f, 0.00171f, 0.00561f)
            };
            // Eleven rects, 0.07915 or 0.07916 tall, with widths from 0.00328 to 0.00536.
            PierABeam = new Rect[]
            {
                new Rect(0.62049f, 0.68512f, 0.00328f, 0.07916f), new Rect(0.83425f, 0.59219f, 0.00536f, 0.07915f),
                new Rect(0.83439f, 0.47829f, 0.00536f, 0.07915f), new Rect(0.84517f, 0.14245f, 0.00451f, 0.07915f),
                new Rect(0.85028f, 0.47829f, 0.00442f, 0.07915f), new Rect(0.85046f, 0.59219f, 0.00442f, 0.07915f),
                new Rect(0.85779f, 0.59219f, 0.00384f, 0.07915f), new Rect(0.85921f, 0.76704f, 0.00384f, 0.07915f),
                new Rect(0.86051f, 0.14245f, 0.00348f, 0.07915f), new Rect(0.8618f, 0.36746f, 0.00348f, 0.07915f),
                new Rect(0.8627f, 0.05554f, 0.00328f, 0.07916f)
            };
            // Seven rects, 0.16686 to 0.1677 tall and 0.00154 to 0.00524 wide. Two of the widths,
            // 0.00524 and 0.0044, are the two PierACap sizes.
            PierAPile = new Rect[]
            {
                new Rect(0.1154f, 0.2823f, 0.00189f, 0.16686f), new Rect(0.21146f, 0.39078f, 0.00524f, 0.16687f),
                new Rect(0.21961f, 0.39078f, 0.00154f, 0.1677f), new Rect(0.61489f, 0.34899f, 0.00356f, 0.16687f),
                new Rect(0.62137f, 0.34899f, 0.0044f, 0.1677f), new Rect(0.62687f, 0.61277f, 0.00356f, 0.16687f),
                new Rect(0.8007f, 0.14451f, 0.00297f, 0.1677f)
            };
            // Two square rects, 0.00524 and 0.0044 on a side.
            PierACap = new Rect[]
            {
                new Rect(0.83294f, 0.67439f, 0.00524f, 0.00524f), new Rect(0.9301f, 0.13571f, 0.0044f, 0.0044f)
            };
            // Twelve rects whose sizes vary within the group: widths 0.00566 to 0.00817, heights
            // 0.08017 to 0.08255.
            PierETop = new Rect[]
            {
                new Rect(0.2149f, 0.8378f, 0.00798f, 0.08017f), new Rect(0.46389f, 0.8029f, 0.00817f, 0.08255f),
                new Rect(0.55188f, 0.84078f, 0.00776f, 0.08017f), new Rect(0.57759f, 0.82917f, 0.00785f, 0.08255f),
                new Rect(0.644f, 0.82357f, 0.00785f, 0.08255f), new Rect(0.68552f, 0.82128f, 0.00817f, 0.08255f),
                new Rect(0.72171f, 0.82148f, 0.00785f, 0.08255f), new Rect(0.73288f, 0.82148f, 0.00785f, 0.08255f),
                new Rect(0.88049f, 0.83387f, 0.00785f, 0.08255f), new Rect(0.91199f, 0.28611f, 0.00764f, 0.08255f),
                new Rect(0.92295f, 0.28611f, 0.00566f, 0.0813f), new Rect(0.92383f, 0.55718f, 0.00566f, 0.08036f)
            };
            // Nine rects drawing on the same mix of widths and heights as PierETop.
            PierEBottom = new Rect[]
            {
                new Rect(0.00841f, 0.83414f, 0.00785f, 0.08255f), new Rect(0.387f, 0.8117f, 0.00817f, 0.08255f),
                new Rect(0.56642f, 0.82917f, 0.00785f, 0.08255f), new Rect(0.6982f, 0.82139f, 0.00817f, 0.08255f),
                new Rect(0.74457f, 0.82139f, 0.00785f, 0.08255f), new Rect(0.85789f, 0.83858f, 0.00764f, 0.08255f),
                new Rect(0.86885f, 0.83858f, 0.00776f, 0.08017f), new Rect(0.90959f, 0.79751f, 0.00798f, 0.08017f),
                new Rect(0.92163f, 0.4001f, 0.00566f, 0.0813f)
            };
            // Twelve rects, 0.00114 to 0.00146 wide and mostly 0.08255 tall. Eight of them sit at
            // x above 0.97.
            PierESide = new Rect[]
            {
                new Rect(0.08507f, 0.88984f, 0.00146f, 0.08255f), new Rect(0.31896f, 0.73718f, 0.00114f, 0.08255f),
                new Rect(0.63948f, 0.74915f, 0.00114f, 0.08255f), new Rect(0.63948f, 0.83502f, 0.00114f, 0.08255f),
                new Rect(0.97117f, 0.79751f, 0.00146f, 0.08255f), new Rect(0.97117f, 0.88338f, 0.00139f, 0.08255f),
                new Rect(0.97491f, 0.43758f, 0.00141f, 0.08017f), new Rect(0.975f, 0.28611f, 0.00114f, 0.08255f),
                new Rect(0.97588f, 0.88338f, 0.00114f, 0.08255f), new Rect(0.97662f, 0.5613f, 0.00114f, 0.08255f),
                new Rect(0.97666f, 0.17923f, 0.00114f, 0.08255f), new Rect(0.97938f, 0.67013f, 0.00114f, 0.08255f)
            };
            // Twelve rects. Ten lie along the top, y 0.98399 to 0.99153, and the last two at x
            // 0.99354 and 0.99373. The highest top edge, 0.99033 + 0.00763 = 0.99796, stays under
            // 1.
            PierEEnd = new Rect[]
            {
                new Rect(0.07836f, 0.99153f, 0.00114f, 0.00565f), new Rect(0.10562f, 0.98925f, 0.00114f, 0.00817f),
                new Rect(0.4183f, 0.98399f, 0.00141f, 0.00797f), new Rect(0.44852f, 0.99033f, 0.00114f, 0.00763f),
                new Rect(0.48931f, 0.9894f, 0.00114f, 0.00817f), new Rect(0.49376f, 0.9894f, 0.00114f, 0.00817f),
                new Rect(0.56033f, 0.98934f, 0.00114f, 0.00817f), new Rect(0.57811f, 0.98872f, 0.00139f, 0.00785f),
                new Rect(0.67876f, 0.9849f, 0.00141f, 0.00797f), new Rect(0.77377f, 0.98843f, 0.00139f, 0.00785f),
                new Rect(0.99354f, 0.50339f, 0.00146f, 0.00785f), new Rect(0.99373f, 0.73707f, 0.00146f, 0.00785f)
            };
            // Six rects, 0.00478 wide and 0.16041 or 0.16042 tall.
            PierEBase = new Rect[]
            {
                new Rect(0.15769f, 0.64807f, 0.00478f, 0.16042f), new Rect(0.60375f, 0.6496f, 0.00478f, 0.16041f),
                new Rect(0.61185f, 0.6496f, 0.00478f, 0.16041f), new Rect(0.79984f, 0.00166f, 0.00478f, 0.16042f),
                new Rect(0.80284f, 0.60139f, 0.00478f, 0.16042f), new Rect(0.80488f, 0.4001f, 0.00478f, 0.16042f)
            };
            // Starts empty, string keys to Unity Materials; static, so shared by every instance.
            _pierMats = new Dictionary<string, Material>();
            // Starts empty; as a HashSet it holds each string once.
            _pierMatNoted = new HashSet<string>();
            // The pair 174.5, 91 is about 15 from the RoadPts point 189.5, 92.
            WellAt = new float[] { 174.5f, 91f };
            // Starts empty, keyed by Unity Font with one Material per font.
            _textMats = new Dictionary<Font, Material>();
            // Starts empty, keyed by string with one Font per key.
            _fonts = new Dictionary<string, Font>();

            // ---------------- Sage Hills ----------------
            SageYard = new float[] { -195.3f, -9.5f, 125.6f };
            // Both SageYard and SageHouseAt fall inside this box of -208.5 to -190.5 by -14 to
            // 0.6.
            SageKeepOut = new float[] { -208.5f, -190.5f, -14f, 0.6f };
            // Same five-float barn layout, with 180 as third value, opposite SageBarnE's 0.
            SageBarnW = new float[] { -51.5f, 34.5f, 180f, 6f, 4.6f };
            // 44.3 and 5.1 from SageBarnW on the two axes.
            SageBarnE = new float[] { -7.2f, 39.6f, 0f, 6f, 4.6f };
            // SageF2 repeats the first seven points of this outline in reverse, from -55, 132 back
            // to -203, -2. The two fields share that border, so an edit to one of those points
            // belongs in both arrays.
            SageF1 = new float[] { -203f, -2f, -185f, 12f, -165f, 28f, -148f, 40f, -128f, 44f, -104f, 52f, -55f, 132f, -62f, 138f, -100f, 137f, -150f, 132f, -200f, 128f, -245f, 118f, -275f, 100f, -298f, 75f, -308f, 40f, -310f, 0f, -306f, -32f, -225f, -30f, -212f, -8f };
            // Seventeen vertices. Its quad in SagePlots spans -203 to -47 and -78 to 132, the
            // extremes of these points.
            SageF2 = new float[] { -55f, 132f, -104f, 52f, -128f, 44f, -148f, 40f, -165f, 28f, -185f, 12f, -203f, -2f, -198f, -14f, -190f, -35f, -172f, -60f, -150f, -78f, -120f, -62f, -88f, -27f, -75f, 0f, -60f, 30f, -47f, 60f, -47f, 125f };
            // Twelve vertices. The tea field's sign, 11.9, 17.4, is 5.4 beyond the largest second
            // value, 12, which is also the smallest second value of SageF4.
            SageF3 = new float[] { -12f, 8f, -14f, -40f, -12f, -80f, 0f, -104f, 20f, -108f, 35f, -95f, 45f, -70f, 52f, -45f, 58f, -20f, 56f, 6f, 30f, 10f, 5f, 12f };
            // Sixteen vertices whose smallest second value is 12, where SageF3's quad ends, so the
            // two tea-field quads meet along 12. The sign at 12, 24 falls within this field's quad
            // spans.
            SageF4 = new float[] { 3f, 22f, 0f, 60f, 10f, 100f, 35f, 130f, 70f, 148f, 110f, 152f, 150f, 140f, 175f, 115f, 188f, 80f, 190f, 40f, 186f, 18f, 150f, 14f, 118f, 12f, 100f, 20f, 60f, 14f, 30f, 12f };
            // Each quad is the axis-aligned bounding box of its poly. SageF1 spans -310 to -55 on
            // the first axis and -32 to 138 on the second, exactly the first quad. Moving an
            // outermost poly point needs the matching quad edge moved too. Both west-hill fields
            // are crop 9 (Green tobacco) and both east-hill fields crop 18 (Black tea), as the
            // blurbs describe.
            SagePlots = new Plot[]
            {
                new Plot { name = "the west hill's north field", crop = 9, size = 3, signs = new float[] { -201.5f, 1f, 135f }, poly = SageF1, quad = new float[] { -310f, -32f, -55f, -32f, -55f, 138f, -310f, 138f } },
                new Plot { name = "the west hill's south field", crop = 9, size = 2, signs = new float[] { -192.7f, -2.4f, 270f }, poly = SageF2, quad = new float[] { -203f, -78f, -47f, -78f, -47f, 132f, -203f, 132f } },
                new Plot { name = "the east hill's south field", crop = 18, size = 1, signs = new float[] { 11.9f, 17.4f, 300f }, poly = SageF3, quad = new float[] { -14f, -108f, 58f, -108f, 58f, 12f, -14f, 12f } },
                new Plot { name = "the east hill's north field", crop = 18, size = 3, signs = new float[] { 12f, 24f, 260f }, poly = SageF4, quad = new float[] { 0f, 12f, 190f, 12f, 190f, 152f, 0f, 152f } }
            };
            // Ten lines. The second counts four fields, two in green tobacco and two in tea, the
            // four SagePlots entries with crops 9 and 18.
            SageBlurbs = new string[]
            {
                "Welcome to the Sage Hills farm. I manage the terraces on both hills. Talk to me and I will tell you how it works.",
                "Four fields are for sale: two on this hill, in green tobacco, and two across the channel, in tea. Each has a sign. My book on the table has them all, and their prices.",
                "Own a field and plant it from my book. The planting fee pays for seed and hands. A crop grows for a month.",
                "The harvest comes into my store. I hold two harvests a plot, two months each, then they spoil. Claim them from the book and they come out in front of my table.",
                "Pay ahead for the next rotation and I plant it as soon as the last comes in, while you are away at sea.",
                "Mind the seasons. Plant in a crop's season and the harvest is bigger; out of season it is poor. My book shows the date and every crop's season.",
                "Fertilizer gives a bigger harvest. Buy it in the book for the crop in the ground.",
                "Change an empty field to tea or green tobacco from my book. They grow here, so no seed is needed. Crops stand on the terraces only; the paths stay.",
                "A crop from another island needs its seed. Bring me a crate from that island's farm and each one gives you two field changes here.",
                "The house beside the tobacco stall is for sale. So are two barns down by the water, one below this hill and one on the town's side."
            };
            // Fifteen places as well, three rows of five, 1.6 and 1.8 apart, running toward
            // negative values on the first axis.
            SageCratePlaces = new Vector2[]
            {
                new Vector2(-0.1f, -1f), new Vector2(-1.7f, -1f), new Vector2(-3.3f, -1f), new Vector2(-4.9f, -1f), new Vector2(-6.5f, -1f),
                new Vector2(-1.7f, -2.8f), new Vector2(-3.3f, -2.8f), new Vector2(-4.9f, -2.8f), new Vector2(-6.5f, -2.8f), new Vector2(-8.1f, -2.8f),
                new Vector2(-3.3f, -4.6f), new Vector2(-4.9f, -4.6f), new Vector2(-6.5f, -4.6f), new Vector2(-8.1f, -4.6f), new Vector2(-9.7f, -4.6f)
            };
            // A pair, -19.7, 24.95.
            SageTradeHouseAt = new float[] { -19.7f, 24.95f };
            // Repeats the sign positions of the two tea fields in SagePlots, south then north.
            SageTeaSigns = new float[] { 11.9f, 17.4f, 12f, 24f };
            // About 10.7 from SageYard's position, -195.3, -9.5.
            SageHouseAt = new float[] { -205.55f, -12.61f };

            // ---------------- Sen'na ----------------
            SnYard = new float[] { -130.5f, -62f, 0f };
            // The pad at -120.9, -140.2 is about 6.8 from SnH15 and 78.2 from SnYard on the second
            // axis.
            SnPad = new float[] { -120.9f, -140.2f, 90f };
            // Eight vertices. Mushroom plot one's sign, -147.6, -97, is 1 beyond the smallest
            // first value, -146.6.
            SnM1 = new float[] { -146.6f, -90f, -135f, -93f, -125.4f, -101f, -126f, -109f, -131.4f, -112.4f, -137f, -112.4f, -141f, -105f, -146f, -102f };
            // Six vertices. Plot two's sign, -33.8, -140.3, is about 0.9 from the vertex -34.4,
            // -141.
            SnM2 = new float[] { -52.6f, -143.6f, -34.4f, -141f, -33.4f, -150.6f, -40.6f, -161f, -49f, -155f, -53.6f, -148f };
            // Four vertices. Plot three's sign, -32.4, -105.8, is about 1 off the edge from -37,
            // -106 to -27.8, -107.6.
            SnM3 = new float[] { -37f, -106f, -27.8f, -107.6f, -30.4f, -115.6f, -37.6f, -113.6f };
            // Four vertices. Plot four's sign, -74, 80.5, is about 2.4 off the edge from -78, 79
            // to -69, 77.
            SnM4 = new float[] { -78f, 79f, -69f, 77f, -71.4f, 62.4f, -80f, 64.4f };
            // Four vertices. Field one's sign, -82.5, 40.2, is about 2 off the edge from -87.4,
            // 38.4 to -79, 38.
            SnB1 = new float[] { -87.4f, 38.4f, -79f, 38f, -78f, 19.6f, -86.6f, 20f };
            // Four vertices with sides of about 29 and 36.8. Field two's sign, -96.4, -137.2, is
            // 2.2 from the first vertex on the second axis.
            SnB2 = new float[] { -96.4f, -139.4f, -77f, -161f, -105.4f, -184.4f, -125.8f, -161f };
            // Six plots, none setting quad, tree or size. Their crops come from named line
            // constants, not written numbers.
            SnPlots = new Plot[]
            {
                new Plot { name = "mushroom plot one", crop = CaveMushroomLine, poly = SnM1, signs = new float[] { -147.6f, -97f, 330f } },
                new Plot { name = "mushroom plot two", crop = FieldMushroomLine, poly = SnM2, signs = new float[] { -33.8f, -140.3f, 0f } },
                new Plot { name = "mushroom plot three", crop = CaveMushroomLine, poly = SnM3, signs = new float[] { -32.4f, -105.8f, 315f } },
                new Plot { name = "mushroom plot four", crop = FieldMushroomLine, poly = SnM4, signs = new float[] { -74f, 80.5f, 0f } },
                new Plot { name = "blue tobacco field one", crop = BlueTobaccoLine, poly = SnB1, signs = new float[] { -82.5f, 40.2f, 0f } },
                new Plot { name = "blue tobacco field two", crop = BlueTobaccoLine, poly = SnB2, signs = new float[] { -96.4f, -137.2f, 0f } }
            };
            // Four mushroom plots and two blue tobacco fields, matching SnPlots. Plots one and
            // three use crop 25 (Cave mushrooms) and the others FieldMushroomLine.
            SnBlurbs = new string[]
            {
                "Welcome to Sen'na. I am the master gardener. Talk to me and I will tell you how the gardens here work.",
                "Four mushroom plots and two fields of blue tobacco are for sale, each with a sign. The farm book on my table has them all.",
                "Mushrooms grow in the damp shade. A mushroom plot can grow cave mushrooms or field mushrooms - choose in the book.",
                "The other book is the Sailwind Seed Catalogue. Any seed of any farm, sent for and set out here. Ten crates a season, no more.",
                "Own a plot and plant it from the farm book. The fee pays the hands. A crop grows for a month.",
                "The harvest is set out at the door of the little hut by the south lagoon. Claim it from the book.",
                "The seed on the bench beside my table is Sen'na seed: field and cave mushrooms and blue tobacco, for farms on other islands. Bring me seed from another island's farm and any of my plots can grow that crop."
            };
            // SnH8 and SnH9 are about 10 apart, almost all on the second axis: 0.707 and 9.975.
            SnH8 = new Vector2(-121.629f, -114.897f);
            SnH9 = new Vector2(-122.336f, -104.922f);
            // About 6.8 from SnPad's first two values.
            SnH15 = new Vector2(-121.389f, -147.018f);
            // Eight pairs.
            SnShell = new float[] { 3.22f, 1.983f, 3.613f, 1.983f, 3.652f, 2.017f, 3.681f, 2.212f, 3.651f, 2.266f, 2.842f, 2.6f, 0.804f, 3.167f, 0.718f, 4.247f };
            // Nine pairs; the first four share 1.819 as second value.
            SnSoffit = new float[] { 2.66f, 1.819f, 2.68f, 1.819f, 2.99f, 1.819f, 3f, 1.819f, 3.46f, 1.903f, 3.51f, 2f, 3.52f, 2f, 3.03f, 2.041f, 3.05f, 2.041f };
            // Two pairs, 2.96, 0 and 2.93, 2.
            SnWallRings = new float[] { 2.96f, 0f, 2.93f, 2f };
            // Two pairs sharing -0.025 as second value.
            SnDiscRings = new float[] { 0f, -0.025f, 2.9f, -0.025f };

            // ---------------- Tamarack ----------------
            TkPadAt = new float[] { 45.5f, 17.5f, 90f };
            // Every point here sits on a 10-unit grid, and edges run only along the axes.
            // Stretches of this outline and TkL2 retrace the same zigzag between 20 and 30. TkL2
            // begins at -10, -60, which is also a TkL3 point. Move shared points in every wood
            // that holds them.
            TkL1 = new float[] { -20f, 150f, -20f, 130f, -50f, 130f, -50f, 120f, -90f, 120f, -90f, 110f, -110f, 110f, -110f, 100f, -120f, 100f, -120f, 80f, -100f, 80f, -100f, 50f, -110f, 50f, -110f, 40f, -120f, 40f, -120f, 30f, -90f, 30f, -90f, 20f, -80f, 20f, -80f, 30f, -60f, 30f, -60f, 20f, -50f, 20f, -50f, 30f, -40f, 30f, -40f, 20f, -30f, 20f, -30f, 30f, -10f, 30f, -10f, 50f, 0f, 50f, 0f, 40f, 10f, 40f, 10f, 50f, 20f, 50f, 20f, 60f, 60f, 60f, 60f, 70f, 70f, 70f, 70f, 180f, 30f, 180f, 30f, 170f, -40f, 170f, -40f, 150f, -50f, 150f, -50f, 140f, -30f, 140f, -30f, 150f };
            // Thirty-eight vertices. It closes from -170, -60 back to -10, -60, an edge lying on
            // TkL3's edge from -10, -60 to -180, -60. The west wood's sign, -11, -22.5, stands 1
            // outside the edge along -10 from -40 to -20.
            TkL2 = new float[] { -10f, -60f, -10f, -50f, -20f, -50f, -20f, -40f, -10f, -40f, -10f, -20f, -20f, -20f, -20f, -10f, -30f, -10f, -30f, 10f, -20f, 10f, -20f, 30f, -30f, 30f, -30f, 20f, -40f, 20f, -40f, 30f, -50f, 30f, -50f, 20f, -60f, 20f, -60f, 30f, -80f, 30f, -80f, 20f, -90f, 20f, -90f, 30f, -100f, 30f, -100f, 20f, -110f, 20f, -110f, 0f, -120f, 0f, -120f, -10f, -130f, -10f, -130f, -20f, -140f, -20f, -140f, -30f, -160f, -30f, -160f, -40f, -170f, -40f, -170f, -60f };
            // Starts at -10, -120, a point TkL4 also holds, and passes through -10, -60 where TkL2
            // starts. These woods share those borders.
            TkL3 = new float[] { -10f, -120f, -10f, -80f, -20f, -80f, -20f, -70f, -10f, -70f, -10f, -60f, -180f, -60f, -180f, -100f, -170f, -100f, -170f, -90f, -160f, -90f, -160f, -80f, -150f, -80f, -150f, -90f, -130f, -90f, -130f, -110f, -110f, -110f, -110f, -130f, -90f, -130f, -90f, -140f, -80f, -140f, -80f, -160f, -70f, -160f, -70f, -180f, -80f, -180f, -80f, -190f, -90f, -190f, -90f, -200f, -100f, -200f, -100f, -210f, -90f, -210f, -90f, -220f, -80f, -220f, -80f, -210f, -70f, -210f, -70f, -220f, -80f, -220f, -80f, -250f, -70f, -250f, -70f, -240f, -50f, -240f, -50f, -200f, -60f, -200f, -60f, -190f, -50f, -190f, -50f, -200f, -40f, -200f, -40f, -190f, -30f, -190f, -30f, -180f, -10f, -180f, -10f, -170f, 10f, -170f, 10f, -160f, 30f, -160f, 30f, -150f, 40f, -150f, 40f, -140f, 50f, -140f, 50f, -130f, 60f, -130f, 60f, -120f };
            // Ten vertices. Its edge from -10, -30 to -10, -120 covers TkL3's edge from -10, -120
            // to -10, -80, and the south-east wood's sign at -9, -104 stands 1 off it.
            TkL4 = new float[] { 40f, -40f, 10f, -40f, 10f, -30f, -10f, -30f, -10f, -120f, 70f, -120f, 70f, -70f, 60f, -70f, 60f, -60f, 40f, -60f };
            // Twenty vertices. The edge from 70, 170 to 70, 70 lies along TkL1's edge from 70, 70
            // to 70, 180, so the north and north-east woods share that side. The sign at 71.5, 71
            // is about 1.8 from the corner 70, 70.
            TkL5 = new float[] { 130f, 160f, 130f, 180f, 110f, 180f, 110f, 170f, 70f, 170f, 70f, 70f, 80f, 70f, 80f, 80f, 100f, 80f, 100f, 70f, 110f, 70f, 110f, 80f, 120f, 80f, 120f, 100f, 110f, 100f, 110f, 130f, 100f, 130f, 100f, 150f, 110f, 150f, 110f, 160f };
            // Five woods, each tree with LogLine and size 2, the count the second TkBlurbs line
            // gives. They differ only in name, sign and outline.
            TkPlots = new Plot[]
            {
                new Plot { name = "the north wood", tree = true, crop = LogLine, size = 2, signs = new float[] { 9f, 41f, 159f }, poly = TkL1 },
                new Plot { name = "the west wood", tree = true, crop = LogLine, size = 2, signs = new float[] { -11f, -22.5f, 130f }, poly = TkL2 },
                new Plot { name = "the south-west wood", tree = true, crop = LogLine, size = 2, signs = new float[] { -21f, -61f, 86f }, poly = TkL3 },
                new Plot { name = "the south-east wood", tree = true, crop = LogLine, size = 2, signs = new float[] { -9f, -104f, 253f }, poly = TkL4 },
                new Plot { name = "the north-east wood", tree = true, crop = LogLine, size = 2, signs = new float[] { 71.5f, 71f, 210f }, poly = TkL5 }
            };
            // Seven lines, fewer than the ten of most farm islands above.
            TkBlurbs = new string[]
            {
                "Welcome to the Tamarack timber yard. I keep the work book for the island's woods. Talk to me and I will tell you how it works.",
                "Five timber plots are for sale, each with a sign at the edge of its wood. My book on the table has them all, and their prices.",
                "Own a plot and set the men to work from my book. The fee pays the hands, in Aestrin Crowns. A timber plot gives one bundle of logs in about ninety days.",
                "The woods are never clear cut. Mature trees are taken and more are planted in rotation, so the woods stand as you see them.",
                "What a plot gives comes into my store. I hold two harvests a plot, and logs never spoil. Claim them from the book: they are set out on the stacking ground east of the saw.",
                "Pay ahead for the next rotation and the men start as soon as the last comes in, while you are away at sea.",
                "Carry a bundle of logs to the saw under the log pavilion, hold it and use it on the saw. The wheel turns, and lumber is set out at its west end. Logs from your own plots are sawn free. Bought logs cost a fee in Crowns."
            };
            // System.Version compares part by part as numbers, so 0.18.0 is above 0.2.0, since 18
            // > 2. Built with three parts, its fourth part is -1, which makes it compare below
            // 0.18.0.0.
            TkApiMin = new System.Version(0, 18, 0);
            // Five floats with TsSawN in second place; TsSawN is read, not assigned, here.
            TsMillBox = new float[] { 24f, TsSawN, 12f, 7f, 0f };
            // Spans 13.6 to 17.6 on x and 15.3 to 19.7 on y, since Rect takes a corner and a size.
            TsClearSpot = new Rect(13.6f, 15.3f, 4f, 4.4f);
            // Identical to KFlyS except that the last value has the opposite sign.
            TsFlyS = new float[] { -1.63f, 1.34f, 1.57f };
            // Three bare names. tree_fat is a prefix of tree_fat_002 (5) and the other
            // tree_fat_002 names above, so an exact comparison and a prefix test would give
            // different results against those.
            MossTrees = new string[] { "tree_swamp", "tree_fat", "tree_east" };
            // Starts empty, keyed by int with one Vector4 per key.
            _bldPlace = new Dictionary<int, Vector4>();

            // ---------------- the land planner ----------------
            PlKinds = new PlKind[]
            {
                new PlKind { id = 17, line = 17, name = "Lime tree", small = true, about = "A dense round head of small dark leaves, green limes through it." },
                new PlKind { id = 12, line = 12, name = "Fig tree", small = true, about = "A pale trunk forking low into spreading limbs, big lobed leaves, purple figs (picked as dates, the game's own)." },
                new PlKind { id = 7, line = 7, name = "Banana plant", small = true, about = "A fibrous stem, long paddle leaves arching out, hands of bananas on a hanging stalk." },
                new PlKind { id = 6, line = 6, name = "Orange tree", small = true, about = "A dense round head of dark leaves; indoors a little tangerine with white blossoms." },
                new PlKind { id = 5, line = 5, name = "Apple tree", about = "An open spreading crown on long boughs, small red apples along them." },
                new PlKind { id = 14, line = 14, name = "Coconut palm", game = "palm_tree_3", tall = 6.5f, about = "The game's own palm - the one Gold Rock City plants in these planters - with coconuts under its crown." },
                new PlKind { id = 101, name = "Leaning palm", game = "palm_tree_1", tall = 6.5f, about = "The game's own leaning palm. For show: no fruit, no water." },
                new PlKind { id = 102, name = "Tall palm", game = "palm_tree_2", tall = 7.5f, about = "The game's own tall slender palm. For show: no fruit, no water." },
                new PlKind { id = 103, name = "Young palm", game = "palm_tree_small_2", tall = 3.4f, about = "The game's own young palm, low and bushy. For show: no fruit, no water." },
                new PlKind { id = 104, name = "Swamp tree", game = "tree_swamp", tall = 6f, about = "The game's own swamp tree of the lagoons. For show: no fruit, no water." },
                new PlKind { id = 105, name = "Cypress", game = "tree_cypress", tall = 6f, about = "The game's own cypress of the Aestrin seas. For show: no fruit, no water." },
                new PlKind { id = 106, name = "Bamboo", game = "bamboo", tall = 4f, about = "The game's own bamboo. For show: no fruit, no water." },
                new PlKind { id = 107, name = "Tropical shrub", game = "trop_shrub_05", tall = 1.2f, about = "The game's own flowering shrub. For show: no fruit, no water." }
            };
            // Starts empty, keyed by string with one PlGame per key.
            _plGame = new Dictionary<string, PlGame>();
            // Time.frameCount is never negative, so -10 is below every real frame number.
            _plHeldFrame = -10;
            // The alpha is shared with PlRedCol; Unity Color channels run 0 to 1.
            PlGreenCol = new Color(0.6f, 0.78f, 0.58f, 0.42f);
            // Only red, green and blue differ from PlGreenCol; the 0.42 alpha is the same.
            PlRedCol = new Color(0.84f, 0.56f, 0.52f, 0.42f);
        }
    }
}
