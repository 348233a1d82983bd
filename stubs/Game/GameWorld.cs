// Stand-in of the game's world, written from the plug-in's look-ups: the shifting world with the
// islands at the paths the plug-in finds them by, each with its ground (a Terrain: plain hills of
// land rising from the sea where the plug-in's sites stand, at the heights it measured), its
// market and port, its scenery root in a scene of its own holding the town's objects that the
// sites look up by name (at the places the plug-in measured them); the game's houses, managers,
// the player and the game's items (PrefabsDirectory). Where the plug-in measures an object, it is
// a plain mesh (boxes, or the few faces measured; the other GameWorld.*.cs files); the rest are
// named and empty, and pictures stay missing. Not the game's API: Build is how the example host
// and the tests make the world.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static partial class GameWorld
{
    private sealed class Isle
    {
        public int index;
        public string name;
        public string scenery;
        // The scene the scenery stands in; null: named as the scenery.
        public string scene;
        public PortRegion region;
        // Boxes of land in the island's own east/north metres: east0, east1, north0, north1, the
        // height of its top over the sea and the width of its shore (over which it falls to the
        // sea); six numbers a box.
        public float[] land;
        // Boxes (east0, east1, north0, north1) where the game's wheat and its tea (or coffee) grow.
        public float[] wheat = new float[0];
        public float[] tea = new float[0];
        // Other plants of the ground, a few tufts here and there over its land.
        public string[] wild = new string[0];
        // Where the player is brought, in the island's own metres.
        public Vector2 stand;
        // The ground's corner in the island's own metres, as the plug-in surveyed it; null: round
        // the land.
        public Vector2? corner;
        // The town's objects, put in the scenery root.
        public Action<Transform> town;

        // What the loader shows and hides: the island's horizon, its scenery and its landmarks;
        // and the performance switcher's lists, the pieces shown as far as the landmarks and
        // those shown with the island's load.
        public IslandHorizon horizon;
        public GameObject sceneryRoot;
        public GameObject landmarks;
        public List<GameObject> full, partial;
    }

    // The islands the plug-in's sites stand on. The land is laid where the sites' own numbers put
    // their buildings, fields and docks, at the heights the plug-in measured there.
    private static readonly Isle[] Isles =
    {
        new Isle { index = 1, name = "island 1 A (gold rock)", scenery = "island 1 A (gold rock) scenery", scene = "Gold Rock City",
            region = PortRegion.alankh, land = new float[] { -120f, 120f, -120f, 120f, 12f, 30f }, stand = new Vector2(0f, 0f), town = GoldRock },
        new Isle { index = 6, name = "island 6 A  (lion fang)", scenery = "island 6 A  (lion fang) scenery",
            region = PortRegion.alankh, land = new float[] { 35f, 140f, -90f, 25f, 10.8f, 30f }, stand = new Vector2(75f, -30f), town = LionsFang },
        new Isle { index = 13, name = "island 13 E (Sage Hills)", scenery = "island 13 E (sage hills) scenery",
            region = PortRegion.emerald, land = new float[] { -215f, 195f, -115f, 160f, 8f, 30f, -240f, -170f, -40f, 15f, 42.6f, 25f },
            tea = new float[] { 0f, 190f, -108f, 150f }, stand = new Vector2(-20f, 25f), corner = new Vector2(-482.5f, -328.5f), town = SageHills },
        new Isle { index = 15, name = "island 15 M (Fort)", scenery = "island 15 M (Fort) scenery",
            region = PortRegion.aestrin, land = new float[] { -40f, 100f, -60f, 80f, 2f, 15f }, stand = new Vector2(40f, 35f), town = Fort,
            wild = new[] { "LGW_d44", "LGW_d34", "LGW_d31", "LGW_d29", "LGW_d33", "LGW_d42", "LGW_d46", "LGW_d47", "LGW_d25" } },
        new Isle { index = 17, name = "island 17 M (Mount Malefic)", scenery = "island 17 M (mount malefic) scenery",
            region = PortRegion.aestrin, land = new float[] { -512f, -338f, 140f, 366f, 3f, 12f, -445f, -338f, 300f, 386f, 3f, 12f },
            wheat = new float[] { -502f, -445f, 149f, 291f, -501f, -453f, 295f, 349f }, stand = new Vector2(-420f, 300f), town = Malefic },
        new Isle { index = 20, name = "island 20 A (Oasis)", scenery = "island 20 A (oasis) scenery",
            region = PortRegion.alankh, land = new float[] { -180f, 35f, -170f, 300f, 4f, 20f, 90f, 240f, 250f, 330f, 4f, 20f },
            wheat = new float[] { -125f, -20f, 150f, 255f, -117f, -28f, 40f, 139f, -134f, -35f, -77f, 27f, -118f, -14f, -160f, -65f }, stand = new Vector2(-20f, 30f),
            corner = new Vector2(-361.3f, -363.4f), town = Oasis },
        new Isle { index = 25, name = "island 25 chronos", scenery = "island 25 chronos scenery",
            region = PortRegion.aestrin, land = new float[] { 480f, 1040f, 300f, 800f, 6f, 30f }, stand = new Vector2(600f, 500f), town = Chronos },
        new Isle { index = 26, name = "island 26 Lagoon Temple", scenery = "island lagoon Temple scenery",
            region = PortRegion.emerald, land = new float[] { 3f, 175f, -55f, 100f, 3f, 25f, -90f, -30f, -30f, 25f, 7.66f, 15f,
                185f, 272f, -175f, -100f, 7.9f, 20f, 215f, 320f, 178f, 240f, 6f, 15f },
            stand = new Vector2(20f, -15f), corner = new Vector2(-234.4f, -348.4f), town = FireFish },
        new Isle { index = 27, name = "island 27 Lagoon Shipyard", scenery = "island scenery Lagoon Shipyard",
            region = PortRegion.emerald, land = new float[] { -125f, 165f, -215f, 124f, 2f, 8f, -215f, 125f, 150f, 295f, 4f, 10f,
                -190f, -134f, 40f, 94f, 2f, 8f },
            wild = new[] { "LGW_d43" }, stand = new Vector2(-50f, 110f), corner = new Vector2(-253f, -353f), town = Kicia },
        new Isle { index = 28, name = "island 28 Lagoon Senna", scenery = "island scenery Lagoon Senna",
            region = PortRegion.emerald, land = new float[] { -160f, -15f, -195f, 90f, 1.2f, 15f }, stand = new Vector2(-120f, -70f), town = Senna },
        new Isle { index = 34, name = "island 34 M monastery", scenery = "island 34 M monastery scenery",
            region = PortRegion.aestrin, land = new float[] { 670f, 810f, 690f, 850f, 8f, 30f }, stand = new Vector2(745f, 760f), town = Abbey },
        new Isle { index = 35, name = "island 35 M valley", scenery = "scenery",
            region = PortRegion.aestrin, land = new float[] { -60f, 180f, 140f, 340f, 10f, 30f, -150f, -60f, 120f, 200f, 56.4f, 30f },
            stand = new Vector2(30f, 250f), corner = new Vector2(-279f, -75f), town = FeyValley },
        new Isle { index = 40, name = "island 40 (coffee)", scenery = "_island 40 scenery",
            region = PortRegion.alankh, land = new float[] { -250f, 0f, -60f, 90f, 10f, 30f }, tea = new float[] { -240f, -55f, -40f, 75f },
            stand = new Vector2(-40f, -20f), town = OldAnkh },
        new Isle { index = 42, name = "island 42", scenery = "island 42 scenery",
            region = PortRegion.alankh, land = new float[] { 70f, 235f, 35f, 315f, 8f, 30f }, stand = new Vector2(180f, 120f), town = Saffron },
    };

    private const float Spacing = 6000f;
    private const float Sight = 3000f;
    private const float SeaFloor = -30f;
    private const float Margin = 80f;
    private const int HeightRes = 257;
    private const int PaintRes = 256;
    private const int PlantRes = 256;
    private static readonly string[] GroundPaints = { "Sand", "Grass Leaves", "Grass Leaves Med", "Grass", "Grass Brown", "Grass Tea", "Dirt", "Sand Path", "Sand Cracked", "Field 1", "Field 2" };
    // The ground's plants: grass everywhere on the land, wheat and tea where they grow (and an
    // island's other plants among the grass).
    private static readonly string[] Plants = { "LGW_d07", "LGW_d35", "LGW_d36" };

    private static Isle _isle;
    private static readonly List<Isle> Built = new List<Isle>();

    // The player's body (Refs.charController's), which the host moves.
    public static Transform Player;

    public static int[] Islands
    {
        get
        {
            int[] all = new int[Isles.Length];
            for (int i = 0; i < Isles.Length; i++) all[i] = Isles[i].index;
            return all;
        }
    }

    public static void Build()
    {
        Built.Clear();
        Managers();
        Transform world = new GameObject("_shifting world").transform;
        world.gameObject.AddComponent<FloatingOriginManager>();
        Refs.shiftingWorld = world;
        Refs.islands = new Transform[43];
        List<IslandMarket> markets = new List<IslandMarket>();
        for (int i = 0; i < Isles.Length; i++)
            markets.Add(Island(Isles[i], world, new Vector3((i % 7 - 3) * Spacing, 0f, -8000f - i / 7 * Spacing), i));
        // Each market knows a report of every port.
        foreach (IslandMarket m in markets)
        {
            m.knownPrices = new PriceReport[Port.ports.Length];
            for (int p = 0; p < m.knownPrices.Length; p++) m.knownPrices[p] = new PriceReport { buyPrices = new int[0], day = -1 };
        }
        Lighthouse();
        PlayerObjects();
        Pockets();
        Boats();
        Directory();
        new GameObject("_scenery loader").AddComponent<SceneryLoader>();
    }

    // The game loads an island's scenery while the player is within its load distance and lets
    // it go when he leaves; and, as its performance switcher does, shows the island's pieces with
    // its load and its landmarks (the tall terrain) within sight, hiding them again as he goes.
    private sealed class SceneryLoader : MonoBehaviour
    {
        private void Update()
        {
            foreach (Isle isle in Built)
            {
                float d = isle.horizon.currentDistance;
                bool near = d < isle.horizon.islandLoadDistance, seen = d < Sight;
                if (isle.sceneryRoot.activeSelf != near)
                {
                    isle.sceneryRoot.SetActive(near);
                    Show(isle.partial, near);
                }
                if (isle.landmarks.activeSelf != seen) Show(isle.full, seen);
            }
        }

        private static void Show(List<GameObject> pieces, bool on)
        {
            foreach (GameObject piece in pieces)
                if (piece != null) piece.SetActive(on);
        }
    }

    // Where the player stands on the island: on its ground, in the world.
    public static Vector3 IslandPosition(int island)
    {
        Isle isle = Find(island);
        Transform t = Refs.islands[island];
        Vector3 at = t.TransformPoint(new Vector3(isle.stand.x, 0f, isle.stand.y));
        at.y = Mathf.Max(0f, LandHeight(isle, isle.stand.x, isle.stand.y)) + t.position.y;
        return at;
    }

    // Brings the player there, his feet (the foot of his walking capsule) just over the ground.
    public static void MovePlayerNear(int island)
    {
        CharacterController body = Refs.charController;
        Player.position = IslandPosition(island) + Vector3.up * (body.height * 0.5f - body.center.y + 0.05f);
    }

    private static Isle Find(int island)
    {
        foreach (Isle isle in Isles)
            if (isle.index == island) return isle;
        throw new ArgumentException("The world has no island " + island + ".");
    }

    private static void Managers()
    {
        GameObject managers = new GameObject("_managers");
        managers.AddComponent<SaveLoadManager>();
        managers.AddComponent<UISoundPlayer>();
        managers.AddComponent<NotificationUi>();
        LogBookmarks(managers.AddComponent<MissionListUI>());
        NeedsPanel();
        // The trader's book's pages, which the farm book is copied from.
        TradingBook(managers.AddComponent<EconomyUI>());
        managers.AddComponent<AudioMixers>();
        managers.AddComponent<LightHaloManager>();
        managers.AddComponent<CurrencyMarket>();
        managers.AddComponent<DayLogs>();
        managers.AddComponent<CargoStorageUI>();
        managers.AddComponent<CrateSealUI>();
        managers.AddComponent<StartMenu>();
        managers.AddComponent<LookUI>();
        GameObject sun = new GameObject("Sun");
        sun.AddComponent<Light>();
        sun.AddComponent<Sun>();
        // The lamps of the opening scene's decoration, with their halos.
        GameObject deco = new GameObject("start deco");
        Transform lamp = Put(deco.transform, "lantern", 0f, 0f, 2f);
        lamp.gameObject.AddComponent<Light>();
        lamp.gameObject.AddComponent<LightHalo>();
        // The game's particle materials, loaded with the game.
        new Material(Shader.Find("Mobile/Particles/Additive")) { name = "ParticleSmokeMobile" };
        new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "ParticleAfterburner" };
        new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "ParticleFirework" };
    }

    private static IslandMarket Island(Isle isle, Transform world, Vector3 at, int portIndex)
    {
        _isle = isle;
        Transform island = new GameObject(isle.name).transform;
        island.SetParent(world, false);
        island.localPosition = at;
        Refs.islands[isle.index] = island;
        Ground(isle, island);

        // The island's market and port.
        GameObject economy = new GameObject(isle.name + " economy");
        economy.transform.SetParent(island, false);
        economy.SetActive(false);
        Port port = economy.AddComponent<Port>();
        port.portIndex = portIndex;
        port.region = isle.region;
        port.portName = isle.name;
        IslandMarket market = economy.AddComponent<IslandMarket>();
        market.port = port;
        economy.SetActive(true);

        IslandHorizon horizon = island.gameObject.AddComponent<IslandHorizon>();
        horizon.economy = economy;
        // The sites stand up to a kilometre from their island's own place.
        horizon.islandLoadDistance = 1500f;
        Transform tall = Child(island, "tall terrain", Vector3.zero);
        IslandPerformanceSwitcher switcher = island.gameObject.AddComponent<IslandPerformanceSwitcher>();
        switcher.tallTerrain = new[] { tall };
        // A mooring of the town's dock, standing on the dock.
        Transform mooring = Child(Dock(island, isle.stand.x, isle.stand.y), "dock_mooring", Vector3.zero);
        mooring.gameObject.AddComponent<BoxCollider>();
        mooring.gameObject.AddComponent<GPButtonDockMooring>();
        isle.full = new List<GameObject> { tall.gameObject };
        isle.partial = new List<GameObject> { mooring.gameObject };
        Serialized(switcher, "fullHideObjects", isle.full);
        Serialized(switcher, "partialHideObjects", isle.partial);

        // The scenery is a scene of its own, its root at the island's place.
        GameObject scenery = new GameObject(isle.scenery);
        scenery.transform.position = island.position;
        scenery.AddComponent<IslandSceneryScene>().parentIslandIndex = isle.index;
        Keeper(scenery.transform, isle.stand.x + 4f, isle.stand.y + 4f);
        isle.town(scenery.transform);
        EngineHost.AddScene(isle.scene ?? isle.scenery, 100 + isle.index, scenery);
        // Not loaded or seen till the player comes near.
        horizon.currentDistance = float.MaxValue;
        scenery.SetActive(false);
        tall.gameObject.SetActive(false);
        mooring.gameObject.SetActive(false);
        isle.horizon = horizon;
        isle.sceneryRoot = scenery;
        isle.landmarks = tall.gameObject;
        Built.Add(isle);
        return market;
    }

    // The ground: the land's hills over the sea floor, sand on the shore and grass above it.
    private static void Ground(Isle isle, Transform island)
    {
        float e0 = float.MaxValue, e1 = float.MinValue, n0 = float.MaxValue, n1 = float.MinValue, top = 0f;
        for (int b = 0; b < isle.land.Length; b += 6)
        {
            e0 = Mathf.Min(e0, isle.land[b]); e1 = Mathf.Max(e1, isle.land[b + 1]);
            n0 = Mathf.Min(n0, isle.land[b + 2]); n1 = Mathf.Max(n1, isle.land[b + 3]);
            top = Mathf.Max(top, isle.land[b + 4]);
        }
        Vector2 corner = isle.corner ?? new Vector2(e0 - Margin, n0 - Margin);
        float size = Mathf.Max(e1 + Margin - corner.x, n1 + Margin - corner.y);
        TerrainData data = new TerrainData();
        data.heightmapResolution = HeightRes;
        data.size = new Vector3(size, top + 10f - SeaFloor, size);
        float[,] heights = new float[HeightRes, HeightRes];
        for (int z = 0; z < HeightRes; z++)
            for (int x = 0; x < HeightRes; x++)
                heights[z, x] = (LandHeight(isle, corner.x + x * size / (HeightRes - 1), corner.y + z * size / (HeightRes - 1)) - SeaFloor) / data.size.y;
        data.SetHeights(0, 0, heights);

        TerrainLayer[] paints = new TerrainLayer[GroundPaints.Length];
        for (int i = 0; i < paints.Length; i++)
            paints[i] = new TerrainLayer { name = GroundPaints[i], diffuseTexture = Picture(GroundPaints[i]) };
        data.alphamapResolution = PaintRes;
        data.terrainLayers = paints;
        float[,,] weights = new float[PaintRes, PaintRes, paints.Length];
        for (int z = 0; z < PaintRes; z++)
            for (int x = 0; x < PaintRes; x++)
                weights[z, x, LandHeight(isle, corner.x + x * size / (PaintRes - 1), corner.y + z * size / (PaintRes - 1)) < 1.5f ? 0 : 1] = 1f;
        data.SetAlphamaps(0, 0, weights);

        data.SetDetailResolution(PlantRes, 16);
        string[] kinds = new string[Plants.Length + isle.wild.Length];
        Plants.CopyTo(kinds, 0);
        isle.wild.CopyTo(kinds, Plants.Length);
        DetailPrototype[] plants = new DetailPrototype[kinds.Length];
        int[][,] tufts = new int[kinds.Length][,];
        for (int i = 0; i < kinds.Length; i++)
        {
            plants[i] = new DetailPrototype { prototypeTexture = Picture(kinds[i]) };
            tufts[i] = new int[PlantRes, PlantRes];
        }
        data.detailPrototypes = plants;
        for (int z = 0; z < PlantRes; z++)
            for (int x = 0; x < PlantRes; x++)
            {
                float e = corner.x + x * size / (PlantRes - 1), n = corner.y + z * size / (PlantRes - 1);
                if (LandHeight(isle, e, n) < 2f) continue;
                // Grass, wheat or tea; every seventh cell one of the other plants in turn.
                int kind = In(isle.wheat, e, n) ? 1 : In(isle.tea, e, n) ? 2 : 0;
                if (kind == 0 && isle.wild.Length > 0 && (x + z) % 7 == 0) kind = Plants.Length + (x / 7) % isle.wild.Length;
                tufts[kind][z, x] = 4;
            }
        for (int i = 0; i < tufts.Length; i++) data.SetDetailLayer(0, 0, i, tufts[i]);

        GameObject go = new GameObject(isle.name + " terrain");
        go.transform.SetParent(island, false);
        go.transform.localPosition = new Vector3(corner.x, SeaFloor, corner.y);
        go.AddComponent<Terrain>().terrainData = data;
        go.AddComponent<TerrainCollider>().terrainData = data;
    }

    private static bool In(float[] boxes, float e, float n)
    {
        for (int b = 0; b + 3 < boxes.Length; b += 4)
            if (e >= boxes[b] && e <= boxes[b + 1] && n >= boxes[b + 2] && n <= boxes[b + 3]) return true;
        return false;
    }

    // The height over the sea at a point of the island: the highest of its boxes' hills, each
    // flat on top and falling over its shore to the sea, and on to the sea floor.
    private static float LandHeight(Isle isle, float e, float n)
    {
        float best = SeaFloor;
        for (int b = 0; b < isle.land.Length; b += 6)
        {
            // Metres inside the box's edge (negative outside it).
            float inside = Mathf.Min(Mathf.Min(e - isle.land[b], isle.land[b + 1] - e), Mathf.Min(n - isle.land[b + 2], isle.land[b + 3] - n));
            float h = inside >= 0f ? isle.land[b + 4] * Smooth(inside / isle.land[b + 5]) : SeaFloor * Smooth(-inside / Margin);
            best = Mathf.Max(best, h);
        }
        return best;
    }

    private static float Smooth(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    // ---- the towns: the objects of each island's scenery that the plug-in's sites look up ----

    private static void GoldRock(Transform scen)
    {
        House(201, 1, new Vector3(0f, 14f, 0f));
        GoldRockHouses(scen);
    }

    private static void LionsFang(Transform scen)
    {
        // The island's old ground model (its art missing).
        Put(Refs.islands[6], "island_terrain_original", 80f, -30f).gameObject.AddComponent<MeshRenderer>();
        // The palms round the house, and a flowering shrub among them.
        Tree(scen, "palm_tree_1", 83.3f, 12f);
        Tree(scen, "palm_tree_2", 90.6f, 18.9f);
        Tree(scen, "palm_tree_small_2", 77.3f, -5.1f);
        Tree(scen, "trop_shrub_05", 95f, 5f);
    }

    private static void SageHills(Transform scen)
    {
        // The house on the west hill, the trade house in the town (both lie on their backs, as
        // the game's models do) and the tree by the east barn.
        SageHouses(scen);
        Put(scen, "tree_fat_002 (4)", -11.1f, 38.2f);
    }

    private static void Fort(Transform scen)
    {
        // House 203, the garden's walls, the market tent and the courtyard's bushes and lamp, and
        // the things by the house's south wall.
        House(203, 15, new Vector3(35.66f, 4.15f, 49.29f));
        Put(scen, "market stall medi 3 (11)", 40f, 60f);
        YardWalls(scen);
        Put(scen, "streetlamp medi (26)", 42f, 62f);
        Put(scen, "bush_02 (4)", 38f, 58f);
        Put(scen, "bush_04 (10)", 44f, 58f);
        Put(scen, "bush_04 (11)", 46f, 60f);
        FortHouseSide(scen);
    }

    private static void Malefic(Transform scen)
    {
        MaleficHouseA(scen);
        Put(scen, "tree_fat", -400.3f, 333.6f);
        Put(scen, "tree_fat_002 (5)", -470f, 362f);
    }

    private static void Oasis(Transform scen)
    {
        // The Oasis house (205).
        House(205, 20, new Vector3(-20f, 6.5f, 60f));
        Put(scen, "building_arab_well", -34.6f, 30.9f);
        Tree(scen, "palm_tree_3", -60f, 20f);
        // The Oasis house's building round house 205's room, in the house's timber (the Oasis barn is built in it).
        Model(Put(scen, "building_arab_house", -20f, 60f), Box("building_arab_house", new Vector3(9f, 14f, 11f)),
            new Material(Shader.Find("Standard")) { name = "arab wood" });
    }

    private static void Chronos(Transform scen)
    {
        // The inn, its inside and its door, and the house it stands against.
        ChronosHouses(scen);
        // The market tent (copied into the house's yard), and the tree and the bush where the
        // yard is laid (moved out of it).
        Model(Put(scen, "market stall medi 3", 600f, 520f), new Plain().Box(-1.5f, 0f, -1.2f, 1.5f, 2.6f, 1.2f).Mesh("market stall medi"), new Material(Shader.Find("Standard")) { name = "market stall" });
        Model(Put(scen, "bush_04", 631.8f, 527.6f), new Plain().Box(-0.6f, 0f, -0.6f, 0.6f, 1f, 0.6f).Mesh("bush"), new Material(Shader.Find("Standard")) { name = "bushes atlas" });
        Model(Put(scen, "tree_fat", 636.7f, 516.3f), new Plain().Box(-0.3f, 0f, -0.3f, 0.3f, 6f, 0.3f).Mesh("tree_fat"), new Material(Shader.Find("Standard")) { name = "tree wood" });
    }

    private static void FireFish(Transform scen)
    {
        // The pagoda by the shrine (its solid walls a box), the house beside it, the paddies'
        // water sheets, the islet's trees and the town's lamp post.
        Transform pagoda = Put(scen, "buildings E pagoda", -61.09f, -3.83f, 0f, -20.8f);
        Child(pagoda, "Cube", Vector3.zero).gameObject.AddComponent<BoxCollider>();
        Transform house = Put(scen, "east_house_1 (14)", -55f, -10f);
        Child(house, "east_house_door", Vector3.zero);
        Put(scen, "water levle (3)", 70.72f, -12.61f, 0.2f);
        Put(scen, "water levle (1)", 107.54f, 74.28f, 0.2f);
        Put(scen, "water levle (2)", 148.46f, 80.34f, 0.2f);
        string[] islet = { "tree_swamp (8)", "tree_fat_002 (20)", "bush (20)", "tree_east 2 (8)", "tree_fat_002 (21)", "tree_east 2 (9)", "bush (19)" };
        for (int i = 0; i < islet.Length; i++)
            if (islet[i].StartsWith("tree")) Tree(scen, islet[i], 228f + 12f * Mathf.Cos(i), -137f + 12f * Mathf.Sin(i));
            else Put(scen, islet[i], 228f + 12f * Mathf.Cos(i), -137f + 12f * Mathf.Sin(i));
        Lamp(Put(scen, "lagoon lightpole", 12f, -18f));
    }

    private static void Kicia(Transform scen)
    {
        // The lumber stacks under the awning, the fence panel by the saw, the small house under
        // the barn, the swamp tree and its vines by the house islet, a lamp post and a clump of
        // bamboo on the south shore.
        Put(scen, "lumber", -53.67f, 116.39f);
        Put(scen, "lumber (1)", -52.6f, 117.2f);
        Put(scen, "fence planks (3)", -53.28f, 122.85f);
        Put(scen, "east_house_small (22)", -82.09f, 236.96f);
        Tree(scen, "tree_swamp (11)", -150f, 60f);
        Put(scen, "hanging vines (2)", -150f, 60f, 6f);
        Lamp(Put(scen, "lagoon lightpole (1)", -45f, 112f));
        Tree(scen, "bamboo", 60f, -150f);
    }

    private static void Senna(Transform scen)
    {
        // The pond pair of huts (the second under the first), the barn hut and the two-storey hut.
        SennaHuts(scen);
    }

    private static void Abbey(Transform scen)
    {
        // The two cypresses and the bush by the church's door, and the tavern's lit lamppost.
        Tree(scen, "tree_cypress (1)", 749.47f, 749.23f);
        Tree(scen, "tree_cypress", 752.91f, 745.13f);
        Put(scen, "bush_04", 756.21f, 743.88f);
        Lamp(Put(scen, "lamppost A (9)", 760f, 790f));
    }

    private static void FeyValley(Transform scen)
    {
        // The big house, its wing and the wing's door, the apple tree, the big tree behind the
        // house and the laundry line.
        FeyHouse(scen);
        Put(scen, "tree_east_orange", 70f, 290f);
        Put(scen, "tree_fat_002 (9)", -95.2f, 174.6f);
        Put(scen, "clothesline", -97.9f, 171.1f);
    }

    private static void OldAnkh(Transform scen)
    {
        Hill(Refs.islands[_isle.index].Find("tall terrain"));
        TavernGlass(scen);
        AnkhDoors(scen);
    }

    private static void Saffron(Transform scen)
    {
        // The two cypresses by the fort's porch, one in the apple rows and one by the road, the
        // village well and a piece of the fields' fence beside it.
        Tree(scen, "tree_cypress", 226.5f, 63.5f);
        Tree(scen, "tree_cypress (1)", 221.5f, 66.5f);
        Tree(scen, "tree_cypress (2)", 125.2f, 176.5f);
        Tree(scen, "tree_cypress (3)", 150f, 150f);
        Put(scen, "building_arab_well", 174.5f, 91f);
        Fence(scen, "fence_wood (4)", 181f, 96f, 30f);
    }

    // The Oasis lighthouse's turning flash, under its island.
    private static void Lighthouse()
    {
        _isle = Find(20);
        Transform oasis = Refs.islands[20];
        Transform halo = Put(oasis, "halo lighthouse", 20f, 100f, 25f);
        halo.gameObject.AddComponent<LighthouseHalo>();
    }

    // A town's shopkeeper: his figure's parts, the game's "Chr_" pieces (without their art).
    private static void Keeper(Transform scen, float e, float n)
    {
        Transform keeper = Put(scen, "shopkeeper", e, n);
        keeper.gameObject.AddComponent<Shopkeeper>();
        Child(keeper, "Chr_body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        Child(keeper, "Chr_head", new Vector3(0f, 1.5f, 0f)).gameObject.AddComponent<SkinnedMeshRenderer>();
    }

    // One of the game's houses for sale, in the island's main scene (its look is the town's):
    // the trigger of its room, which keeps its saved state (scene index), its sale and the things
    // left in it, and its sale board.
    private static void House(int index, int island, Vector3 at)
    {
        Transform trigger = Child(Refs.islands[island], "house trigger (" + index + ")", at);
        GameObject go = trigger.gameObject;
        go.tag = "House";
        go.SetActive(false);
        BoxCollider room = go.AddComponent<BoxCollider>();
        room.isTrigger = true;
        room.size = new Vector3(7.9f, 5f, 9.6f);
        SaveableObject saved = go.AddComponent<SaveableObject>();
        saved.sceneIndex = index;
        PurchasableBoat sale = go.AddComponent<PurchasableBoat>();
        sale.isHouse = true;
        sale.price = 1000;
        BoatLocalItems items = go.AddComponent<BoatLocalItems>();
        items.houseParentIsland = island;
        saved.localItems = items;
        Transform board = Child(trigger, "sale board", new Vector3(0f, -1f, 4.9f));
        GPButtonPurchaseBoat button = board.gameObject.AddComponent<GPButtonPurchaseBoat>();
        button.boat = sale;
        button.priceText = Child(board, "price", Vector3.zero).gameObject.AddComponent<TextMesh>();
        go.SetActive(true);
        sale.RegisterUI(board.gameObject);
    }

    // The trader's book's pages (EconomyUI's ui, shut): its goods list, the buy, sell and receipt
    // buttons, the page arrows and close, its texts and its buttons' materials.
    private static void TradingBook(EconomyUI eco)
    {
        GameObject ui = Child(eco.transform, "economy ui", Vector3.zero).gameObject;
        ui.SetActive(false);
        Material[] mats = new Material[4];
        for (int i = 0; i < mats.Length; i++) mats[i] = new Material(Shader.Find("Standard")) { name = "economy button " + i };
        EconomyUIButton[] goods = new EconomyUIButton[10];
        for (int i = 0; i < goods.Length; i++) goods[i] = BookButton(ui.transform, "good " + i, new Vector3(-0.3f, 0.25f - 0.05f * i, 0f), mats[0], EconomyUIButton.ButtonFunction.other);
        Serialized(eco, "ui", ui);
        Serialized(eco, "buttonMaterials", mats);
        Serialized(eco, "goodsListButtons", goods);
        Serialized(eco, "textGoodName", Child(ui.transform, "good name", new Vector3(0.2f, 0.3f, 0f)).gameObject.AddComponent<TextMesh>());
        Serialized(eco, "textIslandNames", Child(ui.transform, "island names", new Vector3(0.05f, 0.25f, 0f)).gameObject.AddComponent<TextMesh>());
        Serialized(eco, "textPageNumber", Child(ui.transform, "page number", new Vector3(-0.3f, -0.3f, 0f)).gameObject.AddComponent<TextMesh>());
        Serialized(eco, "textCurrency", Child(ui.transform, "currency", new Vector3(0.3f, -0.35f, 0f)).gameObject.AddComponent<TextMesh>());
        Serialized(eco, "buyButton", BookButton(ui.transform, "buy", new Vector3(0.1f, -0.25f, 0f), mats[0], EconomyUIButton.ButtonFunction.other));
        Serialized(eco, "sellButton", BookButton(ui.transform, "sell", new Vector3(0.2f, -0.25f, 0f), mats[0], EconomyUIButton.ButtonFunction.other));
        Serialized(eco, "requestReceiptButton", BookButton(ui.transform, "receipt", new Vector3(0.3f, -0.25f, 0f), mats[0], EconomyUIButton.ButtonFunction.other));
        Serialized(eco, "islandHighlightBar", Child(ui.transform, "island highlight", Vector3.zero));
        BookButton(ui.transform, "page left", new Vector3(-0.35f, -0.3f, 0f), mats[0], EconomyUIButton.ButtonFunction.pageLeft);
        BookButton(ui.transform, "page right", new Vector3(-0.25f, -0.3f, 0f), mats[0], EconomyUIButton.ButtonFunction.pageRight);
        BookButton(ui.transform, "close", new Vector3(0.35f, 0.35f, 0f), mats[0], EconomyUIButton.ButtonFunction.closeUI);
    }

    // A button of the trader's book: its board, its label and what it does.
    private static EconomyUIButton BookButton(Transform ui, string name, Vector3 at, Material mat, EconomyUIButton.ButtonFunction function)
    {
        Transform t = Model(Child(ui, name, at), Box(name, new Vector3(0.08f, 0.04f, 0.01f)), mat);
        t.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.08f, 0.04f, 0.01f);
        EconomyUIButton button = t.gameObject.AddComponent<EconomyUIButton>();
        Serialized(button, "buttonFunction", function);
        TextMesh label = Child(t, "text", new Vector3(0f, 0f, -0.01f)).gameObject.AddComponent<TextMesh>();
        label.text = "";
        Serialized(button, "text", label);
        return button;
    }

    // A lamp post's light.
    private static void Lamp(Transform post)
    {
        Child(post, "light", new Vector3(0f, 3f, 0f)).gameObject.AddComponent<Light>();
    }

    // An object of the scenery (or of the island) at a place of the island, standing on its
    // ground; turned by yaw, and tipped by pitch as the game's models lying on their backs are.
    private static Transform Put(Transform parent, string name, float e, float n, float up = 0f, float yaw = 0f, float pitch = 0f)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        float ground = _isle != null ? Mathf.Max(0f, LandHeight(_isle, e, n)) : 0f;
        t.localPosition = new Vector3(e, ground + up, n);
        t.localRotation = Quaternion.Euler(pitch, yaw, 0f);
        return t;
    }

    private static Transform Child(Transform parent, string name, Vector3 at)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    // The player: a body that walks (CharacterController), the camera and pointer in its head,
    // the rain round it, and its saved place (scene index 0) in the shifting world.
    private static void PlayerObjects()
    {
        _isle = null;
        GameObject body = new GameObject("Player");
        body.tag = "Player";
        Refs.charController = body.AddComponent<CharacterController>();
        Player = body.transform;
        GameObject head = new GameObject("Main Camera");
        head.tag = "MainCamera";
        head.transform.SetParent(Player, false);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        head.AddComponent<Camera>();
        head.AddComponent<GoPointer>();
        Transform rain = Child(Player, "rain", new Vector3(0f, 20f, 0f));
        ParticleSystem drops = Child(rain, "rain drops", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        Serialized(rain.gameObject.AddComponent<Rain>(), "rains", new[] { drops });
        GameObject mirror = new GameObject("player observer");
        mirror.SetActive(false);
        mirror.transform.SetParent(Refs.shiftingWorld, false);
        mirror.AddComponent<PlayerControllerMirror>().controller = Player;
        mirror.AddComponent<SaveableObject>().sceneIndex = 0;
        mirror.SetActive(true);
        MovePlayerNear(Isles[0].index);
        mirror.transform.position = Player.position;
    }

    // The game's items that the plug-in sells, copies or looks up by name, at their save numbers:
    // number, name, kind (f food, c crate, g trade good in a crate, b trade good, p plain thing,
    // w a bottle of fresh water), the number of what a crate holds (-1: none), and the size of its
    // box.
    private static readonly object[][] Items =
    {
        new object[] { 2, "crate of dates", 'g', 163 },
        new object[] { 5, "crate of tea", 'g', -1 },
        new object[] { 13, "barrel of wine", 'b', -1 },
        new object[] { 17, "crate of bananas", 'g', 162 },
        new object[] { 25, "crate of grain", 'g', -1 },
        new object[] { 29, "crate", 'c', -1 },
        new object[] { 42, "food 42", 'f', -1 },
        new object[] { 43, "bottle of water", 'w', -1 },
        new object[] { 44, "food 44", 'f', -1 },
        new object[] { 47, "food 47", 'f', -1 },
        new object[] { 52, "food 52", 'f', -1 },
        new object[] { 53, "food 53", 'f', -1 },
        new object[] { 55, "food 55", 'f', -1 },
        new object[] { 59, "food 59", 'f', -1 },
        new object[] { 131, "small crate", 'c', -1 },
        new object[] { 147, "food 147", 'f', -1 },
        new object[] { 149, "food 149", 'f', -1 },
        new object[] { 150, "carrot", 'f', -1 },
        new object[] { 151, "cucumber", 'f', -1 },
        new object[] { 152, "potato", 'f', -1 },
        new object[] { 153, "sweet potato", 'f', -1 },
        new object[] { 160, "apple", 'f', -1 },
        new object[] { 161, "orange", 'f', -1 },
        new object[] { 162, "banana", 'f', -1 },
        new object[] { 163, "date", 'f', -1 },
        new object[] { 164, "coconut", 'f', -1 },
        new object[] { 165, "bread", 'f', -1 },
        new object[] { 166, "mushroom", 'f', -1 },
        new object[] { 167, "cave mushroom", 'f', -1 },
        new object[] { 168, "brining jar", 'p', -1 },
        new object[] { 205, "logs", 'b', -1 },
        new object[] { 208, "crate of green tobacco", 'g', 390 },
        new object[] { 210, "crate of brown tobacco", 'g', 391 },
        new object[] { 211, "crate of blue tobacco", 'g', 392 },
        new object[] { 212, "crate of rice", 'g', -1 },
        new object[] { 213, "crate of oranges", 'g', 161 },
        new object[] { 217, "lumber", 'b', -1 },
        new object[] { 224, "crate of apples", 'g', 160 },
        new object[] { 232, "crate of coffee", 'g', -1 },
        new object[] { 234, "crate of saffron", 'g', -1 },
        new object[] { 373, "coffee", 'f', -1 },
        new object[] { 387, "white tea", 'f', -1 },
        new object[] { 388, "black tea", 'f', -1 },
        new object[] { 389, "green tea", 'f', -1 },
        new object[] { 390, "green tobacco", 'p', -1 },
        new object[] { 391, "brown tobacco", 'p', -1 },
        new object[] { 392, "blue tobacco", 'p', -1 },
    };

    private static void Directory()
    {
        GameObject holder = new GameObject("_prefabs directory");
        holder.SetActive(false);
        PrefabsDirectory directory = holder.AddComponent<PrefabsDirectory>();
        GameObject[] all = new GameObject[400];
        foreach (object[] item in Items)
            all[(int)item[0]] = Item((int)item[0], (string)item[1], (char)item[2]);
        foreach (object[] item in Items)
            if ((int)item[3] >= 0) Serialized(all[(int)item[0]].GetComponent<ShipItemCrate>(), "containedPrefab", all[(int)item[3]]);
        directory.directory = all;
        holder.SetActive(true);
    }

    // One of the game's items, outside the scene: its box (a bundle of logs and of lumber at
    // the sizes the plug-in measured them), the thing it is (a bottle of water holds five units
    // of it), its body and its save number.
    private static GameObject Item(int index, string name, char kind)
    {
        GameObject go = EngineHost.NewPrefab(name);
        Vector3 size = name == "logs" ? new Vector3(1.05f, 0.75f, 5.1f) : name == "lumber" ? new Vector3(0.68f, 0.42f, 3.49f)
            : kind == 'f' || kind == 'w' ? new Vector3(0.12f, 0.12f, 0.12f) : new Vector3(0.6f, 0.45f, 0.6f);
        Model(go.transform, Box(kind == 'c' || kind == 'g' ? "crate" : name, size), new Material(Shader.Find("Standard")) { name = name });
        go.AddComponent<BoxCollider>().size = size;
        ShipItem ship = kind == 'f' ? go.AddComponent<ShipItemFood>() : kind == 'c' || kind == 'g' ? go.AddComponent<ShipItemCrate>()
            : kind == 'w' ? go.AddComponent<ShipItemBottle>() : go.AddComponent<ShipItem>();
        ship.value = kind == 'f' ? 2 : 40;
        ship.amount = kind == 'c' || kind == 'g' ? 12f : 1f;
        ship.health = kind == 'w' ? 5f : 1f;
        if (kind == 'g' || kind == 'b') go.AddComponent<Good>();
        // Its body, which carries its physics.
        go.AddComponent<Rigidbody>();
        go.AddComponent<ItemRigidbody>();
        go.AddComponent<SaveablePrefab>().prefabIndex = index;
        return go;
    }

    // A box of that size round its middle.
    private static Mesh Box(string name, Vector3 size)
    {
        return Boxes(name, size * -0.5f, size * 0.5f);
    }

    // A small picture named as the game's.
    private static Texture2D Picture(string name)
    {
        return new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
    }

    // A field that the game's scene sets in its editor and the stand-in keeps private.
    private static void Serialized(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
