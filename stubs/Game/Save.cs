// Stands in for the game's own classes (written from the plug-in's calls): the save. The
// SaveLoadManager holds the table of the scene's saveable objects (by scene index) and the list
// of saveable items; SaveGame writes them into a SaveContainer kept by slot, LoadGame reads one
// back: LoadNeeds, LoadModData, each SaveableObject's Load, then each item's Load (or its house's
// BoatLocalItems caches it until the house puts it back).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public struct SerializableVector3
{
    public float x;
    public float y;
    public float z;

    public SerializableVector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static explicit operator Vector3(SerializableVector3 v) { return new Vector3(v.x, v.y, v.z); }
    public static explicit operator SerializableVector3(Vector3 v) { return new SerializableVector3(v.x, v.y, v.z); }
}

// One saveable object's entry in a save.
[Serializable]
public class SaveObjectData
{
    public int sceneIndex;
    public SerializableVector3 position;
    public bool extraSetting;
    public float extraValue;
    public float extraValue1;
    public float extraValue2;
    // A boat's: the mooring its rope is tied to (null: none).
    public string mooredTo;

    internal SaveObjectData Copy() { return (SaveObjectData)MemberwiseClone(); }
}

// One item's entry in a save. Its position is in its parent object's space when it has one,
// else in the shifting world's.
[Serializable]
public class SavePrefabData
{
    public int prefabIndex;
    public int instanceId;
    public SerializableVector3 position;
    public int itemParentObject = -1;
    public int crateId;
    public int inventorySlot = -1;
    public float itemAmount;
    public float itemHealth;
    // Nailed down with a hammer.
    public bool itemNailed;
    public float extraValue0;
    public float extraValue1;
    public float extraValue2;
    public float extraValue3;
    public float extraValue4;

    internal SavePrefabData Copy() { return (SavePrefabData)MemberwiseClone(); }
}

[Serializable]
public class SaveContainer
{
    public List<SaveObjectData> savedObjects = new List<SaveObjectData>();
    public List<SavePrefabData> savedPrefabs = new List<SavePrefabData>();
    public Dictionary<string, string> modData = new Dictionary<string, string>();
    public int day;
    public int[] currency = new int[4];

    // A save is read afresh on each load, as from its file: a load never changes the slot's copy.
    internal SaveContainer Copy()
    {
        SaveContainer c = new SaveContainer();
        foreach (SaveObjectData o in savedObjects)
            c.savedObjects.Add(o != null ? o.Copy() : null);
        foreach (SavePrefabData p in savedPrefabs)
            c.savedPrefabs.Add(p != null ? p.Copy() : null);
        c.modData = new Dictionary<string, string>(modData);
        c.day = day;
        c.currency = (int[])currency.Clone();
        return c;
    }
}

public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;

    // The saves made this session, by slot. A test may read or change them.
    public readonly Dictionary<int, SaveContainer> saves = new Dictionary<int, SaveContainer>();

    // The scene's saveable objects by scene index (0: the player). The game's own numbers end
    // below 210; a number past the table's end is not kept.
    private SaveableObject[] currentObjects = new SaveableObject[210];
    private readonly List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();
    private SaveContainer saving;
    private SaveContainer loading;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SaveableObject[] GetCurrentObjects()
    {
        return currentObjects;
    }

    public List<SaveablePrefab> GetCurrentPrefabs()
    {
        return currentPrefabs;
    }

    public SaveableObject GetObject(int index)
    {
        return currentObjects[index];
    }

    internal void RegisterObject(SaveableObject o)
    {
        if (o.sceneIndex >= 0 && o.sceneIndex < currentObjects.Length) currentObjects[o.sceneIndex] = o;
    }

    internal void UnregisterObject(SaveableObject o)
    {
        for (int i = 0; i < currentObjects.Length; i++)
            if (ReferenceEquals(currentObjects[i], o)) currentObjects[i] = null;
    }

    internal void RegisterPrefab(SaveablePrefab p)
    {
        if (!currentPrefabs.Contains(p)) currentPrefabs.Add(p);
    }

    internal void UnregisterPrefab(SaveablePrefab p)
    {
        currentPrefabs.Remove(p);
    }

    // Saves the game into the slot: the mods' notes, each saveable object, each item (and the
    // items a house keeps that are not put back yet), the day and the money.
    public void SaveGame(int slot)
    {
        saving = new SaveContainer();
        try
        {
            SaveModData();
            foreach (SaveableObject o in currentObjects)
                if (o != null) saving.savedObjects.Add(o.GetData());
            currentPrefabs.RemoveAll(p => p == null);
            foreach (SaveablePrefab p in currentPrefabs.ToArray())
                saving.savedPrefabs.Add(p.PrepareSaveData());
            foreach (SaveableObject o in currentObjects)
            {
                BoatLocalItems li = o != null ? o.GetComponent<BoatLocalItems>() : null;
                if (li != null && li.HasLocalItems()) saving.savedPrefabs.AddRange(li.GetCachedItems());
            }
            saving.day = GameState.day;
            saving.currency = (int[])PlayerGold.currency.Clone();
            // Copied last, so the notes that mods write after SaveModData go with it.
            saves[slot] = saving.Copy();
        }
        finally { saving = null; }
    }

    // Loads the slot's save into the scene as it stands: the items of the present game go, the
    // save's come back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(int slot)
    {
        SaveContainer stored;
        if (!saves.TryGetValue(slot, out stored)) throw new ArgumentException("There is no save in slot " + slot + ".");
        GameState.currentlyLoading = true;
        try
        {
            loading = stored.Copy();
            foreach (SaveablePrefab p in currentPrefabs.ToArray())
                if (p != null) Destroy(p.gameObject);
            currentPrefabs.Clear();
            // The pockets are emptied with them.
            foreach (GPButtonInventorySlot pocket in FindObjectsOfType<GPButtonInventorySlot>())
                pocket.currentItem = null;
            foreach (SaveableObject o in currentObjects)
            {
                BoatLocalItems li = o != null ? o.GetComponent<BoatLocalItems>() : null;
                if (li != null) li.ClearCache();
            }
            LoadNeeds(loading);
            LoadModData();
            // An entry past the table's end is passed over; one whose place in the table is empty
            // stops the load, as in the game.
            foreach (SaveObjectData data in loading.savedObjects)
                if (data != null && data.sceneIndex >= 0 && data.sceneIndex < currentObjects.Length) currentObjects[data.sceneIndex].Load(data);
            foreach (SavePrefabData data in loading.savedPrefabs)
            {
                if (data == null) continue;
                SaveableObject parent = data.itemParentObject > 0 && data.itemParentObject < currentObjects.Length ? currentObjects[data.itemParentObject] : null;
                BoatLocalItems li = parent != null ? parent.GetComponent<BoatLocalItems>() : null;
                // A house's or boat's things wait in its cache until it puts them back.
                if (li != null) li.Cache(data);
                else SpawnItem(data);
            }
        }
        finally
        {
            loading = null;
            GameState.currentlyLoading = false;
        }
        GameState.playing = true;
    }

    // The player's own state, read before the world's: the day and the money.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadNeeds(SaveContainer save)
    {
        GameState.day = save.day;
        PlayerGold.currency = (int[])save.currency.Clone();
    }

    // The save being written takes the mods' notes; they go into it as they stand at the end of
    // the save.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveModData()
    {
        if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
        if (saving != null) saving.modData = GameState.modData;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadModData()
    {
        GameState.modData = loading != null ? new Dictionary<string, string>(loading.modData) : new Dictionary<string, string>();
    }

    // Makes an item of the directory again and lays its saved state on it.
    internal SaveablePrefab SpawnItem(SavePrefabData data)
    {
        GameObject[] directory = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
        // A saved thing whose item the directory lacks is left out.
        if (directory == null || data.prefabIndex < 0 || data.prefabIndex >= directory.Length || directory[data.prefabIndex] == null)
            return null;
        GameObject go = Instantiate(directory[data.prefabIndex]);
        go.SetActive(true);
        SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
        if (sp == null)
        {
            Destroy(go);
            return null;
        }
        sp.RegisterToSave();
        sp.Load(data);
        return sp;
    }

    // The space a saved position is kept in: the parent object's, else the shifting world's.
    internal static Transform SpaceOf(int parentObject)
    {
        SaveableObject o = instance != null && parentObject > 0 && parentObject < instance.currentObjects.Length ? instance.currentObjects[parentObject] : null;
        if (o != null) return o.transform;
        return Refs.shiftingWorld;
    }
}

public class SaveableObject : MonoBehaviour
{
    public int sceneIndex;
    public bool dontLoadPosition;
    // A house's or boat's purchase, and three numbers of its own.
    public bool extraSetting;
    public float extraValue;
    public float extraValue1;
    public float extraValue2;
    public BoatLocalItems localItems;

    private void Awake()
    {
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.RegisterObject(this);
    }

    private void OnDestroy()
    {
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.UnregisterObject(this);
    }

    internal SaveObjectData GetData()
    {
        SaveObjectData data = new SaveObjectData();
        data.sceneIndex = sceneIndex;
        Transform space = Refs.shiftingWorld;
        data.position = (SerializableVector3)(space != null ? space.InverseTransformPoint(transform.position) : transform.position);
        data.extraSetting = extraSetting;
        data.extraValue = extraValue;
        data.extraValue1 = extraValue1;
        data.extraValue2 = extraValue2;
        MooringRope rope = GetComponentInChildren<MooringRope>();
        if (rope != null) data.mooredTo = rope.mooredTo;
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(SaveObjectData data)
    {
        if (!dontLoadPosition)
        {
            Transform space = Refs.shiftingWorld;
            transform.position = space != null ? space.TransformPoint((Vector3)data.position) : (Vector3)data.position;
        }
        extraSetting = data.extraSetting;
        extraValue = data.extraValue;
        extraValue1 = data.extraValue1;
        extraValue2 = data.extraValue2;
        PurchasableBoat sale = GetComponent<PurchasableBoat>();
        if (sale != null) sale.Loaded();
        MooringRope rope = GetComponentInChildren<MooringRope>();
        if (rope != null) rope.mooredTo = data.mooredTo;
    }
}

public class SaveablePrefab : MonoBehaviour
{
    private static int lastInstanceId;

    public int prefabIndex;
    public int instanceId;
    // The crate it lies in (0: none).
    public int currentCrateId;
    // The scene index of the house or boat it belongs to (-1: none).
    private int itemParentObject = -1;

    private void OnDestroy()
    {
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.UnregisterPrefab(this);
    }

    // Puts the item in the save's list, under an instance id of its own.
    public void RegisterToSave()
    {
        if (instanceId == 0) instanceId = ++lastInstanceId;
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.RegisterPrefab(this);
    }

    public int GetParentObject()
    {
        return itemParentObject;
    }

    public void SetParentObject(int index)
    {
        itemParentObject = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SavePrefabData PrepareSaveData()
    {
        SavePrefabData data = new SavePrefabData();
        data.prefabIndex = prefabIndex;
        data.instanceId = instanceId;
        data.itemParentObject = itemParentObject;
        data.crateId = currentCrateId;
        Transform space = SaveLoadManager.SpaceOf(itemParentObject);
        data.position = (SerializableVector3)(space != null ? space.InverseTransformPoint(transform.position) : transform.position);
        ShipItem item = GetComponent<ShipItem>();
        data.inventorySlot = item != null ? item.GetCurrentInventorySlot() : -1;
        if (item != null)
        {
            data.itemAmount = item.amount;
            data.itemHealth = item.health;
            data.itemNailed = item.nailed;
        }
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(SavePrefabData data)
    {
        instanceId = data.instanceId;
        if (instanceId > lastInstanceId) lastInstanceId = instanceId;
        itemParentObject = data.itemParentObject;
        currentCrateId = data.crateId;
        // A house's or boat's thing lies under it; any other under the shifting world.
        Transform space = SaveLoadManager.SpaceOf(itemParentObject);
        transform.SetParent(space, false);
        transform.localPosition = (Vector3)data.position;
        ShipItem item = GetComponent<ShipItem>();
        if (item != null)
        {
            item.sold = true;
            item.amount = data.itemAmount;
            item.health = data.itemHealth;
            item.nailed = data.itemNailed;
            item.OnLoad();
            // A thing saved in a pocket goes back into that pocket.
            if (data.inventorySlot >= 0)
                foreach (GPButtonInventorySlot slot in FindObjectsOfType<GPButtonInventorySlot>())
                    if (slot.slotIndex == data.inventorySlot)
                    {
                        slot.InsertItem(item);
                        break;
                    }
        }
    }
}

// The things kept in a house or aboard a boat: read from the save into a cache, and put back
// (SpawnCachedItems) once the island the house stands on is loaded.
public class BoatLocalItems : MonoBehaviour
{
    public bool debugDisableAutoCache;
    // The island the house stands on (-1: none of the game's).
    public int houseParentIsland = -1;

    private readonly List<SavePrefabData> cachedItems = new List<SavePrefabData>();
    private bool itemsLoaded;

    public List<SavePrefabData> GetCachedItems()
    {
        return cachedItems;
    }

    public bool HasLocalItems()
    {
        return !itemsLoaded && cachedItems.Count > 0;
    }

    public void SetItemsLoaded(bool loaded)
    {
        itemsLoaded = loaded;
    }

    internal void Cache(SavePrefabData data)
    {
        cachedItems.Add(data);
        itemsLoaded = false;
    }

    internal void ClearCache()
    {
        cachedItems.Clear();
        itemsLoaded = false;
    }

    // The house's island is loaded when it stands active in the scene; a house on no island of
    // the game's counts as loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IslandLoaded()
    {
        if (houseParentIsland < 0 || Refs.islands == null || houseParentIsland >= Refs.islands.Length) return true;
        Transform island = Refs.islands[houseParentIsland];
        return island != null && island.gameObject.activeInHierarchy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnCachedItems()
    {
        List<SavePrefabData> items = new List<SavePrefabData>(cachedItems);
        cachedItems.Clear();
        foreach (SavePrefabData data in items)
            if (data != null && SaveLoadManager.instance != null) SaveLoadManager.instance.SpawnItem(data);
    }

    private void Update()
    {
        if (debugDisableAutoCache || GameState.currentlyLoading || !HasLocalItems() || !IslandLoaded()) return;
        SpawnCachedItems();
        SetItemsLoaded(true);
    }
}
