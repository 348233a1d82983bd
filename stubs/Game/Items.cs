// Stands in for the game's own classes (written from the plug-in's calls): what the player
// points at and holds. A GoPointer looks along its forward ray each frame (DoRaycast) and, when
// the host clicks (Click, AltClick), hands the click to the button it points at or to the item
// it holds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Some private fields of the game's are filled by name only: the plug-in reads them so, and a
// host that builds the world sets them so.
#pragma warning disable CS0169, CS0649, CS0414

public class GoPointerButton : MonoBehaviour
{
    public string description = "";
    // The words shown while the button is looked at.
    public string lookText = "";
    public bool overrideEnableOutline;

    private int lookedAtFrame = -2;

    public virtual void Start()
    {
        if (string.IsNullOrEmpty(lookText)) lookText = description;
    }

    // A click with an empty hand; the pointer's overload passes on to the plain one.
    public virtual void OnActivate()
    {
        // A plain button does nothing of its own; the game's buttons override this.
    }

    public virtual void OnActivate(GoPointer activatingPointer)
    {
        OnActivate();
    }

    // A click with a thing in hand; true when the click used it.
    public virtual bool OnItemClick(PickupableItem heldItem)
    {
        return false;
    }

    // The pointer looks at it this frame.
    public void Look(GoPointer pointer)
    {
        lookedAtFrame = Time.frameCount;
    }

    public bool IsLookedAt()
    {
        return Time.frameCount - lookedAtFrame <= 1;
    }
}

public class PickupableItem : GoPointerButton
{
    // The pointer that holds it; null while it lies.
    public GoPointer held;
}

public class GoPointer : MonoBehaviour
{
    // How far the pointer reaches, and the layers it sees.
    private const float LookReach = 2.5f;
    private const int PointerMask = -604165;

    internal GoPointerButton pointedAtButton;
    internal float currentLookDistance;
    internal Ray raycastRay;
    private PickupableItem heldItem;

    private void Update()
    {
        if (!GameState.playing) return;
        DoRaycast();
        if (heldItem != null)
        {
            ShipItem si = heldItem as ShipItem;
            heldItem.transform.position = transform.position + transform.forward * (si != null ? si.holdDistance : 1f);
        }
    }

    // What the pointer looks at: the first button along its forward ray.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoRaycast()
    {
        raycastRay = new Ray(transform.position, transform.forward);
        pointedAtButton = null;
        currentLookDistance = LookReach;
        RaycastHit hit;
        if (Physics.Raycast(raycastRay, out hit, LookReach, PointerMask))
        {
            GoPointerButton button = hit.collider.GetComponentInParent<GoPointerButton>();
            if (button != null && button != heldItem)
            {
                pointedAtButton = button;
                currentLookDistance = hit.distance;
            }
        }
        if (pointedAtButton != null) pointedAtButton.Look(this);
    }

    public PickupableItem GetHeldItem()
    {
        return heldItem;
    }

    public ShipItem GetPointedAtItem()
    {
        return pointedAtButton as ShipItem;
    }

    // The host's hand takes a thing up.
    public void PickUpItem(PickupableItem item)
    {
        if (heldItem != null) DropItem();
        heldItem = item;
        item.held = this;
    }

    public void DropItem()
    {
        if (heldItem != null) heldItem.held = null;
        heldItem = null;
    }

    // The host's click on a button (null: on what the ray found). With a thing in hand the
    // button is used with it - on another item only where the held one allows it; with an empty
    // hand the button is activated.
    public void Click(GoPointerButton button)
    {
        if (button != null) pointedAtButton = button;
        GoPointerButton at = pointedAtButton;
        if (at == null) return;
        if (heldItem == null)
        {
            at.OnActivate(this);
            return;
        }
        ShipItem held = heldItem as ShipItem;
        if (at is ShipItem && (held == null || !held.AllowOnItemClick(at))) return;
        at.OnItemClick(heldItem);
    }

    // The host's use key on the thing in hand.
    public void AltClick()
    {
        ShipItem held = heldItem as ShipItem;
        if (held != null) held.OnAltActivate();
    }
}

public class ShipItem : PickupableItem
{
    public float amount;
    public float health;
    public int value;
    public bool sold;
    public bool nailed;
    public bool big;
    public bool farLod;
    public bool enableRedOutline;
    public float mass = 1f;
    public float holdDistance = 1f;
    public TransactionCategory category;
    // The boat it lies aboard; null ashore.
    public Transform currentActualBoat;
    public ItemRigidbody itemRigidbodyC;

    internal GPButtonInventorySlot inventorySlot;
    // The embark trigger of the boat it stays aboard; the boat's SaveableObject sits two levels
    // above it.
    private Collider currentlyStayedEmbarkCol;

    protected virtual void Awake()
    {
        if (itemRigidbodyC == null) itemRigidbodyC = GetComponent<ItemRigidbody>();
    }

    public ItemRigidbody GetItemRigidbody()
    {
        return itemRigidbodyC;
    }

    public SaveablePrefab Getsaveable()
    {
        return GetComponent<SaveablePrefab>();
    }

    // The pocket it is in (-1: none).
    public int GetCurrentInventorySlot()
    {
        return inventorySlot != null ? inventorySlot.slotIndex : -1;
    }

    public virtual void UpdateLookText()
    {
        lookText = description;
    }

    public void DestroyItem()
    {
        if (held != null) held.DropItem();
        if (inventorySlot != null && inventorySlot.currentItem == this) inventorySlot.currentItem = null;
        if (itemRigidbodyC != null && itemRigidbodyC.gameObject != gameObject) Destroy(itemRigidbodyC.gameObject);
        Destroy(gameObject);
    }

    // Another thing of the player's is used on this one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        return false;
    }

    // The use key while it is held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnAltActivate()
    {
        // A plain thing has no use of its own; the game's tools and foods override this.
    }

    // Whether this held thing may be used on the button looked at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        return false;
    }

    // After its save entry was laid on it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnLoad()
    {
        UpdateLookText();
    }

    // Carried out of a house: it is no longer that house's thing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitHouse(Collider house)
    {
        SaveablePrefab sp = Getsaveable();
        SaveableObject so = house != null ? house.GetComponentInParent<SaveableObject>() : null;
        if (sp == null || so == null || sp.GetParentObject() != so.sceneIndex) return;
        sp.SetParentObject(-1);
        transform.SetParent(Refs.shiftingWorld, true);
    }

    protected void OnTriggerEnter(Collider other)
    {
        Transform up = other.transform.parent != null ? other.transform.parent.parent : null;
        PurchasableBoat boat = up != null ? up.GetComponent<PurchasableBoat>() : null;
        if (boat == null || boat.isHouse || up.GetComponent<SaveableObject>() == null) return;
        currentlyStayedEmbarkCol = other;
        currentActualBoat = up;
    }

    protected void OnTriggerExit(Collider other)
    {
        if (other == currentlyStayedEmbarkCol)
        {
            currentlyStayedEmbarkCol = null;
            currentActualBoat = null;
            return;
        }
        SaveableObject so = other.GetComponentInParent<SaveableObject>();
        if (so != null && so.CompareTag("House")) ExitHouse(other);
    }
}

public class ShipItemBottle : ShipItem
{
    // Nothing left to pour: the bottle is empty.
    public void EmptyBottle()
    {
        health = 0f;
        amount = 0f;
        UpdateLookText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        return false;
    }
}

public class ShipItemCrate : ShipItem
{
    public bool smokedFood;

    private GameObject containedPrefab;

    public GameObject GetContainedPrefab()
    {
        return containedPrefab;
    }

    // The use key on a held crate asks whether to open it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate()
    {
        if (CrateSealUI.instance != null) CrateSealUI.instance.ShowUI(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoad()
    {
        UpdateLookText();
    }
}

// Sets a crate's value from what it holds when the crate first runs.
public class CrateValueSetter : MonoBehaviour
{
    private void Start()
    {
        ShipItemCrate crate = GetComponent<ShipItemCrate>();
        GameObject inner = crate != null ? crate.GetContainedPrefab() : null;
        ShipItem item = inner != null ? inner.GetComponent<ShipItem>() : null;
        if (item != null) crate.value = Mathf.RoundToInt(item.value * crate.amount);
    }
}

public class ShipItemHammer : ShipItem
{
    public static bool CanNail(ShipItem item)
    {
        return item != null && item.sold && item.held == null && !item.nailed;
    }

    // The use key with the hammer in hand nails the thing looked at, or lets a nailed one go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate()
    {
        ShipItem target = held != null ? held.GetPointedAtItem() : null;
        if (target == null) return;
        if (target.nailed) target.nailed = false;
        else if (CanNail(target)) target.nailed = true;
    }
}

public class ShipItemFood : ShipItem
{
}

public class ShipItemSoup : ShipItemFood
{
}

// A trade good: delivery cargo carries the index of its mission.
public class Good : MonoBehaviour
{
    private int missionIndex = -1;

    public int GetMissionIndex()
    {
        return missionIndex;
    }

    public void RegisterAsMissionless()
    {
        missionIndex = -1;
    }
}

// The body that carries an item's physics.
public class ItemRigidbody : MonoBehaviour
{
    public bool debugForceKinematic;
    public bool inStove;
    public bool attached;

    private ShipItem shipItem;
    private GPButtonInventorySlot currentSlot;
    private float mass = 1f;

    private void Awake()
    {
        if (shipItem == null) shipItem = GetComponent<ShipItem>();
    }

    public ShipItem GetShipItem()
    {
        return shipItem;
    }

    public Rigidbody GetBody()
    {
        return GetComponent<Rigidbody>();
    }

    public GPButtonInventorySlot GetCurrentInventorySlot()
    {
        return currentSlot;
    }

    // The body weighs what its item weighs now.
    public void UpdateMass()
    {
        if (shipItem != null) mass = shipItem.mass;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterInventorySlot(GPButtonInventorySlot slot)
    {
        currentSlot = slot;
        if (shipItem != null) shipItem.inventorySlot = slot;
    }

    internal void ExitInventorySlot()
    {
        currentSlot = null;
    }
}

// One of the player's pocket circles. A thing in hand clicked on an empty one goes into it; an
// empty hand clicked on a full one takes its thing out. The thing in it is carried at the circle.
public class GPButtonInventorySlot : GoPointerButton
{
    public int slotIndex;
    public ShipItem currentItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertItem(ShipItem item)
    {
        currentItem = item;
        item.inventorySlot = this;
        if (item.itemRigidbodyC != null) item.itemRigidbodyC.EnterInventorySlot(this);
    }

    public override bool OnItemClick(PickupableItem heldItem)
    {
        ShipItem item = heldItem as ShipItem;
        if (item == null || currentItem != null) return false;
        item.held.DropItem();
        InsertItem(item);
        return true;
    }

    public override void OnActivate(GoPointer activatingPointer)
    {
        ShipItem item = currentItem;
        if (item == null) return;
        currentItem = null;
        item.inventorySlot = null;
        if (item.itemRigidbodyC != null) item.itemRigidbodyC.ExitInventorySlot();
        activatingPointer.PickUpItem(item);
    }

    private void LateUpdate()
    {
        if (currentItem != null) currentItem.transform.position = transform.position;
    }
}

// A boat's mooring rope. The player takes it up and ties it at a dock's mooring (clicks the
// mooring with it in hand). While it is tied and the mooring stands, it draws the boat in till
// its cleat aboard lies within the rope's length of the mooring; a boat held still (kinematic)
// is not drawn.
public class MooringRope : PickupableItem
{
    public float length = 2f;
    // The mooring it is tied to, by its path in the scene (null: loose); the boat's save keeps it.
    public string mooredTo;

    private Rigidbody boat;
    private Vector3 cleat;

    private void Awake()
    {
        boat = GetComponentInParent<Rigidbody>();
        cleat = transform.localPosition;
    }

    public void TieTo(GPButtonDockMooring mooring)
    {
        if (held != null) held.DropItem();
        string path = mooring.name;
        for (Transform p = mooring.transform.parent; p != null; p = p.parent) path = p.name + "/" + path;
        mooredTo = path;
    }

    private void Update()
    {
        if (held != null) return;
        GameObject at = mooredTo != null ? GameObject.Find(mooredTo) : null;
        if (at == null)
        {
            transform.localPosition = cleat;
            return;
        }
        transform.position = at.transform.position;
        if (boat == null || boat.isKinematic) return;
        Vector3 off = at.transform.position - boat.transform.TransformPoint(cleat);
        if (off.magnitude > length) boat.position += off - off.normalized * length;
    }
}

// Watches what a held item touches: touching anything, it is outlined red (it cannot be let go).
public class PickupableItemCollisionChecker : MonoBehaviour
{
    private ShipItem item;
    private List<Collider> collidedCols = new List<Collider>();

    private void Awake()
    {
        item = GetComponentInParent<ShipItem>();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!collidedCols.Contains(other)) collidedCols.Add(other);
    }

    private void OnTriggerExit(Collider other)
    {
        collidedCols.Remove(other);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (item == null) return;
        collidedCols.RemoveAll(c => c == null);
        item.enableRedOutline = item.held != null && collidedCols.Count > 0;
    }
}

// The game's items by their save number; shipItems is filled from directory by PopulateShipItems.
public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;

    public GameObject[] directory = new GameObject[0];
    public ShipItem[] shipItems;

    private void Awake()
    {
        instance = this;
        PopulateShipItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PopulateShipItems()
    {
        shipItems = new ShipItem[directory.Length];
        for (int i = 0; i < directory.Length; i++)
            shipItems[i] = directory[i] != null ? directory[i].GetComponent<ShipItem>() : null;
    }

    // The stand-in's directory keeps each trade good at its own number.
    public static int GoodToItemIndex(int good)
    {
        return good;
    }

    public static int ItemToGoodIndex(int item)
    {
        return item;
    }
}
