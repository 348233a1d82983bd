// Stand-in of the game's trees, written from what the plug-in reads of them: each tree of the
// scenery is its trunk, a plain readable mesh at the tree's size (with boughs reaching out under
// the crown where the tree spreads), drawn by its renderer and standing in its trunk's collider,
// and its crown, a child drawn by a renderer of its own whose mesh is named as leaves. With them
// the few pieces of the towns that stand in wood: a fence piece of the fields and a town's dock
// (its deck in the game's pier wood), which its moorings stand on.
using UnityEngine;

public static partial class GameWorld
{
    // The game's trees by the start of their name: height, the trunk's half-width, the crown's
    // half-width, the height the crown starts at, and 1 where boughs spread under the crown. The
    // longer names come first.
    private static readonly object[][] TreeKinds =
    {
        new object[] { "palm_tree_small_2", 2.5f, 0.12f, 1.6f, 1.2f, 0 },
        new object[] { "palm_tree_1", 8.5f, 0.18f, 3f, 7f, 0 },
        new object[] { "palm_tree_2", 11f, 0.16f, 2.8f, 9.5f, 0 },
        new object[] { "palm_tree_3", 9f, 0.2f, 3.2f, 7.5f, 0 },
        new object[] { "tree_swamp", 9f, 0.35f, 4.5f, 4f, 1 },
        new object[] { "tree_fat", 10f, 0.5f, 5f, 4f, 1 },
        new object[] { "tree_east", 7f, 0.3f, 3.5f, 3f, 1 },
        new object[] { "tree_cypress", 9f, 0.25f, 1.2f, 1.5f, 0 },
        new object[] { "bamboo", 6f, 0.35f, 1.5f, 2f, 0 },
        new object[] { "trop_shrub_05", 1.4f, 0.1f, 0.8f, 0.3f, 0 },
    };

    // One of the game's trees of the scenery at a place of the island, standing on its ground.
    private static Transform Tree(Transform parent, string name, float e, float n)
    {
        object[] kind = null;
        foreach (object[] k in TreeKinds)
            if (name.StartsWith((string)k[0])) { kind = k; break; }
        string id = (string)kind[0];
        float tall = (float)kind[1], r = (float)kind[2], crown = (float)kind[3], from = (float)kind[4];
        Transform t = Put(parent, name, e, n);
        // The trunk, and four boughs halfway up the crown's foot reaching out to most of its width.
        Vector3[] trunk = { new Vector3(-r, 0f, -r), new Vector3(r, tall, r) };
        if ((int)kind[5] == 1)
        {
            float y = from * 0.9f, b = crown * 0.8f, w = r * 0.5f;
            trunk = new[] { trunk[0], trunk[1],
                new Vector3(0f, y - w, -w), new Vector3(b, y + w, w), new Vector3(-b, y - w, -w), new Vector3(0f, y + w, w),
                new Vector3(-w, y - w, 0f), new Vector3(w, y + w, b), new Vector3(-w, y - w, -b), new Vector3(w, y + w, 0f) };
        }
        Model(t, Boxes(id, trunk), new Material(Shader.Find("Standard")) { name = id + " bark" });
        BoxCollider hit = t.gameObject.AddComponent<BoxCollider>();
        hit.center = new Vector3(0f, tall * 0.5f, 0f);
        hit.size = new Vector3(2f * r, tall, 2f * r);
        Transform leaves = Child(t, "crown", Vector3.zero);
        Model(leaves, Boxes(id + " leaves", new Vector3(-crown, from, -crown), new Vector3(crown, tall, crown)),
            new Material(Shader.Find("Standard")) { name = id + " leaves" });
        return t;
    }

    // A mesh of boxes, each given by its low and high corners.
    private static Mesh Boxes(string name, params Vector3[] corners)
    {
        Vector3[] verts = new Vector3[corners.Length * 4];
        int[] tris = new int[corners.Length / 2 * 36];
        int[] box = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 6, 2, 3, 7, 6, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
        for (int i = 0; i + 1 < corners.Length; i += 2)
        {
            Vector3 a = corners[i], b = corners[i + 1];
            int v = i * 4;
            verts[v] = new Vector3(a.x, a.y, a.z); verts[v + 1] = new Vector3(b.x, a.y, a.z);
            verts[v + 2] = new Vector3(b.x, b.y, a.z); verts[v + 3] = new Vector3(a.x, b.y, a.z);
            verts[v + 4] = new Vector3(a.x, a.y, b.z); verts[v + 5] = new Vector3(b.x, a.y, b.z);
            verts[v + 6] = new Vector3(b.x, b.y, b.z); verts[v + 7] = new Vector3(a.x, b.y, b.z);
            for (int k = 0; k < box.Length; k++) tris[i / 2 * 36 + k] = v + box[k];
        }
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = verts;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        return mesh;
    }

    // A piece of the fields' fence: two rails on three posts, 4 m long.
    private static Transform Fence(Transform parent, string name, float e, float n, float yaw)
    {
        Transform t = Put(parent, name, e, n, 0f, yaw);
        Model(t, Boxes("fence_wood",
            new Vector3(-2f, 0f, -0.06f), new Vector3(-1.9f, 1.1f, 0.06f), new Vector3(-0.05f, 0f, -0.06f), new Vector3(0.05f, 1.1f, 0.06f),
            new Vector3(1.9f, 0f, -0.06f), new Vector3(2f, 1.1f, 0.06f), new Vector3(-2f, 0.45f, -0.03f), new Vector3(2f, 0.55f, 0.03f),
            new Vector3(-2f, 0.85f, -0.03f), new Vector3(2f, 0.95f, 0.03f)), new Material(Shader.Find("Standard")) { name = "fence wood" });
        BoxCollider hit = t.gameObject.AddComponent<BoxCollider>();
        hit.center = new Vector3(0f, 0.55f, 0f);
        hit.size = new Vector3(4f, 1.1f, 0.12f);
        return t;
    }

    // A town's dock at a place of the island: its deck, a box in the game's pier wood, the top of
    // its boards in one of the first pier atlas's patches of deck tops and their undersides in one
    // of its patches of bottoms, as the game's docks are painted. Its moorings stand on it.
    private static Transform Dock(Transform island, float e, float n)
    {
        Transform t = Put(island, "dock", e, n);
        Mesh deck = Boxes("dock", new Vector3(-1.3f, -0.25f, -6f), new Vector3(1.3f, 0f, 6f));
        Rect top = new Rect(0.00146f, 0.85295f, 0.00561f, 0.04098f), under = new Rect(0.02159f, 0.8586f, 0.00561f, 0.04098f);
        Vector2[] uv = new Vector2[8];
        // Boxes lays the corners 2, 3, 6 and 7 on top.
        for (int i = 0; i < 8; i++)
        {
            Rect r = i == 2 || i == 3 || i == 6 || i == 7 ? top : under;
            uv[i] = new Vector2(r.x + r.width * (i % 2 == 0 ? 0.25f : 0.75f), r.y + r.height * (i < 4 ? 0.25f : 0.75f));
        }
        deck.uv = uv;
        Material wood = new Material(Shader.Find("Standard")) { name = "dock wood" };
        wood.mainTexture = Picture("dock wood");
        return Model(t, deck, wood);
    }
}
