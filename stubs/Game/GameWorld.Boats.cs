// Stand-in of the game's world, written from the plug-in's look-ups: the player's boat and his
// pockets. The boat is one of the game's boats, bought: saved with its number (its place and the
// mooring its rope is tied to), with its body (a Rigidbody), its hull (a plain box, solid), the
// embark trigger two levels under it, the things kept aboard, and its mooring rope at the bow. It
// lies at anchor off Saffron (island 42), out of a mooring line's reach of the dock the plug-in
// builds there. The pockets are the circles at the foot of the player's view, on the screen's
// layer, numbered from 0.
using UnityEngine;

public static partial class GameWorld
{
    private const int BoatNumber = 10;

    private static void Boats()
    {
        GameObject go = new GameObject("boat");
        // Woken once its number is set, as the houses are.
        go.SetActive(false);
        go.transform.SetParent(Refs.shiftingWorld, false);
        go.transform.position = Refs.islands[42].TransformPoint(new Vector3(264f, 0f, 112f));
        // Its bow towards the dock's head.
        go.transform.rotation = Quaternion.Euler(0f, -136f, 0f);
        go.AddComponent<Rigidbody>();
        SaveableObject saved = go.AddComponent<SaveableObject>();
        saved.sceneIndex = BoatNumber;
        saved.extraSetting = true;
        go.AddComponent<PurchasableBoat>().price = 3000;
        saved.localItems = go.AddComponent<BoatLocalItems>();
        Vector3 size = new Vector3(2.5f, 2f, 9f);
        Transform hull = Child(go.transform, "hull", new Vector3(0f, 0.5f, 0f));
        Model(hull, Box("hull", size), new Material(Shader.Find("Standard")) { name = "boat wood" });
        hull.gameObject.AddComponent<BoxCollider>().size = size;
        BoxCollider embark = Child(hull, "embark trigger", new Vector3(0f, 1.5f, 0f)).gameObject.AddComponent<BoxCollider>();
        embark.size = new Vector3(size.x, 3f, size.z);
        embark.isTrigger = true;
        Transform rope = Child(go.transform, "mooring rope", new Vector3(0f, 1.6f, 4.4f));
        BoxCollider grip = rope.gameObject.AddComponent<BoxCollider>();
        grip.size = new Vector3(0.2f, 0.2f, 0.2f);
        grip.isTrigger = true;
        rope.gameObject.AddComponent<MooringRope>().description = "mooring rope";
        go.SetActive(true);
    }

    private static void Pockets()
    {
        Transform pockets = Child(Player.Find("Main Camera"), "pockets", new Vector3(0f, -0.35f, 0.5f));
        for (int i = 0; i < 5; i++)
        {
            Transform pocket = Child(pockets, "pocket " + i, new Vector3(-0.2f + 0.1f * i, 0f, 0f));
            pocket.gameObject.layer = 5;
            pocket.gameObject.AddComponent<SphereCollider>().radius = 0.04f;
            pocket.gameObject.AddComponent<GPButtonInventorySlot>().slotIndex = i;
        }
    }
}
