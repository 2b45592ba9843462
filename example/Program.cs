/*
 * Example host: does the host's part on the stand-ins and no more. It builds a plain world, loads the
 * plug-in, picks up the items named on the command line as Name:amount through the bag's AddItem,
 * opens the inventory for a few frames, and prints the bag, the pouch's tiles and the saved pouch.
 */
using System;
using UnityEngine;

Player player = World.Create();
World.LoadPlugin();
foreach (string argument in args)
{
    string[] parts = argument.Split(':');
    ItemDrop.ItemData item = World.Item(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 1);
    if (item == null) Console.WriteLine("No item is named " + parts[0] + "; skipped.");
    else player.GetInventory().AddItem(item);
}
InventoryGui.instance.Show(null);
for (int frame = 0; frame < 3; frame++) PlayerLoop.RunFrame();

Console.WriteLine("Bag:");
foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) Console.WriteLine("  " + item.m_dropPrefab.name + " x" + item.m_stack);
Console.WriteLine("Pouch tiles:");
foreach (InventoryElement tile in InventoryGui.instance.m_player.parent.Find("GoldPouch").GetComponentsInChildren<InventoryElement>(false))
{
    GameObject prefab = ObjectDB.instance.GetItemPrefab(tile.m_tooltip.m_topic);
    bool gray = tile.m_icon.sprite != prefab.GetComponent<ItemDrop>().m_itemData.GetIcon();
    Console.WriteLine("  " + prefab.name + ": " + (tile.m_amount.enabled ? tile.m_amount.text : "none") + (gray ? ", gray icon" : ", colour icon"));
}
player.Save(new ZPackage());
Console.WriteLine("Saved pouch: " + player.m_customData["SolreTec.GoldPouch.contents"].Length + " characters");
