// Stand-in of the game's town pieces that houses for sale are cut from, written from the plug-in's
// builders: the Chronos inn and the Fort house model beside it, Sen'na's round huts and their
// doors, the three buildings of house 201 in Gold Rock City, and the door and the Tavern's arch
// on Old Ankh Town's road. Each is a plain mesh (boxes, or the few faces that the builder
// measures: a door's leaf, a hut's rings) with the name, place, turn and scale that the builder
// looks for, and the town's merged meshes over them, in the material that the builder reads.
using UnityEngine;

public static partial class GameWorld
{
    // A town object at its place and turn in the scenery (its height given, not its ground's).
    private static Transform TownAt(Transform parent, string name, Vector3 at, Quaternion turn, float scale = 1f)
    {
        Transform t = Child(parent, name, at);
        t.localRotation = turn;
        t.localScale = Vector3.one * scale;
        return t;
    }

    // ---- Chronos: the inn and the house it is taken from ----

    // The inn, lying on its back as the game's models do (x across, y along, z up), at the place
    // and turn of the house that the plug-in takes from it: its walls, its inside (the plaster,
    // the upper floor and the back wall where the second house stands against it), its inside
    // door (the leaf and its handle in their frame) and its wall plants; and the Fort's house
    // model standing in the town, its own door leaf in its front wall, with its plants.
    private static void ChronosHouses(Transform scen)
    {
        Material paint = new Material(Shader.Find("Standard")) { name = "buildings_M_paint" };
        Material planter = new Material(Shader.Find("Standard")) { name = "planter plants 1" };
        Quaternion inTown = Quaternion.Euler(0f, -32.5f, 0f);
        Transform inn = Put(scen, "ita_building_3 (3) (inn)", 633.65f, 515.08f);
        inn.localRotation = inTown * new Quaternion(-0.0517f, -0.7052f, -0.7052f, 0.0517f);
        Model(inn, new Plain().Box(-3.97f, -1.25f, 0f, -3.82f, 8.64f, 5.4f)
            .Box(3.82f, -1.25f, 0f, 3.97f, 2.99f, 5.4f).Box(3.82f, 4.27f, 0f, 3.97f, 8.64f, 5.4f).Box(3.82f, 2.99f, 2.2f, 3.97f, 4.27f, 5.4f)
            .Box(-3.82f, -1.25f, 0f, -0.8f, -1.1f, 5.4f).Box(0.8f, -1.25f, 0f, 3.82f, -1.1f, 5.4f).Box(-0.8f, -1.25f, 2.35f, 0.8f, -1.1f, 5.4f)
            .Box(-3.97f, -1.25f, 5.4f, 3.97f, 8.79f, 5.55f).Mesh("ita_building_3"), paint);
        Transform inside = Model(Child(inn, "ita_building_3 (3) (inn) (1)", Vector3.zero), new Plain()
            .Box(-3.82f, -1.1f, 0f, -3.8f, 8.64f, 5.4f).Box(3.8f, -1.1f, 0f, 3.82f, 2.99f, 5.4f).Box(3.8f, 4.27f, 0f, 3.82f, 8.64f, 5.4f)
            .Box(-3.8f, -1.1f, 0f, -0.8f, -1.08f, 5.4f).Box(0.8f, -1.1f, 0f, 3.8f, -1.08f, 5.4f)
            .Box(-3.97f, 8.64f, 0f, 3.97f, 8.79f, 5.4f).Box(-3.8f, -1.08f, 2.62f, 3.8f, 8.64f, 2.72f).Mesh("ita_building_3 (1)"), paint);
        Transform door = Model(Child(inn, "ita_building_3 (3) (inn) (3)", Vector3.zero), new Plain()
            .Box(-0.65f, -1.238f, 0.05f, 0.625f, -1.16f, 2.16f).Box(-0.45f, -1.33f, 0.8f, -0.32f, -1.238f, 0.9f)
            .Box(-0.8f, -1.25f, 0f, -0.66f, -1.1f, 2.2f).Box(0.65f, -1.25f, 0f, 0.8f, -1.1f, 2.2f).Box(-0.8f, -1.25f, 2.2f, 0.8f, -1.1f, 2.35f)
            .Mesh("ita_building_3 (3)"), paint);
        Transform plants = Model(Child(inn, "ita_building_3", Vector3.zero), new Plain()
            .Box(3.97f, 0f, 0f, 4.3f, 2.5f, 0.6f).Box(-4.3f, 1f, 0f, -3.97f, 5f, 0.6f).Mesh("planter"), planter);

        Transform fort = Put(scen, "ita_building_1", 620f, 540f, 0f, -32.5f, -90f);
        Model(fort, new Plain().Box(-3.68f, -1.015f, 0f, 3.68f, -0.72f, 5.5f).Box(-3.68f, 12.72f, 0f, 3.68f, 13.02f, 6.4f)
            .Box(-3.68f, -0.72f, 0f, -3.53f, 12.72f, 5.5f).Box(3.53f, -0.72f, 0f, 3.68f, 12.72f, 5.5f)
            .Box(-0.645f, -1.015f, 0.05f, 0.63f, -0.934f, 2.16f).Box(-0.45f, -1.1f, 0.8f, -0.32f, -1.015f, 0.9f).Mesh("ita_building_1"), paint);
        Model(Child(fort, "ita_building_1", Vector3.zero), new Plain().Box(-4f, 2f, 0f, -3.68f, 10f, 0.6f).Mesh("planter"), planter);

        Combined(scen, "buildings_M_paint", inn, inside, door, fort);
        Combined(scen, "planter plants 1", plants);
    }

    // ---- Sen'na: the round huts ----

    // A round hut lying on its back (z up), as the plug-in measures it in its own space: its
    // wall between its foot ring and its top ring, the ring under its eaves and its roof's rings.
    private static Mesh SennaHut(string name)
    {
        return new Plain().Rings(24, 2.96f, 0f, 2.93f, 2f).Rings(24, 2.68f, 1.819f, 3f, 1.819f, 3.46f, 1.903f, 3.51f, 2f)
            .Rings(24, 3.22f, 1.983f, 3.613f, 1.983f, 3.652f, 2.017f, 3.681f, 2.212f, 3.651f, 2.266f, 2.842f, 2.6f, 0.804f, 3.167f, 0.718f, 4.247f)
            .Mesh(name);
    }

    // A hut's door: the model stands at its hut's middle, its leaf out beyond the wall (3.31 m
    // along its own -y), from a hand over the floor to the door's head.
    private static Transform SennaDoor(Transform hut, string name, Vector3 at, float turn, Material paint)
    {
        Transform door = TownAt(hut, name, at, Quaternion.Euler(0f, 0f, turn));
        return Model(door, new Plain().Quad(new Vector3(0.5f, -3.3051f, 0.1f), new Vector3(-0.5f, -3.3051f, 0.1f),
            new Vector3(-0.5f, -3.3051f, 1.73f), new Vector3(0.5f, -3.3051f, 1.73f)).Mesh("senna_door"), paint);
    }

    // The pond pair of huts (the second under the first) on the pond's round deck, their floors at
    // the height the plug-in measured, their doors on their far sides; the south hut by the
    // lagoon with its door; and the two-storey hut, its upper storey over it. All drawn by the
    // town's merged mesh in the huts' paint.
    private static void SennaHuts(Transform scen)
    {
        Material paint = new Material(Shader.Find("Standard")) { name = "senna_paint" };
        Quaternion back = Quaternion.Euler(-90f, 0f, 0f);
        Transform a = Model(TownAt(scen, "senna_house (11)", new Vector3(-121.629f, 0.82f, -114.897f), back), SennaHut("senna_house"), paint);
        Transform b = Model(Child(a, "senna_house (12)", new Vector3(-0.707f, -9.975f, 0f)), SennaHut("senna_house"), paint);
        Transform da = SennaDoor(a, "senna_door", Vector3.zero, 180f, paint);
        Transform db = SennaDoor(a, "senna_door (1)", new Vector3(-0.707f, -9.975f, 0f), 0f, paint);
        Transform s = Model(TownAt(scen, "senna_house (15)", new Vector3(-121.389f, 0.82f, -147.018f), back), SennaHut("senna_house"), paint);
        Transform ds = SennaDoor(s, "senna_door", Vector3.zero, 0f, paint);
        Transform four = Model(TownAt(scen, "senna_house (4)", new Vector3(-80f, 1.225f, -40f), back), new Plain().Rings(24, 2.96f, 0f, 2.93f, 2f).Mesh("senna_house"), paint);
        Transform upper = Model(Child(four, "senna_house (18)", new Vector3(0f, 0f, 2.33f)), SennaHut("senna_house"), paint);
        Combined(scen, "senna_paint", a, b, da, db, s, ds, four, upper);
    }

    // ---- Gold Rock City: house 201 and the buildings either side of it ----

    // A building of the town standing upright, its walls round its rooms as the plug-in measured
    // them in its frame (u across the street, y up, n out to the street; the model's z is -n), its
    // pivot at (u, GrcMidY, n) of that frame and at the given scale: walls a quarter metre thick
    // from under the floor to over the ceiling, a roof over them unless open (the middle
    // house's patio), and a street door's opening (u0, u1 and its head; none: 0, 0, 0).
    private static Mesh GoldRockBuilding(string name, float pu, float pn, float scale, float u0, float u1, float n0, float n1, float top, bool roof, float d0, float d1, float head)
    {
        const float w = 0.25f, y0 = 2.73f, pivot = 3.205f;
        Plain f = new Plain();
        System.Action<float, float, float, float, float, float> box = (a0, b0, c0, a1, b1, c1) =>
            f.Box((a0 - pu) / scale, (b0 - pivot) / scale, (pn - c1) / scale, (a1 - pu) / scale, (b1 - pivot) / scale, (pn - c0) / scale);
        box(u0 - w, y0, n0 - w, u0, top, n1 + w);
        box(u1, y0, n0 - w, u1 + w, top, n1 + w);
        box(u0, y0, n0 - w, u1, top, n0);
        if (d1 > d0)
        {
            box(u0, y0, n1, d0, top, n1 + w);
            box(d1, y0, n1, u1, top, n1 + w);
            box(d0, head, n1, d1, top, n1 + w);
        }
        else box(u0, y0, n1, u1, top, n1 + w);
        if (roof) box(u0 - w, top, n0 - w, u1 + w, top + 0.3f, n1 + w);
        return f.Mesh(name);
    }

    // House 201, the middle house (at the scale the plug-in knows it by, its floor on the street
    // where the house's room is), and the two buildings either side of it where the plug-in
    // measured them, with their street doors; all three drawn by the town's merged mesh.
    private static void GoldRockHouses(Transform scen)
    {
        Material paint = new Material(Shader.Find("Standard")) { name = "buildings_A_paint" };
        float street = LandHeight(_isle, 0f, 0f) + 3.205f - 3.03f;
        Transform mid = Model(TownAt(scen, "gold rock house (middle)", new Vector3(0f, street, 0f), Quaternion.identity, 0.618f),
            GoldRockBuilding("gold rock house (middle)", 0f, 0f, 0.618f, -2.9f, 3.25f, -2.46f, 2.78f, 6f, false, 0f, 0f, 0f), paint);
        Transform left = Model(TownAt(scen, "gold rock house (left)", new Vector3(-7.935f, street, -1.045f), Quaternion.identity),
            GoldRockBuilding("gold rock house (left)", -7.935f, 1.045f, 1f, -12f, -3.87f, -1.68f, 3.77f, 8.95f, true, -8.71f, -7.26f, 5.24f), paint);
        Transform right = Model(TownAt(scen, "gold rock house (right)", new Vector3(6.01f, street, -0.255f), Quaternion.identity),
            GoldRockBuilding("gold rock house (right)", 6.01f, 0.255f, 1f, 3.79f, 8.23f, -2.47f, 2.98f, 8.4f, true, 5.573f, 6.393f, 4.96f), paint);
        Combined(scen, "buildings_A_paint", mid, left, right);
    }

    // ---- Old Ankh Town: the closed door D4 and the Tavern's arch ----

    // The town's door D4 on the road where the cliff home's front is (its model's middle where the
    // plug-in surveyed it, the room behind it to the north): its leaf of boards (1.045 m by 2.2,
    // in ten courses of three, a fifth of a metre out from the model's back), in its stone frame
    // on a sill, and the wall over it facing the room; and the Tavern's door arch.
    private static void AnkhDoors(Transform scen)
    {
        Material paint = new Material(Shader.Find("Standard")) { name = "buildings_A_paint" };
        Plain door = new Plain();
        for (int row = 0; row < 10; row++)
            for (int col = 0; col < 3; col++)
            {
                float x0 = -0.5225f + col * 1.045f / 3f, x1 = x0 + 1.045f / 3f, y0 = 0.3f + row * 0.22f, y1 = y0 + 0.22f;
                door.Quad(new Vector3(x1, y0, 0.1f), new Vector3(x0, y0, 0.1f), new Vector3(x0, y1, 0.1f), new Vector3(x1, y1, 0.1f));
            }
        door.Box(-0.76f, 0f, 0f, 0.76f, 0.3f, 0.3f).Box(-0.76f, 0.3f, 0f, -0.5225f, 2.5f, 0.3f).Box(0.5225f, 0.3f, 0f, 0.76f, 2.5f, 0.3f)
            .Box(-0.76f, 2.5f, 0f, 0.76f, 2.8f, 0.3f)
            .Quad(new Vector3(-0.76f, 2.8f, 0.3f), new Vector3(0.76f, 2.8f, 0.3f), new Vector3(0.76f, 3.6f, 0.3f), new Vector3(-0.76f, 3.6f, 0.3f));
        Model(Child(scen, "building_arab_door_good", new Vector3(9.2735f, 21.669f - 1.8f, -18.075f - 0.15f)), door.Mesh("building_arab_door_good"), paint);
        Model(Child(scen, "building_arab_door_arch", new Vector3(-11.16f, 20.34f, -14.61f)),
            new Plain().Box(-1f, -0.3f, -0.15f, 1f, 0.3f, 0.15f).Mesh("building_arab_door_arch"), paint);
    }
}
