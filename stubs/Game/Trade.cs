// Stands in for the game's own classes (written from the plug-in's calls): ports and markets,
// shops, and houses and boats for sale. A purchase is paid from PlayerGold.currency and goes
// through only when the money is there.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Some private fields of the game's are filled by name only: the plug-in reads them so, and a
// host that builds the world sets them so.
#pragma warning disable CS0169, CS0649, CS0414

public enum PortRegion
{
    alankh = 0,
    emerald = 1,
    aestrin = 2
}

public class Port : MonoBehaviour
{
    // The ports by their index.
    public static Port[] ports = new Port[0];

    public int portIndex;
    public PortRegion region;
    public string portName;

    private void Awake()
    {
        if (portIndex >= ports.Length) System.Array.Resize(ref ports, portIndex + 1);
        ports[portIndex] = this;
    }

    public string GetPortName()
    {
        return string.IsNullOrEmpty(portName) ? name : portName;
    }
}

// What a market knew of a port's prices on a day.
public class PriceReport
{
    public int[] buyPrices;
    public int day;
}

// An island's market: its port, its buying prices by good, and the price reports it knows, its
// own among them (written by UpdateSelfPriceReport each new day).
public class IslandMarket : MonoBehaviour
{
    public Port port;
    public int[] buyPrices = new int[0];
    public PriceReport[] knownPrices = new PriceReport[0];

    private int reportDay = -1;

    public Port GetPort()
    {
        return port;
    }

    public int GetPortIndex()
    {
        return port != null ? port.portIndex : -1;
    }

    public int GetBuyPrice(int good)
    {
        return good >= 0 && good < buyPrices.Length ? buyPrices[good] : 0;
    }

    private void Update()
    {
        if (!GameState.playing || GameState.currentlyLoading || reportDay == GameState.day) return;
        reportDay = GameState.day;
        UpdateSelfPriceReport();
    }

    // The market's own report: it stands in knownPrices at its port's index.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSelfPriceReport()
    {
        PriceReport own = knownPrices[GetPortIndex()];
        own.buyPrices = (int[])buyPrices.Clone();
        own.day = GameState.day;
    }
}

// An island's view from afar: how far the player is, and from how near the island is loaded.
public class IslandHorizon : MonoBehaviour
{
    public GameObject economy;
    public float islandLoadDistance = 1000f;
    public float currentDistance;

    private void Update()
    {
        Transform player = Refs.charController != null ? Refs.charController.transform
            : Camera.main != null ? Camera.main.transform : null;
        if (player != null) currentDistance = Vector3.Distance(player.position, transform.position);
    }
}

public class ShopArea : MonoBehaviour
{
    public List<ShipItem> itemsForSale = new List<ShipItem>();
    public bool openAtNight;
}

// A place in a shop where one item of its kind is for sale; a new one is set out when the last
// was bought on an earlier day, or none is there.
public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    public float priceMult = 1f;
    public bool availableAtNight = true;

    private ShipItem item;
    private int spawnDay = -1;

    private void Update()
    {
        if (!GameState.playing || GameState.currentlyLoading || itemPrefab == null) return;
        if (item != null && (!item.sold || spawnDay == GameState.day)) return;
        if (!availableAtNight && Sun.sun != null && Sun.sun.GetNightLerp() > 0.5f) return;
        SpawnItem();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItem()
    {
        GameObject go = Instantiate(itemPrefab, transform.position, transform.rotation);
        go.SetActive(true);
        item = go.GetComponent<ShipItem>();
        spawnDay = GameState.day;
        if (item == null) return;
        item.sold = false;
        item.value = Mathf.Max(1, Mathf.RoundToInt(item.value * priceMult));
        ShopArea area = GetComponentInParent<ShopArea>() ?? AreaAround(go);
        if (area != null) area.itemsForSale.Add(item);
    }

    // The shop whose trigger box the item touches: the game's shop takes what is set out there.
    private static ShopArea AreaAround(GameObject go)
    {
        Bounds b = new Bounds(go.transform.position, Vector3.zero);
        foreach (Collider c in go.GetComponentsInChildren<Collider>()) b.Encapsulate(c.bounds);
        foreach (ShopArea a in FindObjectsOfType<ShopArea>())
            foreach (BoxCollider box in a.GetComponents<BoxCollider>())
                if (box.isTrigger && box.bounds.Intersects(b)) return a;
        return null;
    }
}

// A shop's keeper: a thing for sale in his shop handed to him is bought, if the player's coins
// cover his price; a thing of the player's is sold to him.
public class Shopkeeper : GoPointerButton
{
    public ShopArea shopArea;
    // The coin the shop deals in.
    public Currency currency = Currency.Gold;

    public override bool OnItemClick(PickupableItem heldItem)
    {
        ShipItem item = heldItem as ShipItem;
        if (item == null) return false;
        int price = GetPrice(item);
        int[] purse = PlayerGold.currency;
        int coin = (int)currency;
        if (purse == null || coin >= purse.Length) return false;
        if (!item.sold)
        {
            if (shopArea == null || !shopArea.itemsForSale.Contains(item)) return false;
            if (purse[coin] < price)
            {
                if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification("Not enough money");
                return false;
            }
            purse[coin] -= price;
            item.sold = true;
            shopArea.itemsForSale.Remove(item);
            SaveablePrefab sp = item.Getsaveable();
            if (sp != null) sp.RegisterToSave();
            price = -price;
        }
        else
        {
            purse[coin] += price;
            item.DestroyItem();
        }
        if (DayLogs.instance != null) DayLogs.instance.dayLogs[coin].LogTransaction(price, TransactionCategory.other);
        if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayGoldSound();
        return true;
    }

    // What the keeper asks for a thing of the shop, or gives for a thing of the player's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPrice(ShipItem item)
    {
        return Mathf.Max(1, item.value);
    }
}

// A house or boat for sale. It is bought for its price in gold; the purchase is kept in its
// SaveableObject's extraSetting, so the save carries it, and a save loaded from before the
// purchase puts its sign up again.
public class PurchasableBoat : MonoBehaviour
{
    public int price;
    public bool isHouse;

    private bool purchased;
    private GameObject saleUI;
    private bool uiTakenDown;

    public bool isPurchased()
    {
        SaveableObject so = GetComponent<SaveableObject>();
        return so != null ? so.extraSetting : purchased;
    }

    // The sale's sign, taken down once it is bought.
    public void RegisterUI(GameObject ui)
    {
        saleUI = ui;
        if (saleUI != null && isPurchased()) saleUI.SetActive(false);
    }

    // Pays the price out of the player's gold; without the gold nothing is bought.
    public void PurchaseBoat()
    {
        if (isPurchased()) return;
        int[] purse = PlayerGold.currency;
        int gold = (int)Currency.Gold;
        if (purse == null || purse.Length <= gold || purse[gold] < price) return;
        purse[gold] -= price;
        if (DayLogs.instance != null) DayLogs.instance.dayLogs[gold].LogTransaction(-price, TransactionCategory.other);
        purchased = true;
        SaveableObject so = GetComponent<SaveableObject>();
        if (so != null) so.extraSetting = true;
        if (saleUI != null && saleUI.activeSelf)
        {
            saleUI.SetActive(false);
            uiTakenDown = true;
        }
    }

    // Its sale as the loaded save has it: the sign the purchase took down goes up again while it
    // is not bought.
    internal void Loaded()
    {
        if (!uiTakenDown || isPurchased()) return;
        saleUI.SetActive(true);
        uiTakenDown = false;
    }
}

// The game's own sale board for a house or boat.
public class GPButtonPurchaseBoat : GoPointerButton
{
    public PurchasableBoat boat;
    public TextMesh priceText;

    public override void OnActivate()
    {
        if (boat == null || boat.isPurchased()) return;
        int[] purse = PlayerGold.currency;
        if (purse != null && purse.Length > (int)Currency.Gold && purse[(int)Currency.Gold] >= boat.price)
            boat.PurchaseBoat();
        else if (NotificationUi.instance != null)
            NotificationUi.instance.ShowNotification("Not enough gold");
    }
}

// A dock's mooring bollard: a boat's mooring rope in hand is tied at it.
public class GPButtonDockMooring : GoPointerButton
{
    public override bool OnItemClick(PickupableItem heldItem)
    {
        MooringRope rope = heldItem as MooringRope;
        if (rope == null) return false;
        rope.TieTo(this);
        return true;
    }
}

// The trader's book.
public class EconomyUI : MonoBehaviour
{
    public static EconomyUI instance;

    public bool uiActive;

    private GameObject ui;
    private Material[] buttonMaterials;
    private EconomyUIButton[] goodsListButtons;
    private TextMesh textGoodName;
    private TextMesh textIslandNames;
    private TextMesh textPageNumber;
    private TextMesh textCurrency;
    private EconomyUIButton buyButton;
    private EconomyUIButton sellButton;
    private EconomyUIButton requestReceiptButton;
    private Transform islandHighlightBar;

    private void Awake()
    {
        instance = this;
    }
}

public class EconomyUIButton : GoPointerButton
{
    public enum ButtonFunction
    {
        other,
        pageLeft,
        pageRight,
        closeUI
    }

    private ButtonFunction buttonFunction;
    private TextMesh text;
}

// Asks whether a held crate is to be opened.
public class CrateSealUI : MonoBehaviour
{
    public static CrateSealUI instance;

    private ShipItemCrate currentCrate;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowUI(ShipItemCrate crate)
    {
        currentCrate = crate;
        gameObject.SetActive(true);
    }
}

public class CargoStorageUI : MonoBehaviour
{
    public static CargoStorageUI instance;

    public Renderer toggleButton;

    private void Awake()
    {
        instance = this;
    }
}
