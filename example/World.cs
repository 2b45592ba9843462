/*
 * The host's part of a plain world, shared by the example and the tests: an item database whose
 * icons are blank one-colour cells of one atlas, the global objects that the plug-in reads, a local
 * player, and the plug-in loaded as the mod loader loads it.
 */
using UnityEngine;

public static class World
{
    private static Texture2D atlas;

    public static Player Create()
    {
        atlas = new Texture2D(64, 4, TextureFormat.RGBA32, false);
        new GameObject("ObjectDB", typeof(ObjectDB));
        new GameObject("ZoneSystem", typeof(ZoneSystem));
        Localization.instance = new Localization();
        AddPrefab("Coins", 0, 999);
        AddPrefab("Amber", 5, 20);
        AddPrefab("Ruby", 20, 20);
        AddPrefab("SilverNecklace", 30, 30);
        AddPrefab("Wood", 0, 50);
        AddPrefab("Relic", 50, 1, true);
        new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui));
        Player.m_localPlayer = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        return Player.m_localPlayer;
    }

    public static GameObject LoadPlugin() => new GameObject("BepInEx_Manager", typeof(SolreTec.GoldPouch.Plugin));

    /// <summary>
    /// Registers an item prefab whose shared name is "$item_" and its name in lower case, with the
    /// next cell of the atlas as its icon.
    /// </summary>
    public static GameObject AddPrefab(string name, int value, int maxStack, bool quest = false)
    {
        int index = ObjectDB.instance.m_items.Count;
        GameObject prefab = new GameObject(name, typeof(ItemDrop));
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_value = value;
        shared.m_maxStackSize = maxStack;
        shared.m_questItem = quest;
        Color32[] pixels = atlas.GetPixels32();
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++) pixels[y * atlas.width + index * 4 + x] = new Color32((byte)(255 - index * 30), (byte)(index * 40), (byte)(index * 20), 255);
        atlas.SetPixels32(pixels);
        shared.m_icons = new[] { Sprite.Create(atlas, new Rect(index * 4, 0, 4, 4), new Vector2(.5f, .5f)) };
        Localization.instance.AddWord(shared.m_name.Substring(1), name);
        ObjectDB.instance.m_items.Add(prefab);
        return prefab;
    }

    /// <summary>
    /// A picked-up stack of the named prefab, or null when no prefab has that name.
    /// </summary>
    public static ItemDrop.ItemData Item(string name, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        return item;
    }
}
