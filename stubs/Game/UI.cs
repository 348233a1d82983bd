// Stands in for the game's own classes (written from the plug-in's calls): the screens, books
// and sounds around the player, and the player's controls. Notices and sounds draw and play
// nothing: each is kept in a list that the host or a test can read.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Some private fields of the game's are filled by name only: the plug-in reads them so, and a
// host that builds the world sets them so.
#pragma warning disable CS0169, CS0649, CS0414

public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;

    // Every notice shown, oldest first.
    public readonly List<string> shown = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowNotification(string text)
    {
        shown.Add(text);
    }
}

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;

    // Every sound played, oldest first.
    public readonly List<string> played = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void PlayUISound(UISounds sound, float volume, float pitch)
    {
        played.Add(sound.ToString());
    }

    public void PlayUIClickSound() { played.Add("click"); }
    public void PlayOpenSound() { played.Add("open"); }
    public void PlayCloseSound() { played.Add("close"); }
    public void PlayGoldSound() { played.Add("gold"); }
    public void PlayParchmentSound() { played.Add("parchment"); }
    public void PlayLiquidPourSound() { played.Add("liquid pour"); }
}

// The words under the crosshair; while a thing is held, its use sign (ShowHoldText).
public class LookUI : MonoBehaviour
{
    private TextMesh controlsText;
    private TextMesh textRIcon;
    private bool showingIcon;
    private GoPointer pointer;

    private void Update()
    {
        if (pointer == null) pointer = FindObjectOfType<GoPointer>();
        PickupableItem held = pointer != null ? pointer.GetHeldItem() : null;
        if (held != null) ShowHoldText(held);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHoldText(PickupableItem item)
    {
        showingIcon = false;
        if (textRIcon != null) textRIcon.gameObject.SetActive(false);
        if (controlsText != null) controlsText.text = Settings.controlsTextEnabled ? item.lookText : "";
    }
}

public enum MissionListMode
{
    ActiveMissions,
    HistoryMissions
}

// The Log book.
public class MissionListUI : MonoBehaviour
{
    public static MissionListUI instance;

    private bool UIActive;
    private GPButtonLogMode[] logModeButtons;

    private void Awake()
    {
        instance = this;
    }

    // Shuts the port's mission list.
    public void DisablePortMissionUI()
    {
        GameState.inPortMissionList = false;
    }

    // Opens or shuts the Log book.
    public void SetMenuActive(bool active)
    {
        UIActive = active;
        MouseLook.ToggleMouseLookAndCursor(!active);
    }
}

// A bookmark of the Log book.
public class GPButtonLogMode : GoPointerButton
{
    private MissionListMode mode;
    private Material inactiveMat;
    private Vector3 inactiveLocalPos;
}

// A tab of the Tab panel.
public class GPButtonExtraMenus : GoPointerButton
{
    public enum ExtraMenusType
    {
        menu,
        log,
        inventory
    }

    public ExtraMenusType type;
    // The tab's look while it is not chosen.
    public Material offMat;
}

// The Tab panel: the player's needs and the tabs to the Log book, the inventory and the menu.
public class PlayerNeedsUI : MonoBehaviour
{
    public static PlayerNeedsUI instance;

    // The panel, shown while it is open.
    private GameObject ui;

    private void Awake()
    {
        instance = this;
    }

    // Tab opens the panel (out of any book or menu) and shuts it again.
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Tab) || ui == null) return;
        if (ui.activeSelf) CloseNeedsUI();
        else if (!GameState.inCursorMenu)
        {
            ui.SetActive(true);
            MouseLook.ToggleMouseLookAndCursor(false);
        }
    }

    public void CloseNeedsUI()
    {
        if (ui != null) ui.SetActive(false);
        MouseLook.ToggleMouseLookAndCursor(true);
    }
}

// The pause menu: Escape opens and shuts its settings panel.
public class StartMenu : MonoBehaviour
{
    private GameObject settingsUI;
    private GameObject recoveryUI;
    private GameObject confirmQuitUI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || settingsUI == null) return;
        if (settingsUI.activeSelf) SettingsToGame();
        else
        {
            settingsUI.SetActive(true);
            MouseLook.ToggleMouseLookAndCursor(false);
        }
    }

    private void SettingsToGame()
    {
        if (settingsUI != null) settingsUI.SetActive(false);
        MouseLook.ToggleMouseLookAndCursor(true);
    }
}

public static class MouseLook
{
    // Off, the cursor is free for a book or menu and the view stands still.
    public static void ToggleMouseLookAndCursor(bool on)
    {
        GameState.inCursorMenu = !on;
    }
}

public static class BoatCamera
{
    public static bool on;
}

public static class PlayerSwimming
{
    public static bool swimming;
}

public static class PlayerClimb
{
    // The sound of the player's hands on the ratlines.
    public static void ClickRatlines()
    {
        if (UISoundPlayer.instance != null) UISoundPlayer.instance.played.Add("ratlines");
    }
}

// The player's own saveable object (scene index 0) carries this: the player's controller. It
// follows him, so that a save keeps his place.
public class PlayerControllerMirror : MonoBehaviour
{
    public Transform controller;

    private void LateUpdate()
    {
        if (controller != null) transform.position = controller.position;
    }
}
