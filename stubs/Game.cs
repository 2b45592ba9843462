/*
 * Stand-in for the host game's own classes (global namespace), which cannot be had here: items and
 * their save format, the inventory grid rules, the player with its save and tombstone, the item
 * database, and the global objects that the plug-in reads. Each member does the plain work that its
 * callers expect; the host (the example or a test) sets what the game itself would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public bool m_equipped, m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        public bool IsSameType(ItemData other) => other != null && other.m_shared.m_name == m_shared.m_name && other.m_quality == m_quality && other.m_variant == m_variant;

        /// <summary>
        /// Writes the stable hash of the prefab's name, then the item's own state.
        /// </summary>
        public void Save(ZPackage package)
        {
            package.Write(m_dropPrefab ? Utils.StableHash(Utils.GetPrefabName(m_dropPrefab)) : 0);
            foreach (int value in new[] { m_stack, m_quality, m_variant, m_worldLevel, m_cheated ? 1 : 0 }) package.Write(value);
            package.Write(BitConverter.GetBytes(m_crafterID));
            package.Write(Encoding.UTF8.GetBytes(m_crafterName));
            package.Write(m_customData);
        }

        /// <summary>
        /// Reads what Save wrote into item and returns the hash of the item's prefab.
        /// </summary>
        public static int Load(ZPackage package, ItemData item, Version.Item version)
        {
            int hash = package.ReadInt();
            item.m_stack = package.ReadInt();
            item.m_quality = package.ReadInt();
            item.m_variant = package.ReadInt();
            item.m_worldLevel = package.ReadInt();
            item.m_cheated = package.ReadInt() != 0;
            item.m_crafterID = BitConverter.ToInt64(package.ReadByteArray());
            item.m_crafterName = Encoding.UTF8.GetString(package.ReadByteArray());
            package.Read(item.m_customData);
            return hash;
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_value, m_maxStackSize = 1;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public record struct Vector2i(int x, int y);

/// <summary>
/// A binary package: numbers and byte arrays in the order written.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new MemoryStream()) { }
    public ZPackage(byte[] data) : this(new MemoryStream(data)) { }

    private ZPackage(MemoryStream stream)
    {
        this.stream = stream;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int value) => writer.Write(value);

    public void Write(byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    public int ReadInt() => reader.ReadInt32();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public byte[] GetArray() => stream.ToArray();

    internal void Write(Dictionary<string, string> entries)
    {
        Write(entries.Count);
        foreach (KeyValuePair<string, string> entry in entries)
        {
            Write(Encoding.UTF8.GetBytes(entry.Key));
            Write(Encoding.UTF8.GetBytes(entry.Value));
        }
    }

    internal void Read(Dictionary<string, string> entries)
    {
        for (int count = ReadInt(); count > 0; count--) entries[Encoding.UTF8.GetString(ReadByteArray())] = Encoding.UTF8.GetString(ReadByteArray());
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(prefab => prefab.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(prefab => Utils.StableHash(prefab.name) == hash);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.EndsWith("(Clone)") ? gameObject.name[..^"(Clone)".Length] : gameObject.name;

    /// <summary>
    /// FNV-1a over the characters: the same in every run, unlike string.GetHashCode.
    /// </summary>
    internal static int StableHash(string text)
    {
        uint hash = 2166136261;
        foreach (char character in text) hash = (hash ^ character) * 16777619;
        return (int)hash;
    }
}

/// <summary>
/// A grid of items, each in its own cell.
/// </summary>
public class Inventory
{
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite background, int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>
    /// Room for stack (the item's own stack when negative) in same-type stacks and free cells.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int max = item.m_shared.m_maxStackSize;
        long room = m_inventory.Where(item.IsSameType).Sum(other => (long)Math.Max(0, max - other.m_stack)) + (long)(m_width * m_height - m_inventory.Count) * max;
        return room >= (stack < 0 ? item.m_stack : stack);
    }

    /// <summary>
    /// Tops up same-type stacks to the max stack size, then puts the rest in the first free cell;
    /// false when no cell is free for it.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item) => Place(item);

    private bool Place(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData other in m_inventory.Where(item.IsSameType).ToArray())
        {
            int moved = Math.Min(item.m_stack, item.m_shared.m_maxStackSize - other.m_stack);
            if (moved <= 0 || other == item) continue;
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        bool placed = item.m_stack <= 0 || FreeCell(out item.m_gridPos);
        if (item.m_stack > 0 && placed) m_inventory.Add(item);
        return placed;
    }

    private bool FreeCell(out Vector2i cell)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { cell = new Vector2i(x, y); return true; }
        cell = default;
        return false;
    }

    /// <summary>
    /// Moves up to amount of item from fromInventory into cell x, y when it is empty or holds the
    /// same stackable type.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || target == item) return false;
        if (target != null && !(target.IsSameType(item) && item.m_shared.m_maxStackSize > 1)) return false;
        amount = Math.Min(amount, target == null ? item.m_stack : item.m_shared.m_maxStackSize - target.m_stack);
        if (amount <= 0) return false;
        if (target == null)
        {
            target = item.Clone();
            target.m_stack = 0;
            target.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(target);
        }
        target.m_stack += amount;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>
    /// Places every item of fromInventory that fits, as AddItem places it but without calling it.
    /// </summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
            if (Place(item)) fromInventory.RemoveItem(item);
    }

    public int CountItems(string name, int quality, bool matchWorldLevel) => Matching(name, quality, matchWorldLevel).Sum(item => item.m_stack);
    public ItemDrop.ItemData GetItem(string name, int quality, bool matchWorldLevel) => Matching(name, quality, matchWorldLevel).FirstOrDefault();

    /// <summary>
    /// Takes up to amount from the matching stacks in order.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased)
    {
        foreach (ItemDrop.ItemData item in Matching(name, itemQuality, worldLevelBased).ToArray())
        {
            int taken = Math.Min(amount, item.m_stack);
            amount -= taken;
            RemoveItem(item, taken);
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }

    public bool ItemCheated(string name, int quality, bool matchWorldLevel) => Matching(name, quality, matchWorldLevel).Any(item => item.m_cheated);
    public bool ItemCheated(Piece.Requirement[] requirements, int quality, bool matchWorldLevel) => requirements.Any(requirement => requirement != null && requirement.m_resItem && Matching(requirement.m_resItem.m_itemData.m_shared.m_name, quality, matchWorldLevel).Any(item => item.m_cheated));

    /// <summary>
    /// A negative quality matches any; with matchWorldLevel, only items at or above the game's
    /// world level match.
    /// </summary>
    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality, bool matchWorldLevel) => m_inventory.Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel));

    /// <summary>
    /// The game's notice that the inventory changed, which the plug-in sends; nothing in the stand-in
    /// listens to it.
    /// </summary>
    private void Changed(bool added, bool cheated) { }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_dead;
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
    public bool IsDead() => m_dead;
    public void Save(ZPackage package) => package.Write(m_customData);

    /// <summary>
    /// Makes a tombstone as large as the bag's grid is now and moves the bag's items into it.
    /// </summary>
    public Container CreateTombStone()
    {
        Container tombstone = new GameObject("Tombstone", typeof(Container)).GetComponent<Container>();
        tombstone.m_inventory = new Inventory("Tombstone", null, m_inventory.GetWidth(), m_inventory.GetHeight());
        tombstone.m_owner = this;
        tombstone.m_inventory.MoveAll(m_inventory);
        return tombstone;
    }
}

public class Container : MonoBehaviour
{
    public Inventory m_inventory;
    public Player m_owner;

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_owner == Player.m_localPlayer;
}

public class StoreGui : MonoBehaviour
{
    /// <summary>
    /// The first item in the bag that has a value and is not coins.
    /// </summary>
    private ItemDrop.ItemData GetSellableItem() => Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(item => item.m_shared.m_value > 0 && item.m_shared.m_name != "$item_coins");
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
    }
}

public static class Game
{
    public static int m_worldLevel;
}

public static class Achievements
{
    public static bool m_cheatedAtAll;

    public static bool IsCheatedAtAll() => m_cheatedAtAll;
}

public enum GlobalKeys { }

public static class Version
{
    public enum Item { }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

/// <summary>
/// Keys held down by the host.
/// </summary>
public static class ZInput
{
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

    public static void SetKey(KeyCode key, bool down)
    {
        if (down) held.Add(key);
        else held.Remove(key);
    }

    public static bool GetKey(KeyCode key, bool logWarning) => held.Contains(key);
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string word) => m_words[key] = word;

    /// <summary>
    /// Replaces a "$key" text by its word; any other text stays as it is.
    /// </summary>
    public string Localize(string text) => text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out string word) ? word : text;
}
