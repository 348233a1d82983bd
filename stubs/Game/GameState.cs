// Stands in for the game's own classes (written from the plug-in's calls): the game's state
// flags, the player's money and day book, the sun and the references to the player's objects.
// All plain data that the host or a test sets.
using System.Collections.Generic;
using UnityEngine;

public static class GameState
{
    public static bool playing;
    public static bool currentlyLoading;
    public static bool recovering;
    public static bool sleeping;
    // The bed the player lies in; null when up.
    public static GameObject inBed;
    public static bool inCursorMenu;
    public static bool inPortMissionList;
    public static bool indoors;
    public static int day;
    // The boat the player stands on, and the house the player is in; null when none.
    public static Transform currentBoat;
    public static Transform currentHouse;
    // What mods keep in the save, by key; the save carries it (SaveLoadManager.SaveModData and
    // LoadModData).
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
}

// The currencies, in the order of PlayerGold.currency.
public enum Currency
{
    AlAnkh = 0,
    Dragons = 1,
    Crowns = 2,
    Gold = 3
}

public static class PlayerGold
{
    // The player's coins of each Currency; the host or a test sets them, every purchase takes
    // from them.
    public static int[] currency = new int[4];

    private static readonly string[] Names = { "Al'Ankh Lions", "Dragon Coins", "Aestrin Crowns", "Gold Lions" };

    public static string GetCurrencyName(int index)
    {
        return index >= 0 && index < Names.Length ? Names[index] : null;
    }
}

// The exchange between the local coins: a price in gold is asked in another coin at its rate.
public class CurrencyMarket : MonoBehaviour
{
    public static CurrencyMarket instance;

    // Gold Lions for one coin of each Currency; the host may set the rates.
    public float[] rates = { 1f, 1f, 1f, 1f };

    private void Awake()
    {
        instance = this;
    }

    // A price in gold, asked in the given coin, rounded (up when roundUp).
    public int GetBuyPriceInCurrency(Currency currency, float goldPrice, bool roundUp)
    {
        float rate = rates[(int)currency];
        float price = rate > 0f ? goldPrice / rate : goldPrice;
        return roundUp ? Mathf.CeilToInt(price) : Mathf.RoundToInt(price);
    }
}

public enum TransactionCategory
{
    other = 0,
    materials = 1,
    PortFee = 2
}

// The player's day book: one log of the day's takings and spendings for each currency.
public class DayLogs : MonoBehaviour
{
    public static DayLogs instance;

    public DayLog[] dayLogs = { new DayLog(), new DayLog(), new DayLog(), new DayLog() };

    private void Awake()
    {
        instance = this;
    }
}

public class DayLog
{
    public readonly List<KeyValuePair<TransactionCategory, int>> transactions = new List<KeyValuePair<TransactionCategory, int>>();

    public void LogTransaction(int amount, TransactionCategory category)
    {
        transactions.Add(new KeyValuePair<TransactionCategory, int>(category, amount));
    }
}

public static class Settings
{
    public static bool controlsTextEnabled = true;
}

public class Sun : MonoBehaviour
{
    public static Sun sun;

    // The hour of the day, 0 to 24, and how many game hours a second of play is.
    public float localTime = 12f;
    public float timescale = 1f;

    private void Awake()
    {
        sun = this;
    }

    // Time stands when there is no sun or its clock is stopped.
    public static bool SunPaused()
    {
        return sun == null || sun.timescale <= 0f;
    }

    // 0 by day, 1 by night, rising from 18 to 20 and falling from 5 to 7.
    public float GetNightLerp()
    {
        if (localTime >= 7f && localTime <= 18f) return 0f;
        if (localTime > 18f && localTime < 20f) return (localTime - 18f) / 2f;
        if (localTime > 5f && localTime < 7f) return (7f - localTime) / 2f;
        return 1f;
    }
}

// The references the game keeps to the player and the world.
public static class Refs
{
    // The islands by their index, and the world's shifting root they stand under.
    public static Transform[] islands = new Transform[0];
    public static Transform shiftingWorld;
    public static CharacterController charController;

    // Gives the player's walking back, or takes it while a book or menu is open.
    public static void SetPlayerControl(bool on)
    {
        if (charController != null) charController.enabled = on;
    }
}
