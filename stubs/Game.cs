// Stand-in for the game's own classes (global namespace), not the game itself: characters, the
// player's inventory slots, items and the item database, campfires, input and the cursor, with
// the plain state the plug-in reads and writes. The host example plays the game around them.
// Hooked methods are never inlined, so the plug-in's Harmony patches always run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public static class GameHandler
{
    public static bool IsOnIsland { get; set; }
}

// Lighting itself (flames, the next segment) is the game's; the plug-in only hooks it.
public class Campfire : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment) { }
}

public class CharacterData
{
    public bool dead, zombified, fullyConscious = true;
    public Character carrier, carriedPlayer;
    public Vector3 lookDirection = Vector3.forward;
}

public class CharacterRefs
{
    public PhotonView view;
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> AllCharacters = new List<Character>();
    public bool isBot, isZombie, isScoutmaster, IsLocal;
    public string characterName;
    public readonly CharacterData data = new CharacterData();
    public readonly CharacterRefs refs = new CharacterRefs();
    public Player player;

    public PhotonView photonView { get { return refs.view; } }
    public Vector3 Center { get { return transform.position + Vector3.up; } }

    void Awake() { AllCharacters.Add(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die() { data.dead = true; data.fullyConscious = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SetDead() { data.dead = true; data.fullyConscious = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Zombify() { data.zombified = true; data.fullyConscious = false; }
}

// Samples the local player's input each frame.
public class CharacterInput : MonoBehaviour
{
    public bool jumpWasPressed;

    void Update() { Sample(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive) { jumpWasPressed = playerMovementActive && Input.GetKeyDown(KeyCode.Space); }

    public void ResetInput() { jumpWasPressed = false; }
}

// Keeps the cursor locked and hidden while playing.
public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class Player : MonoBehaviour
{
    public readonly ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public readonly BackpackSlot backpackSlot = new BackpackSlot();
    public readonly ItemSlot tempFullSlot = new ItemSlot();
    public PhotonView photonView { get { return GetComponent<PhotonView>(); } }
}

public class ItemUIData
{
    public string itemName;
    public Texture2D icon;
    public Texture2D GetIcon() { return icon; }
}

public class Item : MonoBehaviour
{
    [Flags]
    public enum ItemTags
    {
        None = 0, SuppliesHealth = 1, ExtendStamina = 2, Grapple = 4, Consumable = 8,
        Gameplay_Item = 16, Gameplay_Item_Consume = 32, Gameplay_Item_Equip = 64,
    }

    public ushort itemID;
    public ItemTags itemTags;
    public ItemUIData UIData;
    public ItemInstanceData data;
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType;
    public int slotCount;
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public readonly List<Item> Objects = new List<Item>();
    public readonly Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort id, out Item item) { return Instance.itemLookup.TryGetValue(id, out item); }
}

public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;

    public bool IsEmpty() { return prefab == null; }

    public void SetItem(Item itemPrefab, ItemInstanceData instanceData)
    {
        prefab = itemPrefab;
        data = instanceData;
    }
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { None, Backpack, Fannypack, Jetpack, Rocketpack }
    public BackpackType backpackType;
}

public enum DataEntryKey { Backpack }

public abstract class DataEntryValue { }

// The item slots inside a worn back item.
public class BackpackData : DataEntryValue
{
    public readonly ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public void AddItem(Item prefab, ItemInstanceData instanceData, byte slotID) { itemSlots[slotID].SetItem(prefab, instanceData); }
}

public class ItemInstanceData
{
    public Guid guid;
    readonly Dictionary<DataEntryKey, DataEntryValue> _entries = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        DataEntryValue v;
        _entries.TryGetValue(key, out v);
        value = v as T;
        return value != null;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        T v = new T();
        _entries[key] = v;
        return v;
    }
}

public static class ItemInstanceDataHandler
{
    static readonly Dictionary<Guid, ItemInstanceData> Known = new Dictionary<Guid, ItemInstanceData>();
    public static void AddInstanceData(ItemInstanceData data) { Known[data.guid] = data; }
}

// Pockets, back slot and temp slot as sent to the other players: per slot a flag, then the item
// id and the instance guid of a filled one.
public class InventorySyncData : IBinarySerializable
{
    readonly List<ItemSlot> _slots;

    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        _slots = new List<ItemSlot>(slots) { backpackSlot, tempFullSlot };
    }

    public void Serialize(BinaryWriter writer)
    {
        foreach (ItemSlot s in _slots)
        {
            writer.Write(!s.IsEmpty());
            if (s.IsEmpty()) continue;
            writer.Write(s.prefab.itemID);
            writer.Write((s.data != null ? s.data.guid : Guid.Empty).ToByteArray());
        }
    }
}
