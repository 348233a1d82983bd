// Stand-in of the game's town pieces that the plug-in's estates are cut from or measured against,
// written from the plug-in's builders: Mount Malefic's house A, Fey Valley's big house with its
// wing and the wing's door, Sage Hills's house on the west hill and the town's model with a room,
// the Fort's yard walls and posts, and the hill Old Ankh's cliff home is cut into. Each is a plain
// model (boxes and flat faces, no art) with the name, mesh name, material name, place, turn and
// scale that the builders look for; a town's pieces are merged, as the game's mesh combiner does,
// into one mesh under a "_mesh combiner" child of the scenery root, whose faces the builders read
// and cut.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class GameWorld
{
    // A house's walls and roof, in its own metres: x across its front, y up, z from the front
    // wall (at z0) to the back wall (at z1); its walls w wide up to the eaves, with a doorway in
    // the front and in the back where one is given (in x and y; none where it has no width); the
    // ridge along x (gables on its sides) or along z (gables on its front and back), the roof
    // reaching over the walls and laid in tiles.
    private static void Walls(Plain p, float w, float z0, float z1, float eaves, float ridge, bool ridgeAlongX, int tiles, Rect front, Rect back)
    {
        float x = w * 0.5f, zm = (z0 + z1) * 0.5f, over = 0.3f;
        Wall(p, Vector3.back, z0, w, eaves, front);
        Wall(p, Vector3.forward, z1, w, eaves, back);
        foreach (float s in new[] { -1f, 1f })
            p.Face(Vector3.right * s, new Vector3(s * x, 0f, z0), new Vector3(s * x, 0f, z1), new Vector3(s * x, eaves, z1), new Vector3(s * x, eaves, z0));
        if (ridgeAlongX)
        {
            float low = eaves - (ridge - eaves) * over / (zm - z0);
            foreach (float s in new[] { -1f, 1f })
            {
                p.Face(Vector3.right * s, new Vector3(s * x, eaves, z0), new Vector3(s * x, eaves, z1), new Vector3(s * x, ridge, zm));
                float edge = s < 0f ? z0 - over : z1 + over;
                p.Tiles(new Vector3(0f, 1f, s), new Vector3(-x - over, low, edge), new Vector3(x + over, low, edge),
                    new Vector3(x + over, ridge, zm), new Vector3(-x - over, ridge, zm), tiles / 2, tiles);
            }
        }
        else
        {
            float low = eaves - (ridge - eaves) * over / x;
            foreach (float s in new[] { -1f, 1f })
            {
                float z = s < 0f ? z0 : z1;
                p.Face(Vector3.forward * s, new Vector3(-x, eaves, z), new Vector3(x, eaves, z), new Vector3(0f, ridge, z));
                p.Tiles(new Vector3(s, 1f, 0f), new Vector3(s * (x + over), low, z0 - over), new Vector3(s * (x + over), low, z1 + over),
                    new Vector3(0f, ridge, z1 + over), new Vector3(0f, ridge, z0 - over), tiles / 2, tiles);
            }
        }
    }

    // A front or back wall (facing outward along z, at z), w wide and up to the eaves, round its
    // doorway.
    private static void Wall(Plain p, Vector3 outward, float z, float w, float eaves, Rect door)
    {
        float x = w * 0.5f;
        List<Rect> parts = new List<Rect>();
        if (door.width <= 0f)
            parts.Add(Rect.MinMaxRect(-x, 0f, x, eaves));
        else
        {
            parts.Add(Rect.MinMaxRect(-x, 0f, door.xMin, eaves));
            parts.Add(Rect.MinMaxRect(door.xMax, 0f, x, eaves));
            parts.Add(Rect.MinMaxRect(door.xMin, door.yMax, door.xMax, eaves));
        }
        foreach (Rect r in parts)
            p.Face(outward, new Vector3(r.xMin, r.yMin, z), new Vector3(r.xMax, r.yMin, z), new Vector3(r.xMax, r.yMax, z), new Vector3(r.xMin, r.yMax, z));
    }

    // ---- the houses and walls -----------------------------------------------------------------

    // Mount Malefic's house A ('ita_building_5') in the town, its front turned as the plug-in
    // measured it: two storeys and an attic, 8 m square, its ridge along its front, its door leaf
    // in the front's doorway with a step before it; merged into the town's mesh.
    private static void MaleficHouseA(Transform scen)
    {
        Transform a = Put(scen, "ita_building_5", -440f, 340f, 0f, 83.6f);
        Plain p = new Plain();
        Walls(p, 8f, -4f, 4f, 8f, 10f, true, 16, Rect.MinMaxRect(-2.2f, 0f, -1f, 2.3f), new Rect());
        p.Block(new Vector3(-2.15f, 0.05f, -3.95f), new Vector3(-1.05f, 2.2f, -3.89f));
        p.Block(new Vector3(-2.4f, -0.25f, -4.6f), new Vector3(-0.8f, 0.02f, -4f));
        Mesh mesh = p.Mesh("ita_building_5", Matrix4x4.identity);
        Model(a, mesh, new Material(Shader.Find("Standard")) { name = "buildings_M_paint" });
        a.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
        Combined(scen, "Mount Malefic's town", a);
    }

    // Fey Valley's big house ('ita_building_1'), its wing ('ita_building_4 (1)') and the wing's
    // door ('ita extra door') where the plug-in measured them, turned as its house, laid out in
    // its house's frame: the big house 8 m wide and 13.96 m deep, its eaves at 5 m and its ridge
    // along it, its door leaf in the front gable's doorway; the wing against its west side, its
    // floor 3.16 m up, rising through the big house's roof, its door in its back wall; merged
    // into the town's mesh.
    private static void FeyHouse(Transform scen)
    {
        Matrix4x4 house = scen.localToWorldMatrix * Matrix4x4.TRS(new Vector3(-102.175f, 56.42f, 161.183f), Quaternion.Euler(0f, 26.1536f, 0f), Vector3.one);
        Matrix4x4 wing = house * Matrix4x4.Translate(new Vector3(-4.282f, 3.16f, 6.46f));
        Plain big = new Plain(), tower = new Plain(), leaf = new Plain();
        Walls(big, 8f, -6.5f, 7.46f, 5f, 7.5f, false, 20, Rect.MinMaxRect(-0.6f, 0f, 0.6f, 2.2f), new Rect());
        big.Block(new Vector3(-0.55f, 0.02f, -6.47f), new Vector3(0.55f, 2.17f, -6.41f));
        Walls(tower, 8f, -6.96f, 1f, 5f, 6.5f, false, 8, new Rect(), Rect.MinMaxRect(-2.4f, 0f, -1.2f, 2.3f));
        leaf.Block(new Vector3(-2.35f, 0.02f, 0.92f), new Vector3(-1.25f, 2.2f, 0.98f));
        Material paint = new Material(Shader.Find("Standard")) { name = "buildings_M_paint" };
        Transform[] pieces = { Put(scen, "ita_building_1", -104.6f, 156.25f, 0f, 26.1536f), Put(scen, "ita_building_4 (1)", -104f, 167.18f, 0f, 26.1536f),
            Put(scen, "ita extra door", -105.3f, 168.6f, 0f, 26.1536f) };
        Plain[] shapes = { big, tower, leaf };
        Matrix4x4[] plans = { house, wing, wing };
        for (int i = 0; i < pieces.Length; i++)
        {
            Mesh mesh = shapes[i].Mesh(pieces[i].name, pieces[i].worldToLocalMatrix * plans[i]);
            Model(pieces[i], mesh, paint);
            pieces[i].gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        Combined(scen, "Fey Valley's town", pieces);
    }

    // Sage Hills's house on the west hill ('east_house_1 (8)') and the trade house in the town
    // ('east_house_1 (3)'): the game's small house, lying on its back at half its size, the first
    // turned as the plug-in measured it. The trade house carries the town's model with a room in
    // it ('east_house_with_interior_1'), the other the closed one ('east_house_1'): both the same
    // plain house, laid out in the frame the plug-in takes (on its sill, level) to the box it
    // measured: its walls round a room 5 by 8 m on a base down the hill, its door and windows to
    // be cut. The house on the hill has its roof and its stair down from the front as pieces of
    // its own. Merged into the town's mesh.
    private static void SageHouses(Transform scen)
    {
        Transform west = Put(scen, "east_house_1 (8)", -205.55f, -12.61f, 0f, 35.6f, -90f);
        Transform trade = Put(scen, "east_house_1 (3)", -19.7f, 24.95f, 0f, 0f, -90f);
        west.localScale = trade.localScale = Vector3.one * 0.5f;
        Matrix4x4 sill = Matrix4x4.TRS(west.TransformPoint(new Vector3(0f, 0f, 0.42f)), Quaternion.Euler(0f, 35.6f, 0f), Vector3.one);
        Matrix4x4 toModel = west.worldToLocalMatrix * sill;
        Plain body = new Plain(), roof = new Plain(), stair = new Plain();
        body.Block(new Vector3(-3.08f, -3.35f, -4.24f), new Vector3(2.08f, -0.19f, 4.18f));
        body.Block(new Vector3(-3.08f, -0.19f, -4.24f), new Vector3(-2.92f, 2.95f, 4.18f));
        body.Block(new Vector3(1.92f, -0.19f, -4.24f), new Vector3(2.08f, 2.95f, 4.18f));
        body.Block(new Vector3(-2.92f, -0.19f, -4.24f), new Vector3(1.92f, 2.95f, -4.08f));
        body.Block(new Vector3(-2.92f, -0.19f, 4.02f), new Vector3(1.92f, 2.95f, 4.18f));
        foreach (float s in new[] { -1f, 1f })
        {
            float x = s < 0f ? -3.38f : 2.38f, z = s < 0f ? -4.24f : 4.18f;
            roof.Face(new Vector3(s, 1f, 0f), new Vector3(x, 2.8f, -4.54f), new Vector3(x, 2.8f, 4.48f), new Vector3(-0.5f, 4.2f, 4.48f), new Vector3(-0.5f, 4.2f, -4.54f));
            roof.Face(Vector3.forward * s, new Vector3(-3.08f, 2.95f, z), new Vector3(2.08f, 2.95f, z), new Vector3(-0.5f, 4.2f, z));
        }
        stair.Block(new Vector3(-2.82f, -3.35f, 5.3f), new Vector3(-0.6f, -0.2f, 8.6f));
        Material paint = new Material(Shader.Find("Standard")) { name = "buildings_E_paint" };
        Model(west, body.Mesh("east_house_1", toModel), paint);
        Model(trade, body.Mesh("east_house_with_interior_1", toModel), paint);
        Transform top = Child(west, "roof", Vector3.zero), steps = Child(west, "stair", Vector3.zero);
        Model(top, roof.Mesh("east_house_1 roof", toModel), paint);
        Model(steps, stair.Mesh("east_house_1 stair", toModel), paint);
        foreach (Transform t in new[] { west, trade, steps })
            t.gameObject.AddComponent<MeshCollider>().sharedMesh = t.GetComponent<MeshFilter>().sharedMesh;
        Combined(scen, "Sage Hills's town", west, top, steps, trade);
    }

    // The Fort's yard walls and posts, at places in its garden's own metres (u along the yard's
    // south side, v into it, from the garden's corner that the plug-in measured): the old yard's
    // north wall west of the back gate (wall 36, post 16 at its west end), its corner post (15)
    // by the gate and its east wall (walls 30, 33 and 34, post 12 between them), which the
    // plug-in takes out to open the yard east; with the market tent it copies into the yard.
    // Plain blocks, merged into the town's mesh.
    private static void YardWalls(Transform scen)
    {
        Material paint = new Material(Shader.Find("Standard")) { name = "ita_garden_wall" };
        Plain run = new Plain(), post = new Plain(), stall = new Plain();
        run.Block(new Vector3(-1.6f, 0f, -0.15f), new Vector3(1.6f, 1.3f, 0.15f));
        post.Block(new Vector3(-0.2f, 0f, -0.2f), new Vector3(0.2f, 1.6f, 0.2f));
        stall.Block(new Vector3(-1f, 0f, -1.5f), new Vector3(1f, 2.4f, 1.5f));
        Mesh wall = run.Mesh("ita garden wall", Matrix4x4.identity), pillar = post.Mesh("ita garden wall post", Matrix4x4.identity);
        List<Transform> pieces = new List<Transform>();
        Action<string, float, float, float, Mesh> yard = (name, u, v, yaw, mesh) =>
        {
            Vector3 at = new Vector3(40.39f, 0f, 40.68f) + Quaternion.Euler(0f, 7.4f, 0f) * new Vector3(u, 0f, v);
            Transform t = Put(scen, name, at.x, at.z, 0f, 7.4f + yaw);
            Model(t, mesh, paint);
            pieces.Add(t);
        };
        yard("ita garden wall (36)", -4.16f, 12.85f, 0f, wall);
        yard("ita garden wall post (16)", -5.77f, 12.85f, 0f, pillar);
        yard("ita garden wall post (15)", 0f, 12.85f, 0f, pillar);
        yard("ita garden wall (30)", 0f, 11.05f, 90f, wall);
        yard("ita garden wall post (12)", 0f, 9.25f, 0f, pillar);
        yard("ita garden wall (33)", 0f, 7.45f, 90f, wall);
        yard("ita garden wall (34)", 0f, 4.25f, 90f, wall);
        Transform tent = scen.Find("market stall medi 3 (11)");
        Model(tent, stall.Mesh("market stall medi 3", Matrix4x4.identity), new Material(Shader.Find("Standard")) { name = "market stall medi" });
        pieces.Add(tent);
        Combined(scen, "the Fort's town", pieces.ToArray());
    }

    // Old Ankh's hill that the cliff home is cut into ('mtns'): a plain block of rock over the
    // home's room, hallway and back room, its face where the home's front is cut into it, solid to
    // the player; with the island's tall terrain, shown as far as its landmarks.
    private static void Hill(Transform tall)
    {
        Transform hill = Child(tall, "mtns", Vector3.zero);
        Plain rock = new Plain();
        rock.Block(new Vector3(0f, 0f, -22f), new Vector3(32f, 30f, 14f));
        Mesh mesh = rock.Mesh("mtns", Matrix4x4.identity);
        Model(hill, mesh, new Material(Shader.Find("Standard")) { name = "mtns rock" });
        hill.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
    }
}
