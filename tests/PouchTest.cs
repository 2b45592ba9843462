/*
 * Each test builds the example's world and loads the plug-in as the mod loader does (real Harmony
 * patches on the stand-ins), and destroys the plug-in afterwards, which removes its patches. The
 * plug-in and the host keep static state, so tests run one at a time.
 */
using System;
using System.Linq;
using HarmonyLib;
using SolreTec.GoldPouch;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PouchTest : IDisposable
{
    protected const string SaveKey = "SolreTec.GoldPouch.contents";
    protected readonly Player player = World.Create();
    protected readonly Inventory bag = Player.m_localPlayer.GetInventory();
    protected readonly InventoryGui gui = InventoryGui.instance;
    protected readonly GameObject plugin = World.LoadPlugin();

    public void Dispose() => UnityEngine.Object.Destroy(plugin);

    /// <summary>
    /// The plug-in's pouch: valid once a call has made the plug-in load the local player's.
    /// </summary>
    protected static Inventory Pouch => Traverse.Create(typeof(Plugin)).Field<Inventory>("pouch").Value;

    protected static int[] Stacks(Inventory inventory) => inventory.GetAllItems().Select(item => item.m_stack).ToArray();

    protected static int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("SolreTec.GoldPouch"));

    protected T GuiField<T>(string name) => Traverse.Create(gui).Field<T>(name).Value;

    protected static Container Chest(Player owner)
    {
        Container chest = new GameObject("Chest", typeof(Container)).GetComponent<Container>();
        chest.m_inventory = new Inventory("Chest", null, 4, 2);
        chest.m_owner = owner;
        return chest;
    }

    /// <summary>
    /// Opens the inventory and runs the two frames after which the pouch panel shows.
    /// </summary>
    protected InventoryElement[] Open(Container chest)
    {
        gui.Show(chest);
        PlayerLoop.RunFrame();
        PlayerLoop.RunFrame();
        return Tiles();
    }

    protected InventoryElement[] Tiles() => gui.m_player.parent.Find("GoldPouch").GetComponentsInChildren<InventoryElement>(false);

    protected static void Click(InventoryElement tile, params KeyCode[] held)
    {
        foreach (KeyCode key in held) ZInput.SetKey(key, true);
        try { tile.GetComponentsInChildren<PouchPointer>(false)[0].OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left }); }
        finally { foreach (KeyCode key in held) ZInput.SetKey(key, false); }
    }

    protected static Sprite Icon(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.GetIcon();
}
