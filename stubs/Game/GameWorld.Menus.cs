// Stand-in of the game's Tab panel and of the Log book's bookmarks, as the plug-in copies them:
// the player's needs panel (PlayerNeedsUI, on an object of its own, its panel shut till the player
// presses Tab) with its row of tabs (GPButtonExtraMenus: Inventory and Log side by side, the
// menu's button below them), and the Log book's bookmarks along its top edge (GPButtonLogMode:
// current missions and mission history, one step apart; the Loan bookmark further on). Each is a
// plain board with its words (a TextMesh) in the look it has while not chosen.
using UnityEngine;

public static partial class GameWorld
{
    private static void NeedsPanel()
    {
        GameObject needs = new GameObject("player needs ui");
        PlayerNeedsUI ui = needs.AddComponent<PlayerNeedsUI>();
        GameObject panel = Child(needs.transform, "needs panel", Vector3.zero).gameObject;
        panel.SetActive(false);
        Serialized(ui, "ui", panel);
        Material off = new Material(Shader.Find("Standard")) { name = "tab off" };
        Tab(panel.transform, "tab inventory", new Vector3(0f, 0.2f, 0f), GPButtonExtraMenus.ExtraMenusType.inventory, "Inventory", off);
        Tab(panel.transform, "tab log", new Vector3(0.16f, 0.2f, 0f), GPButtonExtraMenus.ExtraMenusType.log, "Log", off);
        Tab(panel.transform, "tab menu", new Vector3(0.08f, 0.12f, 0f), GPButtonExtraMenus.ExtraMenusType.menu, "Menu", off);
    }

    // A tab of the Tab panel: its board and its words.
    private static void Tab(Transform panel, string name, Vector3 at, GPButtonExtraMenus.ExtraMenusType type, string words, Material off)
    {
        Transform t = Strip(panel, name, at, new Vector3(0.16f, 0.06f, 0.01f), words, off);
        GPButtonExtraMenus tab = t.gameObject.AddComponent<GPButtonExtraMenus>();
        tab.type = type;
        tab.offMat = off;
    }

    // The Log book's bookmarks (MissionListUI's logModeButtons), in a band along its top edge.
    private static void LogBookmarks(MissionListUI log)
    {
        Transform book = Child(log.transform, "log book", Vector3.zero);
        Material inactive = new Material(Shader.Find("Standard")) { name = "bookmark inactive" };
        GPButtonLogMode current = Bookmark(book, "bookmark current missions", -0.11f, "current missions", MissionListMode.ActiveMissions, inactive);
        GPButtonLogMode history = Bookmark(book, "bookmark mission history", -0.16f, "mission history", MissionListMode.HistoryMissions, inactive);
        Strip(book, "bookmark loan", new Vector3(-0.34f, 0.3f, 0f), new Vector3(0.06f, 0.1f, 0.004f), "Loan", inactive);
        Serialized(log, "logModeButtons", new[] { current, history });
    }

    // A bookmark standing out of the book's edge, at rest where it stands.
    private static GPButtonLogMode Bookmark(Transform book, string name, float x, string words, MissionListMode mode, Material inactive)
    {
        Transform t = Strip(book, name, new Vector3(x, 0.3f, 0f), new Vector3(0.06f, 0.1f, 0.004f), words, inactive);
        GPButtonLogMode mark = t.gameObject.AddComponent<GPButtonLogMode>();
        Serialized(mark, "mode", mode);
        Serialized(mark, "inactiveMat", inactive);
        Serialized(mark, "inactiveLocalPos", t.localPosition);
        return mark;
    }

    // A board of the size, in its look, with its words on its face.
    private static Transform Strip(Transform parent, string name, Vector3 at, Vector3 size, string words, Material look)
    {
        Transform t = Model(Child(parent, name, at), Box(name, size), look);
        t.gameObject.AddComponent<BoxCollider>().size = size;
        TextMesh label = Child(t, "text", new Vector3(0f, 0f, -size.z)).gameObject.AddComponent<TextMesh>();
        label.text = words;
        return t;
    }
}
