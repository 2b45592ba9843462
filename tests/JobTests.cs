/*
 * One test for each job of the plug-in, through the calls that the game makes, with the rules that
 * each job rests on checked beside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test starts from the fresh world and loaded plug-in that PouchTest builds per instance, so
/// state from one test does not carry into the next.
/// </summary>
public class JobTests : PouchTest
{
    [Fact]
    public void LoadPatchesEveryTargetAndDestroyRemovesThem()
    {
        // PatchedMethods counts only methods whose patch owners include the plug-in's id. The test
        // expects exactly 15 after load and none straight after the Destroy call.
        Assert.Equal(15, PatchedMethods());
        UnityEngine.Object.Destroy(plugin);
        Assert.Equal(0, PatchedMethods());
    }

    [Fact]
    public void LoadWithAMissingTargetAppliesNoPatchAndLogsTheError()
    {
        // The fixture's plug-in is removed first, so the load below is the only one whose patches
        // could be counted.
        UnityEngine.Object.Destroy(plugin);
        Harmony hider = new Harmony("tests.hider");
        // This prefix on this AccessTools.Method overload makes a lookup of
        // InventoryGui.UpdateContainer yield null, so one target of the load goes missing.
        hider.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.Method), new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) }), prefix: new HarmonyMethod(typeof(JobTests), nameof(HideUpdateContainer)));
        // Console output is captured because the error is read back from it below.
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        // The finally restores the console and removes the hider's patch even if the load throws,
        // so later lookups in the run behave normally again.
        try { UnityEngine.Object.Destroy(World.LoadPlugin()); }
        finally { Console.SetOut(console); hider.UnpatchAll("tests.hider"); }
        // One missing target leaves no patch at all, not the other 14.
        Assert.Equal(0, PatchedMethods());
        Assert.Contains("[Error  :Gold Pouch]", log.ToString());
        Assert.Contains("UpdateContainer", log.ToString());
    }

    /// <summary>
    /// Harmony binds __0 and __1 to the first two arguments by position. Returning false skips the
    /// original and makes __result the answer, while returning true lets every other lookup run
    /// unchanged.
    /// </summary>
    private static bool HideUpdateContainer(Type __0, string __1, ref MethodInfo __result)
    {
        if (__0 != typeof(InventoryGui) || __1 != "UpdateContainer") return true;
        __result = null;
        return false;
    }

    [Fact]
    public void PickupPutsValuablesInThePouchInBatches()
    {
        // Wood, the worn necklace and 30 relics fill all 32 cells, so the bag has no room left and
        // the asserts show where valuables go.
        bag.AddItem(World.Item("Wood", 5));
        ItemDrop.ItemData worn = World.Item("SilverNecklace", 1);
        worn.m_equipped = true;
        bag.AddItem(worn);
        for (int index = 0; index < 30; index++) bag.AddItem(World.Item("Relic", 1));
        // A stack of ordinary goods is refused, yet rubies fit because they are counted against
        // the pouch.
        Assert.False(bag.CanAddItem(World.Item("Wood", 50), 50));
        Assert.True(bag.CanAddItem(World.Item("Ruby", 3), 3));
        Assert.True(bag.AddItem(World.Item("Coins", 70000)));
        // 70000 coins land as 30000 + 30000 + 10000 in the pouch.
        Assert.Equal(new[] { 30000, 30000, 10000 }, Stacks(Pouch));
        // The bag still holds its 32 items, the equipped necklace among them.
        Assert.Equal(32, bag.GetAllItems().Count);
        Assert.Contains(worn, bag.GetAllItems());
    }

    [Fact]
    public void ValuablesTakenFromAChestGoToThePouchAndTheRestToTheBag()
    {
        Inventory chest = Chest(player).GetInventory();
        chest.AddItem(World.Item("Ruby", 3));
        chest.AddItem(World.Item("Amber", 4));
        chest.AddItem(World.Item("Wood", 2));
        ItemDrop.ItemData ruby = chest.GetItemAt(0, 0);
        // Two of the three rubies move and one stays in the chest; the final pouch shows that the
        // moved ones went there rather than to cell (0,0).
        Assert.True(bag.MoveItemToThis(chest, ruby, 2, 0, 0));
        Assert.Equal(1, ruby.m_stack);
        bag.MoveAll(chest);
        Assert.Empty(chest.GetAllItems());
        Assert.Equal("Wood", bag.GetAllItems().Single().m_dropPrefab.name);
        // The leftover ruby from MoveAll merges into the first ruby entry, and entries keep their
        // order of arrival.
        Assert.Equal(new[] { ("Ruby", 3), ("Amber", 4) }, Pouch.GetAllItems().Select(item => (item.m_dropPrefab.name, item.m_stack)));
    }

    [Fact]
    public void SweepMovesStrayValuablesButLeavesWithdrawnOnes()
    {
        ItemDrop.ItemData amber = World.Item("Amber", 2);
        // Adding to the list directly skips AddItem, leaving a stray valuable in the bag for the
        // sweep.
        bag.GetAllItems().Add(amber);
        PlayerLoop.RunFrame(1);
        Assert.Empty(bag.GetAllItems());
        // One of the two ambers is withdrawn into bag cell (0,0).
        Assert.True(bag.MoveItemToThis(Pouch, Pouch.GetAllItems()[0], 1, 0, 0));
        PlayerLoop.RunFrame(1);
        // The sweep leaves the withdrawn amber in the bag, so the pouch keeps only 1.
        Assert.Equal(1, bag.GetItemAt(0, 0).m_stack);
        Assert.Equal(new[] { 1 }, Stacks(Pouch));
    }

    [Fact]
    public void SpendingSeesThePouchAndTakesTheBagsPartFirst()
    {
        bag.AddItem(World.Item("Coins", 100));
        // These 30 coins go into the bag's list directly and stay in the bag, while the 100 above
        // went to the pouch.
        bag.GetAllItems().Add(World.Item("Coins", 30));
        Assert.Equal(130, bag.CountItems("$item_coins", -1, false));
        // The 100 are taken as 30 from the bag, then 70 from the pouch's 100, leaving 30.
        bag.RemoveItem("$item_coins", 100, -1, false);
        Assert.Empty(bag.GetAllItems());
        Assert.Equal(new[] { 30 }, Stacks(Pouch));
        bag.GetAllItems().Add(World.Item("Coins", 20));
        // The bag's 20 cover the whole cost, so the pouch stays at 30.
        bag.RemoveItem("$item_coins", 20, -1, false);
        Assert.Equal(new[] { 30 }, Stacks(Pouch));

        bag.AddItem(World.Item("Ruby", 2));
        ItemDrop.ItemData ruby = bag.GetItem("$item_ruby", -1, false);
        // GetItem hands back the pouch's own entry, not a copy.
        Assert.Same(Pouch.GetAllItems()[1], ruby);
        // Removing that entry through the bag takes it out of the pouch.
        Assert.True(bag.RemoveItem(ruby));
        Assert.Equal(new[] { 30 }, Stacks(Pouch));

        ItemDrop.ItemData cheated = World.Item("Amber", 1);
        cheated.m_cheated = true;
        bag.AddItem(cheated);
        Assert.True(bag.ItemCheated("$item_amber", -1, false));
        // Both the name form and the requirement form of ItemCheated see the cheated amber inside
        // the pouch.
        Assert.True(bag.ItemCheated(new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Amber").GetComponent<ItemDrop>() } }, -1, false));
        Assert.False(bag.ItemCheated("$item_coins", -1, false));
    }

    [Fact]
    public void StoreOffersAPouchValuableWhoseSaleFitsButNeverCoins()
    {
        StoreGui store = new GameObject("Store", typeof(StoreGui)).GetComponent<StoreGui>();
        // GetSellableItem is private, so it is reached through Traverse.
        Func<ItemDrop.ItemData> sellable = () => Traverse.Create(store).Method("GetSellableItem").GetValue<ItemDrop.ItemData>();
        bag.AddItem(World.Item("Wood", 5));
        bag.AddItem(World.Item("Coins", 500));
        World.AddPrefab("Crown", 100_000, 50);
        bag.AddItem(World.Item("Crown", 30_000));
        // The test expects no offer here: coins are never offered, and neither is the crown added
        // above.
        Assert.Null(sellable());
        bag.AddItem(World.Item("Ruby", 2));
        // The ruby, third pouch entry after coins and crown, is offered.
        Assert.Same(Pouch.GetAllItems()[2], sellable());
    }

    [Fact]
    public void SavedPouchIsReadBackKeepingWhatCannotBeRead()
    {
        bag.AddItem(World.Item("Coins", 500));
        bag.AddItem(World.Item("Ruby", 3));
        player.Save(new ZPackage());
        // Save stores the pouch as a string under SaveKey in the player's custom data.
        string saved = player.m_customData[SaveKey];

        Player next = Next(saved);
        Assert.Equal(500, next.GetInventory().CountItems("$item_coins", -1, false));
        Assert.Equal(3, next.GetInventory().CountItems("$item_ruby", -1, false));

        // With Ruby gone from the item database, the ruby entry cannot be read back.
        ObjectDB.instance.m_items.Remove(ObjectDB.instance.GetItemPrefab("Ruby"));
        next = Next(saved);
        Assert.Equal(500, next.GetInventory().CountItems("$item_coins", -1, false));
        next.Save(new ZPackage());
        // Saving again gives the very same string, so the unreadable ruby entry was kept, not
        // dropped.
        Assert.Equal(saved, next.m_customData[SaveKey]);

        next = Next("not a pouch");
        next.GetInventory().AddItem(World.Item("Coins", 5));
        // With a string that is not a pouch, the 5 coins stay in the bag.
        Assert.Single(next.GetInventory().GetAllItems());
        next.Save(new ZPackage());
        // The unreadable string is written back unchanged rather than overwritten.
        Assert.Equal("not a pouch", next.m_customData[SaveKey]);
    }

    private static Player Next(string saved)
    {
        // A new local player makes the plug-in load this player's pouch on its next call.
        Player.m_localPlayer = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        Player.m_localPlayer.m_customData[SaveKey] = saved;
        return Player.m_localPlayer;
    }

    [Fact]
    public void TombstoneTakesThePouchUnlessTheKeyKeepsIt()
    {
        bag.AddItem(World.Item("Wood", 5));
        bag.AddItem(World.Item("Coins", 20000));
        bag.AddItem(World.Item("Ruby", 45));
        Inventory tombstone = player.CreateTombStone().GetInventory();
        Assert.Equal(20000, tombstone.CountItems("$item_coins", -1, false));
        Assert.Equal(45, tombstone.CountItems("$item_ruby", -1, false));
        // Wood in row 0, then 21 coin and 3 ruby stacks in the rows added below the bag's 4.
        Assert.Equal(7, tombstone.GetHeight());
        // Both the pouch and the bag are empty after the tombstone, and the bag is back at its own
        // 4 rows.
        Assert.Empty(Pouch.GetAllItems());
        Assert.Empty(bag.GetAllItems());
        Assert.Equal(4, bag.GetHeight());

        bag.AddItem(World.Item("Coins", 100));
        // With global key 23 set, the tombstone gets nothing and the pouch keeps its 100 coins.
        ZoneSystem.instance.SetGlobalKey((GlobalKeys)23);
        Assert.Empty(player.CreateTombStone().GetInventory().GetAllItems());
        Assert.Equal(new[] { 100 }, Stacks(Pouch));
    }

    [Fact]
    public void PanelShowsEveryValuableInOrderAndMakesRoomForTheChest()
    {
        World.AddPrefab("Topaz", 10, 20);
        World.AddPrefab("RubyAmberBrooch", 10, 20);
        World.AddPrefab("Beryl", 10, 20);
        bag.AddItem(World.Item("Coins", 70000));
        bag.AddItem(World.Item("Ruby", 3));
        InventoryElement[] tiles = Open(null);
        // Tiles come in a fixed order that includes the prefabs added above.
        Assert.Equal(new[] { "Coins", "Amber", "Ruby", "RubyAmberBrooch", "SilverNecklace", "Beryl", "Topaz" }, tiles.Select(tile => tile.m_tooltip.m_topic));
        // Held counts are formatted with N0; tiles of valuables not held show no count.
        Assert.Equal(new[] { 70000.ToString("N0"), "", "3", "", "", "", "" }, tiles.Select(tile => tile.m_amount.text));
        // Only tiles of valuables not held show a sprite other than the item's own icon.
        Assert.Equal(new[] { false, true, false, true, true, true, true }, tiles.Select(tile => tile.m_icon.sprite != Icon(tile.m_tooltip.m_topic)));

        // The pouch stands from y 300 down to 144 (two rows of 70 and a margin of 8 on each side).
        gui.Show(Chest(player));
        // At y 250 the container overlaps the pouch, whose bottom is 144.
        gui.m_container.localPosition = new Vector3(200, 250, 0);
        PlayerLoop.RunFrame();
        PlayerLoop.RunFrame();
        // After two frames it is pushed down to 134, below the pouch.
        Assert.Equal(new Vector3(200, 134, 0), gui.m_container.localPosition);
        gui.m_player.localPosition = new Vector3(-500, -400, 0);
        PlayerLoop.RunFrame();
        // Once the player panel is moved away, the container goes back to its own 250.
        Assert.Equal(new Vector3(200, 250, 0), gui.m_container.localPosition);

        gui.Hide();
        PlayerLoop.RunFrame();
        // After hiding and one frame, the panel object is inactive.
        Assert.False(gui.m_player.parent.Find("GoldPouch").gameObject.activeSelf);
    }

    [Fact]
    public void TileClicksDragSplitFillAChestAndDeposit()
    {
        bag.AddItem(World.Item("Coins", 70000));
        InventoryElement[] tiles = Open(null);
        // A click picks up the first coin entry, but the drag amount is capped at 999 although the
        // entry holds 30000.
        Click(tiles[0]);
        Assert.Same(Pouch, GuiField<Inventory>("m_dragInventory"));
        Assert.Same(Pouch.GetAllItems()[0], GuiField<ItemDrop.ItemData>("m_dragItem"));
        Assert.Equal(999, GuiField<int>("m_dragAmount"));
        // A second click on the same tile puts the coins back: the drag ends and the stacks are
        // unchanged.
        Click(tiles[0]);
        Assert.Null(GuiField<Inventory>("m_dragInventory"));
        Assert.Equal(new[] { 30000, 30000, 10000 }, Stacks(Pouch));

        Click(tiles[0], KeyCode.RightShift);
        // Shift-clicking opens the split dialog with the same 999 cap.
        Assert.True(gui.m_splitDialog.IsActive);
        Assert.Same(Pouch.GetAllItems()[0], gui.m_splitDialog.m_item);
        Assert.Equal(999, gui.m_splitDialog.m_maxAmount);

        // Only an open chest of the player's own is filled: stacks of the same type first, then
        // empty cells, both in row-major order.
        Pouch.GetAllItems().RemoveRange(1, 2);
        // One entry of 1000 coins remains.
        Pouch.GetAllItems()[0].m_stack = 1000;
        Container chest = Chest(null);
        chest.GetInventory().AddItem(World.Item("Wood", 1));
        ItemDrop.ItemData partial = World.Item("Coins", 42);
        partial.m_gridPos = new Vector2i(3, 1);
        chest.GetInventory().GetAllItems().Add(partial);
        gui.Show(chest);
        Click(tiles[0], KeyCode.LeftAlt);
        // Alt-click does nothing while the chest has no owner, so it still holds only the 42.
        Assert.Equal(42, chest.GetInventory().CountItems("$item_coins", -1, false));
        chest.m_owner = player;
        Click(tiles[0], KeyCode.LeftControl);
        // The partial stack at (3,1) is topped up by 957 to 999, and the remaining 43 of 1000 go
        // to (1,0), the first empty cell after the wood at (0,0).
        Assert.Equal(999, chest.GetInventory().GetItemAt(3, 1).m_stack);
        Assert.Equal(43, chest.GetInventory().GetItemAt(1, 0).m_stack);
        Assert.Empty(Pouch.GetAllItems());

        ItemDrop.ItemData ruby = World.Item("Ruby", 3);
        bag.GetAllItems().Add(ruby);
        // SetupDragItem is private and is called by reflection to start dragging 3 rubies from the
        // bag.
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { ruby, bag, 3 });
        tiles[1].GetComponentsInChildren<SolreTec.GoldPouch.PouchPointer>(false)[0].OnDrop(null);
        // A drop on the amber tile leaves the rubies in the bag.
        Assert.Contains(ruby, bag.GetAllItems());
        tiles[2].GetComponentsInChildren<SolreTec.GoldPouch.PouchPointer>(false)[0].OnDrop(null);
        // A drop on the ruby tile deposits them and ends the drag.
        Assert.Empty(bag.GetAllItems());
        Assert.Equal(new[] { 3 }, Stacks(Pouch));
        Assert.Null(GuiField<Inventory>("m_dragInventory"));
    }

    [Fact]
    public void PouchDragDropsOnAnEmptyBagCellOnly()
    {
        bag.AddItem(World.Item("Wood", 5));
        bag.AddItem(World.Item("Coins", 5000));
        Click(Open(null)[0]);
        gui.UpdateContainer(player);
        Inventory from = GuiField<Inventory>("m_dragInventory");
        ItemDrop.ItemData item = GuiField<ItemDrop.ItemData>("m_dragItem");
        Assert.Same(Pouch, from);
        // Cell (0,0) holds wood, so the drop there is refused.
        Assert.False(gui.m_playerGrid.DropItem(from, item, 999, new Vector2i(0, 0)));
        Assert.True(gui.m_playerGrid.DropItem(from, item, 999, new Vector2i(2, 0)));
        // A frame lets the sweep run, and the coins dropped into the bag are left where they are.
        PlayerLoop.RunFrame(1);
        Assert.Equal(999, bag.GetItemAt(2, 0).m_stack);
        // 5000 - 999 = 4001 remain in the pouch.
        Assert.Equal(new[] { 4001 }, Stacks(Pouch));
    }
}
