/*
 * Keeps a separate per-character pouch Inventory beside the player's main inventory and uses
 * Harmony patches so eligible valuables entering the main inventory are deposited into the pouch,
 * while counts, lookups, removals, cheat checks and store sales on the main inventory also see the
 * pouch. Load builds the pouch lazily for the current local player from a base64 ZPackage in
 * m_customData, and the Save prefix writes it back. LateUpdate periodically sweeps stray valuables
 * out of the bag. On death, StageDeath appends pouch copies as extra grid rows so the tombstone
 * takes them, and FinishDeath settles what was taken. PouchView draws a five-column tile grid and
 * bumps of the shared revision counter tell it to repaint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SolreTec.GoldPouch
{
    /// <summary>
    /// Awake stores the single plugin object in the static instance so the static patch methods can
    /// log through its Logger.
    /// </summary>
    [BepInPlugin(Id, "Gold Pouch", "0.1.3")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Id = "SolreTec.GoldPouch";
        /// <summary>
        /// Key in the player's m_customData under which Save stores the pouch and Load reads it
        /// back.
        /// </summary>
        private const string SaveKey = Id + ".contents";
        /// <summary>
        /// Largest stack a single pouch entry may hold in Deposit; depositing 70,000 into an empty
        /// pouch yields entries of 30,000, 30,000 and 10,000.
        /// </summary>
        private const int BatchSize = 30_000;
        /// <summary>
        /// Looked up by name across all loaded assemblies; when no assembly defines it,
        /// EquipmentPanel is null and RefreshTheme skips those panels.
        /// </summary>
        private const string EquipmentPanelType = "EquipmentAndQuickSlots.EquipmentPanel";

        private static Plugin instance;
        /// <summary>
        /// Player the current pouch belongs to; when Load sees a different player it discards all
        /// pouch state and reads that player's save.
        /// </summary>
        private static Player owner;
        private static Inventory pouch;
        /// <summary>
        /// Set when the saved pouch could not be parsed; IsPlayerInventory then reports false and
        /// Save writes nothing, so the saved string in custom data is left as it was.
        /// </summary>
        private static bool blocked;
        /// <summary>
        /// True only between StageDeath and FinishDeath; it makes IsPlayerInventory false so the
        /// routing patches leave the temporary death copies in the bag, and it makes Save skip.
        /// </summary>
        private static bool stagingDeath;
        /// <summary>
        /// Forces the next LateUpdate sweep to run without waiting for nextSort; only Load sets it.
        /// </summary>
        private static bool inventoryDirty;
        private static float nextSort;
        /// <summary>
        /// Incremented on every pouch change; PouchView repaints only when this differs from its
        /// paintedRevision.
        /// </summary>
        private static int revision;
        /// <summary>
        /// Together with catalogCount, identifies the ObjectDB state the catalog was built from;
        /// Resolve rebuilds the catalog when either differs.
        /// </summary>
        private static ObjectDB catalogDatabase;
        private static int catalogCount;
        /// <summary>
        /// Maps an eligible item's shared name to its prefab; if several prefabs share a name, the
        /// last one in ObjectDB order wins.
        /// </summary>
        private static Dictionary<string, GameObject> catalog;
        /// <summary>
        /// Tile ordering used by SortRank; names not matched here sort after all of these.
        /// </summary>
        private static readonly string[] PreferredOrder = { "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace", "AncientCoin", "Grimvarn", "Solryth", "Veydris", "Draumyx" };
        /// <summary>
        /// Items the player moved from the pouch into the bag; the LateUpdate sweep leaves them in
        /// the bag until they leave the main inventory.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> withdrawn = new HashSet<ItemDrop.ItemData>();
        private static readonly Type EquipmentPanel = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(EquipmentPanelType, false)).FirstOrDefault(t => t != null);

        private Harmony harmony;

        /// <summary>
        /// Installs every patch; if any target overload is missing, Patch throws and the catch
        /// removes the patches already applied, so the plugin runs either fully patched or not at
        /// all.
        /// </summary>
        private void Awake()
        {
            instance = this;
            harmony = new Harmony(Id);
            try
            {
                Patch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }, "CanAdd");
                Patch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }, "Add");
                // The Move prefix reroutes incoming valuables, and the RememberWithdrawal postfix
                // runs for every move, including moves out of the pouch that the prefix lets
                // through.
                Patch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }, "Move", "RememberWithdrawal");
                Patch(typeof(Inventory), "MoveAll", new[] { typeof(Inventory) }, "TakeAll");
                Patch(typeof(InventoryGrid), "DropItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) }, "ProtectPouchDrag");
                Patch(typeof(Inventory), "CountItems", new[] { typeof(string), typeof(int), typeof(bool) }, null, "Count");
                Patch(typeof(Inventory), "GetItem", new[] { typeof(string), typeof(int), typeof(bool) }, null, "GetItem");
                // BeforeRemove and AfterRemove share the shortfall through Harmony's __state, so
                // the pouch covers only what the bag could not supply.
                Patch(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) }, "BeforeRemove", "AfterRemove");
                Patch(typeof(Inventory), "RemoveItem", new[] { typeof(ItemDrop.ItemData) }, "RemoveReference");
                Patch(typeof(Inventory), "ItemCheated", new[] { typeof(string), typeof(int), typeof(bool) }, null, "Cheated");
                Patch(typeof(Inventory), "ItemCheated", new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) }, null, "CraftCheated");
                Patch(typeof(StoreGui), "GetSellableItem", Type.EmptyTypes, null, "Sellable");
                Patch(typeof(Player), "Save", new[] { typeof(ZPackage) }, "Save");
                // FinishDeath is a finalizer rather than a postfix so the temporary copies are
                // removed and stagingDeath is cleared even when CreateTombStone throws.
                Patch(typeof(Player), "CreateTombStone", Type.EmptyTypes, "StageDeath", null, "FinishDeath");
                // The prefix and postfix pair swaps a pouch drag source out and back around
                // UpdateContainer.
                Patch(typeof(InventoryGui), "UpdateContainer", new[] { typeof(Player) }, "PreservePouchDrag", "RestorePouchDrag");
                Logger.LogInfo("Gold Pouch 0.1.3 loaded.");
            }
            catch (Exception error)
            {
                // Removes any patches applied before the failure so none of them run without the
                // rest.
                harmony.UnpatchAll(Id);
                Logger.LogError(error);
            }
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchAll(Id);
        }

        /// <summary>
        /// Resolves the exact overload by argument types and throws when it is absent, which
        /// Awake's catch relies on; a null hook name leaves that patch slot empty.
        /// </summary>
        private void Patch(Type type, string name, Type[] arguments, string prefix, string postfix = null, string finalizer = null)
        {
            MethodInfo method = AccessTools.Method(type, name, arguments);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            harmony.Patch(method, prefix: Hook(prefix), postfix: Hook(postfix), finalizer: Hook(finalizer));
        }

        private static HarmonyMethod Hook(string name)
        {
            // Priority.Last places each hook after other patches of the same kind on the same
            // method.
            return name == null ? null : new HarmonyMethod(AccessTools.Method(typeof(Plugin), name)) { priority = Priority.Last };
        }

        /// <summary>
        /// An item qualifies when it has a positive value or is coins, unless it is a quest item;
        /// equipped state is checked separately in CanRoute.
        /// </summary>
        private static bool Eligible(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && !item.m_shared.m_questItem && (item.m_shared.m_value > 0 || item.m_shared.m_name == "$item_coins");
        }

        /// <summary>
        /// True only for the local player's own main inventory, outside death staging, and only
        /// once Load succeeds; every routing patch therefore triggers the lazy load through this
        /// call.
        /// </summary>
        private static bool IsPlayerInventory(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            return !stagingDeath && player && ReferenceEquals(inventory, player.GetInventory()) && Load(player);
        }

        /// <summary>
        /// Returns whether the pouch is usable. Saved format: version 1, an item count, then one
        /// byte array per item holding that item's own Save output. Entries whose prefab hash no
        /// longer resolves are kept as raw bytes in missingItems so Save writes them back
        /// unchanged.
        /// </summary>
        private static bool Load(Player player)
        {
            // Same player: nothing is reloaded; the result only reflects whether the earlier load
            // failed.
            if (ReferenceEquals(owner, player)) return !blocked;
            // Without ObjectDB, saved items cannot be matched to prefabs, so owner stays unset and
            // the next call tries again.
            if (!ObjectDB.instance) return false;
            owner = player;
            pouch = new Inventory("Gold Pouch", null, 1, 1);
            blocked = false;
            inventoryDirty = true;
            withdrawn.Clear();
            revision++;
            missingItems.Clear();
            if (!player.m_customData.TryGetValue(SaveKey, out string data)) return true;
            try
            {
                ZPackage package = new ZPackage(Convert.FromBase64String(data));
                if (package.ReadInt() != 1) throw new InvalidOperationException("Unknown pouch save version.");
                int count = package.ReadInt();
                for (int index = 0; index < count; index++)
                {
                    byte[] itemData = package.ReadByteArray();
                    ItemDrop.ItemData item = new ItemDrop.ItemData();
                    // The returned hash identifies the item's prefab and is looked up just below.
                    int hash = ItemDrop.ItemData.Load(new ZPackage(itemData), item, (Version.Item)110);
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                    if (!prefab) { missingItems.Add(itemData); continue; }
                    item.m_dropPrefab = prefab;
                    // The shared definition comes from the current prefab, so the loaded item
                    // matches the running game's data.
                    item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                    // Added straight to the list, bypassing the patched AddItem, so loading never
                    // goes through Deposit merging.
                    pouch.GetAllItems().Add(item);
                }
                return true;
            }
            catch (Exception error)
            {
                // The pouch object stays assigned but is never used while blocked is set, and Save
                // then skips this player.
                blocked = true;
                instance.Logger.LogError("Could not read Gold Pouch save. Preserving the original data. " + error);
                return false;
            }
        }

        /// <summary>
        /// Prefix on Player.Save, so the custom data entry is updated before the player is
        /// serialized. The count covers live entries plus the raw missing entries that are appended
        /// after them, so a load followed by a save keeps those entries too.
        /// </summary>
        private static void Save(Player __instance)
        {
            if (!ReferenceEquals(__instance, owner) || blocked || stagingDeath) return;
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(pouch.GetAllItems().Count + missingItems.Count);
            foreach (ItemDrop.ItemData item in pouch.GetAllItems())
            {
                ZPackage itemData = new ZPackage();
                item.Save(itemData);
                package.Write(itemData.GetArray());
            }
            foreach (byte[] item in missingItems) package.Write(item);
            __instance.m_customData[SaveKey] = Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// Returns the registered prefab for an eligible item: first by the exact drop prefab name,
        /// otherwise by the shared name through the cached catalog. It returns null for ineligible
        /// or unknown items, which CanRoute treats as false.
        /// </summary>
        private static GameObject Resolve(ItemDrop.ItemData item)
        {
            ObjectDB database = ObjectDB.instance;
            if (!database || !Eligible(item)) return null;
            if (catalogDatabase != database || catalogCount != database.m_items.Count)
            {
                catalogDatabase = database;
                catalogCount = database.m_items.Count;
                catalog = new Dictionary<string, GameObject>(StringComparer.Ordinal);
                foreach (GameObject prefab in database.m_items)
                {
                    ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop && Eligible(drop.m_itemData)) catalog[drop.m_itemData.m_shared.m_name] = prefab;
                }
            }
            if (item.m_dropPrefab)
            {
                GameObject exact = database.GetItemPrefab(Utils.GetPrefabName(item.m_dropPrefab));
                if (exact) return exact;
            }
            return catalog.TryGetValue(item.m_shared.m_name, out GameObject matched) ? matched : null;
        }

        /// <summary>
        /// The item must qualify, must not be equipped, the target must be the loaded local player
        /// inventory, and a prefab must resolve; Deposit relies on that prefab to merge stacks.
        /// </summary>
        private static bool CanRoute(Inventory inventory, ItemDrop.ItemData item)
        {
            return Eligible(item) && !item.m_equipped && IsPlayerInventory(inventory) && Resolve(item);
        }

        /// <summary>
        /// Draws or hides the pouch every frame, then at most every 0.35 seconds, or at once after
        /// a load, moves routable items from the bag into the pouch. Dead players are skipped. The
        /// list is walked backwards so removing an entry does not shift the ones still to be
        /// visited.
        /// </summary>
        private void LateUpdate()
        {
            if (InventoryGui.instance) Draw(InventoryGui.instance);
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || !Load(player) || (!inventoryDirty && Time.unscaledTime < nextSort)) return;
            inventoryDirty = false;
            nextSort = Time.unscaledTime + 0.35f;
            Inventory main = player.GetInventory();
            // Forgets withdrawn items that are no longer in the bag, so the set stays small and an
            // item that is later picked up again is routed normally.
            withdrawn.RemoveWhere((ItemDrop.ItemData item) => !main.ContainsItem(item));
            List<ItemDrop.ItemData> items = main.GetAllItems();
            for (int index = items.Count - 1; index >= 0; index--)
            {
                ItemDrop.ItemData item = items[index];
                if (!withdrawn.Contains(item) && CanRoute(main, item))
                {
                    // Deposit stores clones or adds to existing entries, never the object itself,
                    // so the patched RemoveItem below finds it outside the pouch and removes it
                    // from the bag.
                    Deposit(main, item, item.m_stack);
                    main.RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// Postfix on MoveItemToThis. When the source is the pouch and the destination is the
        /// player's bag, the item now in the target cell (arguments 3 and 4 are its coordinates) is
        /// marked as withdrawn so the sweep leaves it there. Any move out of the pouch, including
        /// into a chest, bumps revision.
        /// </summary>
        private static void RememberWithdrawal(Inventory __instance, Inventory __0, int __3, int __4)
        {
            if (pouch == null || !ReferenceEquals(pouch, __0)) return;
            if (IsPlayerInventory(__instance))
            {
                ItemDrop.ItemData item = __instance.GetItemAt(__3, __4);
                if (item != null) withdrawn.Add(item);
            }
            revision++;
        }

        /// <summary>
        /// Adds amount copies of item to the pouch without touching the source; callers remove the
        /// same amount themselves. An entry is topped up only when prefab, quality, variant, world
        /// level, cheated flag and crafter all match and neither side has custom data. For example,
        /// an entry of 29,000 coins plus a deposit of 5,000 gives 30,000 and a new entry of 4,000.
        /// The given inventory is then notified through its private Changed method.
        /// </summary>
        private static void Deposit(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            GameObject prefab = Resolve(item);
            List<ItemDrop.ItemData> items = pouch.GetAllItems();
            foreach (ItemDrop.ItemData existing in items)
            {
                if (existing.m_dropPrefab != prefab || existing.m_quality != item.m_quality || existing.m_variant != item.m_variant || existing.m_worldLevel != item.m_worldLevel || existing.m_cheated != item.m_cheated || existing.m_customData.Count != 0 || item.m_customData.Count != 0 || existing.m_crafterID != item.m_crafterID || existing.m_crafterName != item.m_crafterName) continue;
                int added = Math.Min(BatchSize - existing.m_stack, amount);
                existing.m_stack += added;
                amount -= added;
                if (amount == 0)
                    break;
            }
            while (amount > 0)
            {
                ItemDrop.ItemData batch = item.Clone();
                batch.m_dropPrefab = prefab;
                // Pouch entries are kept as a plain list, not laid out on the 1x1 grid, so no cell
                // position is assigned.
                batch.m_gridPos = new Vector2i(-1, -1);
                batch.m_stack = Math.Min(BatchSize, amount);
                batch.m_equipped = false;
                items.Add(batch);
                amount -= batch.m_stack;
            }
            revision++;
            Changed.Invoke(inventory, new object[] { true, item.m_cheated && !Achievements.IsCheatedAtAll() });
        }

        /// <summary>
        /// Reports room for every routable item regardless of free bag cells, since such items end
        /// up in the pouch.
        /// </summary>
        private static bool CanAdd(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            if (!CanRoute(__instance, __0)) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Routes the whole stack into the pouch instead of the bag. Empty stacks, and objects
        /// already held by the bag or pouch, fall through to the original so they are not
        /// duplicated.
        /// </summary>
        private static bool Add(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            if (!CanRoute(__instance, __0) || __0.m_stack <= 0 || __instance.ContainsItem(__0) || pouch.ContainsItem(__0)) return true;
            Deposit(__instance, __0, __0.m_stack);
            __result = true;
            return false;
        }

        /// <summary>
        /// Prefix for moves from another inventory into the bag: deposits the smaller of the
        /// requested amount and the stack, then removes that much from the source. Moves from the
        /// pouch itself, or within one inventory, run unchanged, which is how dragging out of the
        /// pouch works.
        /// </summary>
        private static bool Move(Inventory __instance, Inventory __0, ItemDrop.ItemData __1, int __2, ref bool __result)
        {
            if (!CanRoute(__instance, __1) || ReferenceEquals(__0, __instance) || ReferenceEquals(__0, pouch) || !__0.ContainsItem(__1) || __2 <= 0) return true;
            int amount = Math.Min(__2, __1.m_stack);
            Deposit(__instance, __1, amount);
            __0.RemoveItem(__1, amount);
            // Once the object is no longer in the source, its stack is set to zero so the
            // reference held for the move shows nothing left.
            if (!__0.ContainsItem(__1)) __1.m_stack = 0;
            __result = true;
            return false;
        }

        /// <summary>
        /// Prefix on MoveAll: routable items are taken from the other inventory into the pouch
        /// first, and the original then moves whatever remains. The array copy lets items be
        /// removed during the loop.
        /// </summary>
        private static void TakeAll(Inventory __instance, Inventory __0)
        {
            if (ReferenceEquals(__instance, __0) || !IsPlayerInventory(__instance)) return;
            foreach (ItemDrop.ItemData item in __0.GetAllItems().ToArray())
            {
                if (!CanRoute(__instance, item)) continue;
                Deposit(__instance, item, item.m_stack);
                __0.RemoveItem(item);
            }
        }

        /// <summary>
        /// When an item dragged from the pouch is dropped on the grid, dropping onto an empty cell
        /// or onto a stackable item of the same type goes ahead; any other occupied cell is refused
        /// and the original is skipped.
        /// </summary>
        private static bool ProtectPouchDrag(InventoryGrid __instance, Inventory __0, ItemDrop.ItemData __1, Vector2i __3, ref bool __result)
        {
            if (pouch == null || !ReferenceEquals(__0, pouch)) return true;
            ItemDrop.ItemData target = __instance.GetInventory().GetItemAt(__3.x, __3.y);
            if (target == null || target.IsSameType(__1) && target.m_shared.m_maxStackSize > 1) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Adds matching pouch stacks to the bag's count, summing in long and clamping;
        /// 2,147,000,000 in the bag plus 1,000,000 in the pouch reports int.MaxValue.
        /// </summary>
        private static void Count(Inventory __instance, string __0, int __1, bool __2, ref int __result)
        {
            if (__0 == null || !IsPlayerInventory(__instance)) return;
            long total = __result + pouch.GetAllItems().Where(i => Matches(i, __0, __1, __2)).Sum(i => (long)i.m_stack);
            __result = (int)Math.Min(int.MaxValue, total);
        }

        /// <summary>
        /// Falls back to the pouch only when the bag itself has no match.
        /// </summary>
        private static void GetItem(Inventory __instance, string __0, int __1, bool __2, ref ItemDrop.ItemData __result)
        {
            if (__result == null && IsPlayerInventory(__instance)) __result = pouch.GetItem(__0, __1, __2);
        }

        /// <summary>
        /// Computes how much the bag cannot supply before the original runs; removing 100 coins
        /// with 30 in the bag stores 70, and AfterRemove takes those 70 from the pouch after the
        /// original has taken the 30.
        /// </summary>
        private static void BeforeRemove(Inventory __instance, string __0, int __1, int __2, bool __3, out int __state)
        {
            __state = IsPlayerInventory(__instance) && __1 > 0 ? Math.Max(0, __1 - __instance.GetAllItems().Where(i => Matches(i, __0, __2, __3)).Sum(i => i.m_stack)) : 0;
        }

        private static void AfterRemove(string __0, int __2, bool __3, int __state)
        {
            if (__state <= 0) return;
            pouch.RemoveItem(__0, __state, __2, __3);
            revision++;
        }

        /// <summary>
        /// A negative quality matches any quality; with the world-level flag set, only items at or
        /// above the game's current world level match.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel)
        {
            return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);
        }

        /// <summary>
        /// When the object handed to RemoveItem is a pouch entry, for example one returned by the
        /// GetItem fallback, it is removed from the pouch and the original is skipped.
        /// </summary>
        private static bool RemoveReference(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            if (!IsPlayerInventory(__instance) || !pouch.ContainsItem(__0)) return true;
            __result = pouch.RemoveItem(__0);
            revision++;
            return false;
        }

        private static void Cheated(Inventory __instance, string __0, int __1, bool __2, ref bool __result)
        {
            // Only consulted when the bag itself reported no cheated match.
            if (!__result && IsPlayerInventory(__instance)) __result = pouch.ItemCheated(__0, __1, __2);
        }

        private static void CraftCheated(Inventory __instance, Piece.Requirement[] __0, int __1, bool __2, ref bool __result)
        {
            // A recipe counts as cheated when any requirement's resource item is marked cheated in
            // the pouch.
            if (!__result && IsPlayerInventory(__instance)) __result = __0.Any(r => r != null && r.m_resItem && pouch.ItemCheated(r.m_resItem.m_itemData.m_shared.m_name, __1, __2));
        }

        /// <summary>
        /// When the store finds nothing to sell in the bag, offers the first non-coin pouch entry
        /// whose total value fits in an int; a value of 20 with a stack of 30,000 gives 600,000 and
        /// passes.
        /// </summary>
        private static void Sellable(ref ItemDrop.ItemData __result)
        {
            if (__result != null || !Player.m_localPlayer || !Load(Player.m_localPlayer)) return;
            __result = pouch.GetAllItems().FirstOrDefault(i => i.m_shared.m_name != "$item_coins" && i.m_shared.m_value > 0 && i.m_shared.m_value <= int.MaxValue / i.m_stack);
        }

        /// <summary>
        /// State handed from StageDeath to FinishDeath: the main inventory, its original height,
        /// and each pouch entry paired with a copy placed in the bag.
        /// </summary>
        private sealed class DeathTransfer
        {
            public Inventory Main;
            public int Height;
            public readonly List<KeyValuePair<ItemDrop.ItemData, ItemDrop.ItemData>> Copies = new List<KeyValuePair<ItemDrop.ItemData, ItemDrop.ItemData>>();
        }

        /// <summary>
        /// Prefix on CreateTombStone for the local player with a loaded, non-empty pouch, unless
        /// the global key tested here is set. Copies split into stacks of the item's max stack
        /// size, clamped to 1 to 65535, are placed row-major in new rows below the grid, which is
        /// then heightened through reflection.
        /// </summary>
        private static void StageDeath(Player __instance, out DeathTransfer __state)
        {
            __state = null;
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !Load(__instance) || pouch.GetAllItems().Count == 0 || ZoneSystem.instance.GetGlobalKey((GlobalKeys)23)) return;
            Inventory main = __instance.GetInventory();
            int height = main.GetHeight();
            int width = (int)InventoryWidth.GetValue(main);
            __state = new DeathTransfer { Main = main, Height = height };
            // From here on the routing patches leave the copies in the bag, so they are not
            // deposited back into the pouch.
            stagingDeath = true;
            int gridIndex = 0;
            foreach (ItemDrop.ItemData item in pouch.GetAllItems())
            {
                int maxStack = Math.Max(1, Math.Min(ushort.MaxValue, item.m_shared.m_maxStackSize));
                // Stops early once rows would reach 255 or the bag would reach 65535 items;
                // whatever was not copied simply stays in the pouch.
                for (int stack = item.m_stack; stack > 0 && width > 0 && height + gridIndex / width < 255 && main.GetAllItems().Count < ushort.MaxValue; gridIndex++)
                {
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_stack = Math.Min(maxStack, stack);
                    copy.m_gridPos = new Vector2i(gridIndex % width, height + gridIndex / width);
                    main.GetAllItems().Add(copy);
                    __state.Copies.Add(new KeyValuePair<ItemDrop.ItemData, ItemDrop.ItemData>(item, copy));
                    stack -= copy.m_stack;
                }
            }
            // Covers the last used row; with width 8, height 4 and 19 copies, the last index 18
            // sits in row 6 and the height becomes 4 + 18 / 8 + 1 = 7.
            if (gridIndex > 0) InventoryHeight.SetValue(main, height + (gridIndex - 1) / width + 1);
        }

        /// <summary>
        /// Finalizer, so it runs even if the original threw; returning __exception unchanged lets
        /// any error continue. Copies still in the bag were not taken and are removed; for copies
        /// that are gone, their amount is subtracted from the pouch entry, and emptied entries are
        /// dropped.
        /// </summary>
        private static Exception FinishDeath(Exception __exception, DeathTransfer __state)
        {
            if (__state == null) return __exception;
            try
            {
                foreach (KeyValuePair<ItemDrop.ItemData, ItemDrop.ItemData> copy in __state.Copies)
                {
                    if (!__state.Main.GetAllItems().Remove(copy.Value)) copy.Key.m_stack -= copy.Value.m_stack;
                }
                pouch.GetAllItems().RemoveAll(item => item.m_stack <= 0);
                InventoryHeight.SetValue(__state.Main, __state.Height);
                Changed.Invoke(__state.Main, new object[] { false, false });
            }
            finally { stagingDeath = false; }
            return __exception;
        }

        /// <summary>
        /// Before UpdateContainer, a drag that started in the pouch is presented as a drag from the
        /// player's bag; RestorePouchDrag puts the pouch back afterwards unless the drag was
        /// cleared meanwhile.
        /// </summary>
        private static void PreservePouchDrag(InventoryGui __instance, Player __0, out bool __state)
        {
            __state = pouch != null && ReferenceEquals(DragInventory.GetValue(__instance), pouch);
            if (__state) DragInventory.SetValue(__instance, __0.GetInventory());
        }

        private static void RestorePouchDrag(InventoryGui __instance, bool __state)
        {
            if (__state && DragInventory.GetValue(__instance) != null) DragInventory.SetValue(__instance, pouch);
        }

        /// <summary>
        /// Raw item bytes from the save whose prefab could not be found, kept only so Save can
        /// write them back.
        /// </summary>
        private static readonly List<byte[]> missingItems = new List<byte[]>();
        /// <summary>
        /// Private game members reached by reflection for drag handling, split dialogs, inventory
        /// notification and grid resizing.
        /// </summary>
        private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed");
        private static readonly MethodInfo Drag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly MethodInfo Split = AccessTools.Method(typeof(InventoryGui), "ShowSplitDialog");
        private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        private static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo InventoryHeight = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo InventoryWidth = AccessTools.Field(typeof(Inventory), "m_width");

        /// <summary>
        /// Hides the panel when there is no player, the inventory is closed or the pouch cannot
        /// load. The view is recreated, releasing the old gray icons, when the GUI object changes
        /// or its panel has been destroyed.
        /// </summary>
        private static void Draw(InventoryGui __instance)
        {
            if (!Player.m_localPlayer || !InventoryGui.IsVisible() || !Load(Player.m_localPlayer))
            {
                if (view != null && view.Panel) view.Hide();
                return;
            }
            if (view == null || !view.Panel || view.Gui != __instance)
            {
                if (view != null) view.ReleaseIcons();
                view = new PouchView(__instance);
            }
            view.Update();
        }

        private static PouchView view;

        /// <summary>
        /// Draws one tile for every eligible prefab in ObjectDB, held or not, on a panel placed
        /// beside the player grid. cells, grayIcons and prefabs are parallel lists indexed by tile,
        /// and grayIcons may hold null where graying failed.
        /// </summary>
        private sealed class PouchView
        {
            public readonly InventoryGui Gui;
            public readonly RectTransform Panel;
            private readonly RectTransform parent;
            private readonly Image background;
            private Image inventorySkin;
            private float nextThemeScan;
            private readonly float spacing;
            private int paintedRevision = -1;
            /// <summary>
            /// Set to -1 while hidden; the first Update after opening only records the frame, so
            /// positioning and display start on the next call.
            /// </summary>
            private int openFrame = -1;
            /// <summary>
            /// previousChest is where the container stood before this view moved it, shiftedChest
            /// is where it was moved to, and shifted says whether that move is in effect.
            /// </summary>
            private Vector3 previousChest;
            private Vector3 shiftedChest;
            private bool shifted;
            private readonly List<RectTransform> adjacent = new List<RectTransform>();
            private readonly List<InventoryElement> cells = new List<InventoryElement>();
            private readonly List<Sprite> grayIcons = new List<Sprite>();
            private readonly List<GameObject> prefabs = new List<GameObject>();
            private readonly Vector3[] corners = new Vector3[4];
            private ObjectDB database;
            private int itemCount = -1;

            /// <summary>
            /// Tile spacing is at least 32. The panel's pivot is its top-left corner, it starts
            /// inactive, and its background takes no raycasts so clicks reach the tiles; the brown
            /// color applies until a matching skin is found.
            /// </summary>
            public PouchView(InventoryGui gui)
            {
                Gui = gui;
                parent = gui.m_player.parent as RectTransform;
                spacing = Mathf.Max(32, gui.m_playerGrid.m_elementSpace);
                Panel = new GameObject("GoldPouch", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                Panel.SetParent(parent, false);
                Panel.pivot = new Vector2(0, 1);
                background = Panel.GetComponent<Image>();
                Panel.gameObject.SetActive(false);
                background.raycastTarget = false;
                background.color = new Color(0.24f, 0.16f, 0.1f, 1);
            }

            /// <summary>
            /// Copies the look of a native panel image, writing each property only when it differs
            /// because this runs on every Position call.
            /// </summary>
            private void MatchBackground(Image native)
            {
                if (!native || !native.overrideSprite) return;
                if (background.sprite != native.overrideSprite) background.sprite = native.overrideSprite;
                if (background.type != native.type) background.type = native.type;
                if (background.material != native.material) background.material = native.material;
                if (background.color != native.color) background.color = native.color;
                if (!Mathf.Approximately(background.pixelsPerUnitMultiplier, native.pixelsPerUnitMultiplier)) background.pixelsPerUnitMultiplier = native.pixelsPerUnitMultiplier;
            }

            /// <summary>
            /// Rebuilds all tiles when ObjectDB changes: eligible prefabs are ordered by SortRank
            /// then name and laid out five per row with an 8-unit margin. Index 7 lands in column
            /// 2, row 1, centered at (8 + 2.5 * spacing, -8 - 1.5 * spacing), and 12 tiles give (12
            /// + 4) / 5 = 3 rows.
            /// </summary>
            private void Rebuild()
            {
                ReleaseIcons();
                // Forces the new tiles to be painted on the next Update.
                paintedRevision = -1;
                foreach (InventoryElement cell in cells) UnityEngine.Object.Destroy(cell.gameObject);
                cells.Clear();
                database = ObjectDB.instance;
                itemCount = database.m_items.Count;
                prefabs.Clear();
                prefabs.AddRange(database.m_items.Where(p => p && Eligible(p.GetComponent<ItemDrop>() ? p.GetComponent<ItemDrop>().m_itemData : null)).OrderBy(p => SortRank(p.name)).ThenBy(p => p.name, StringComparer.Ordinal));
                instance.Logger.LogInfo("Gold Pouch tiles (" + prefabs.Count + "): " + string.Join(", ", prefabs.Select(p => p.name)));
                for (int index = 0; index < prefabs.Count; index++)
                {
                    GameObject prefab = prefabs[index];
                    InventoryElement element = UnityEngine.Object.Instantiate(Gui.m_playerGrid.m_elementPrefab, Panel).GetComponent<InventoryElement>();
                    cells.Add(element);
                    grayIcons.Add(GrayIcon(prefab.GetComponent<ItemDrop>().m_itemData.GetIcon()));
                    element.Initialize(index % 5, index / 5);
                    RectTransform rect = (RectTransform)element.transform;
                    rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
                    rect.pivot = new Vector2(.5f, .5f);
                    rect.anchoredPosition = new Vector2(8 + spacing * (index % 5 + .5f), -8 - spacing * (index / 5 + .5f));
                    Transform binding = rect.Find("binding");
                    if (binding) binding.gameObject.SetActive(false);
                    // A nearly transparent overlay covering the tile takes the pointer input and
                    // forwards its two flags to Select for this tile's prefab.
                    GameObject surface = new GameObject("PouchPointer", typeof(RectTransform), typeof(Image), typeof(PouchPointer));
                    RectTransform surfaceRect = (RectTransform)surface.transform;
                    surfaceRect.SetParent(rect, false);
                    surfaceRect.anchorMin = Vector2.zero;
                    surfaceRect.anchorMax = Vector2.one;
                    surfaceRect.offsetMin = surfaceRect.offsetMax = Vector2.zero;
                    surface.GetComponent<Image>().color = new Color(1, 1, 1, .01f);
                    // prefab is declared inside the loop, so each tile's callback captures its own
                    // prefab.
                    surface.GetComponent<PouchPointer>().Select = (split, transfer) => Select(prefab, split, transfer);
                    if (element.m_equiped) element.m_equiped.enabled = false;
                    if (element.m_queued) element.m_queued.enabled = false;
                    if (element.m_noteleport) element.m_noteleport.enabled = false;
                    if (element.m_food) element.m_food.enabled = false;
                    if (element.m_quality) element.m_quality.enabled = false;
                    if (element.m_selected) element.m_selected.SetActive(false);
                    if (element.m_durability) element.m_durability.gameObject.SetActive(false);
                }
                Panel.sizeDelta = new Vector2(spacing * 5 + 16, 16 + spacing * ((prefabs.Count + 4) / 5));
            }

            /// <summary>
            /// Destroys both the textures and the sprites created by GrayIcon.
            /// </summary>
            public void ReleaseIcons()
            {
                foreach (Sprite sprite in grayIcons) if (sprite) { UnityEngine.Object.Destroy(sprite.texture); UnityEngine.Object.Destroy(sprite); }
                grayIcons.Clear();
            }

            /// <summary>
            /// Copies the sprite's rectangle out of its texture through a temporary render texture,
            /// reads it back and converts it to gray. The weights 54, 183 and 19 sum to 256, so the
            /// shift by 8 keeps values in 0 to 255: white gives (256 * 255) &gt;&gt; 8 = 255. It
            /// returns null without a graphics device or on any error, and always restores the
            /// previously active render texture.
            /// </summary>
            private static Sprite GrayIcon(Sprite source)
            {
                if (!source || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
                RenderTexture previous = RenderTexture.active;
                RenderTexture rendered = null;
                Texture2D texture = null;
                try
                {
                    Rect rect = source.textureRect;
                    int width = Mathf.RoundToInt(rect.width), height = Mathf.RoundToInt(rect.height);
                    if (width <= 0 || height <= 0) return null;
                    // Sprites in a packed atlas are not contiguous; unpack the exact source rectangle before graying it.
                    Texture2D atlas = source.texture;
                    rendered = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                    // Scale and offset are in texture fractions; a 64x64 sprite at (128, 0) in a
                    // 512x512 atlas uses scale 0.125 and offset (0.25, 0).
                    Graphics.Blit(atlas, rendered, new Vector2(rect.width / atlas.width, rect.height / atlas.height), new Vector2(rect.x / atlas.width, rect.y / atlas.height));
                    RenderTexture.active = rendered;
                    texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                    texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    Color32[] pixels = texture.GetPixels32();
                    for (int index = 0; index < pixels.Length; index++)
                    {
                        Color32 pixel = pixels[index];
                        byte value = (byte)((54 * pixel.r + 183 * pixel.g + 19 * pixel.b) >> 8);
                        pixels[index] = new Color32(value, value, value, pixel.a);
                    }
                    texture.SetPixels32(pixels);
                    // Uploads the gray pixels and drops the CPU-side copy, since the pixels are
                    // not read again.
                    texture.Apply(false, true);
                    return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f));
                }
                catch (Exception)
                {
                    if (texture) UnityEngine.Object.Destroy(texture);
                    return null;
                }
                finally
                {
                    RenderTexture.active = previous;
                    if (rendered) RenderTexture.ReleaseTemporary(rendered);
                }
            }

            /// <summary>
            /// An exact, case-insensitive name match gives that entry's index; otherwise the last
            /// listed entry contained in the name wins, so "AmberPearlBig" ranks 2 through
            /// "AmberPearl" rather than 1 through "Amber"; anything else sorts last.
            /// </summary>
            private static int SortRank(string name)
            {
                int rank = Array.FindIndex(PreferredOrder, p => string.Equals(name, p, StringComparison.OrdinalIgnoreCase));
                if (rank < 0) rank = Array.FindLastIndex(PreferredOrder, p => name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
                return rank >= 0 ? rank : PreferredOrder.Length;
            }

            /// <summary>
            /// With a drag in progress, clicking a tile cancels a drag that started in the pouch,
            /// or deposits the dragged amount when the dragged item resolves to this tile's prefab.
            /// Without a drag, split opens the split dialog, transfer fills an open chest the
            /// player owns, and a plain click starts a drag of up to one max stack.
            /// </summary>
            private void Select(GameObject prefab, bool split, bool transfer)
            {
                Inventory source = DragInventory.GetValue(Gui) as Inventory;
                if (source != null)
                {
                    ItemDrop.ItemData dragged = DragItem.GetValue(Gui) as ItemDrop.ItemData;
                    Inventory main = Player.m_localPlayer.GetInventory();
                    // Resets the drag with a null item and inventory.
                    if (ReferenceEquals(source, pouch)) { Drag.Invoke(Gui, new object[] { null, null, 1 }); return; }
                    if (CanRoute(main, dragged) && Resolve(dragged) == prefab && source.ContainsItem(dragged))
                    {
                        int amount = Math.Min(dragged.m_stack, (int)DragAmount.GetValue(Gui));
                        if (amount > 0) { Deposit(main, dragged, amount); source.RemoveItem(dragged, amount); Drag.Invoke(Gui, new object[] { null, null, 1 }); }
                    }
                    return;
                }
                ItemDrop.ItemData item = pouch.GetAllItems().FirstOrDefault(i => i.m_dropPrefab == prefab);
                if (item == null) return;
                if (split && item.m_stack > 1)
                {
                    if (Gui.m_splitDialog.IsActive) return;
                    Split.Invoke(Gui, new object[] { item, pouch });
                    // The dialog is capped at one max stack, or the whole entry if it is smaller.
                    Gui.m_splitDialog.UpdateLimits(Math.Min(item.m_stack, Math.Max(1, item.m_shared.m_maxStackSize)), false);
                }
                else if (transfer)
                {
                    Container currentChest = CurrentContainer.GetValue(Gui) as Container;
                    if (currentChest && Gui.m_container.gameObject.activeInHierarchy && currentChest.IsOwner()) TransferToChest(prefab, currentChest.GetInventory());
                }
                else Drag.Invoke(Gui, new object[] { item, pouch, Math.Min(item.m_stack, item.m_shared.m_maxStackSize) });
            }

            /// <summary>
            /// Two passes per matching pouch entry: the first tops up same-type stacks in the
            /// chest, the second fills empty cells, both in row-major order. A slot holding 42 of a
            /// 50-stack item takes 8. The loops stop once the entry's stack reaches zero, and each
            /// move passes through the patched MoveItemToThis.
            /// </summary>
            private static void TransferToChest(GameObject prefab, Inventory destination)
            {
                int width = destination.GetWidth(), height = destination.GetHeight();
                foreach (ItemDrop.ItemData item in pouch.GetAllItems().Where(item => item.m_dropPrefab == prefab).ToArray())
                {
                    int max = Math.Max(1, item.m_shared.m_maxStackSize);
                    for (int pass = 0; pass < 2 && item.m_stack > 0; pass++) for (int y = 0; y < height && item.m_stack > 0; y++) for (int x = 0; x < width && item.m_stack > 0; x++)
                    {
                        ItemDrop.ItemData destinationItem = destination.GetItemAt(x, y);
                        int room = pass == 0 && destinationItem != null && destinationItem.IsSameType(item) ? max - destinationItem.m_stack : pass == 1 && destinationItem == null ? max : 0;
                        if (room > 0) destination.MoveItemToThis(pouch, item, Math.Min(room, item.m_stack), x, y);
                    }
                }
            }

            public void Hide()
            {
                RestoreChest();
                openFrame = -1;
                if (Panel.gameObject.activeSelf) Panel.gameObject.SetActive(false);
            }

            /// <summary>
            /// Restores the container only while it still sits where this view put it, so a
            /// position set by anything else is left alone.
            /// </summary>
            private void RestoreChest()
            {
                // Only undo our own shift.
                if (shifted && Gui && Gui.m_container.localPosition == shiftedChest) Gui.m_container.localPosition = previousChest;
                shifted = false;
            }

            /// <summary>
            /// Returns the rectangle in the parent's local space, from world corner 0 (bottom-left)
            /// and corner 2 (top-right).
            /// </summary>
            private Rect Bounds(RectTransform rect)
            {
                rect.GetWorldCorners(corners);
                Vector3 a = parent.InverseTransformPoint(corners[0]), b = parent.InverseTransformPoint(corners[2]);
                return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
            }

            /// <summary>
            /// Rebuilds when ObjectDB changes, positions every call and repaints only when revision
            /// has moved on.
            /// </summary>
            public void Update()
            {
                if (!ObjectDB.instance) return;
                if (database != ObjectDB.instance || itemCount != ObjectDB.instance.m_items.Count) Rebuild();
                if (openFrame < 0) { openFrame = Time.frameCount; nextThemeScan = 0; return; }
                Position();
                if (!Panel.gameObject.activeSelf) Panel.gameObject.SetActive(true);
                if (paintedRevision == revision) return;
                paintedRevision = revision;
                Paint();
            }

            /// <summary>
            /// Runs at most once a second from Position and collects panels that may sit right of
            /// the player grid: static panels of the equipment type, when present, and children of
            /// the player panel or its parent whose names match.
            /// </summary>
            private void RefreshTheme()
            {
                adjacent.Clear();
                inventorySkin = FindInventorySkin();
                if (EquipmentPanel != null)
                {
                    foreach (string field in new[] { "equipmentBackground", "quickBackground", "customBackground" })
                    {
                        FieldInfo info = AccessTools.Field(EquipmentPanel, field);
                        if (info?.GetValue(null) is RectTransform panel && panel) adjacent.Add(panel);
                    }
                }
                AddAdjacentPanels(Gui.m_player);
                AddAdjacentPanels(parent);
            }

            /// <summary>
            /// Prefers the player panel's "Bkg" image; otherwise takes the largest usable image at
            /// least four tiles wide and two tiles high whose name does not suggest a highlight or
            /// darkening overlay.
            /// </summary>
            private Image FindInventorySkin()
            {
                Transform vanilla = Gui.m_player.Find("Bkg");
                Image declaredSource = vanilla ? vanilla.GetComponent<Image>() : null;
                if (UsableSkin(declaredSource)) return declaredSource;

                Image selected = null;
                float selectedArea = 0;
                foreach (Image source in Gui.m_player.GetComponentsInChildren<Image>(false))
                {
                    if (!UsableSkin(source)) continue;
                    Rect bounds = Bounds(source.rectTransform);
                    if (bounds.width < spacing * 4 || bounds.height < spacing * 2) continue;
                    string name = source.name.ToLowerInvariant();
                    if (name.Contains("darken") || name.Contains("highlight") || name.Contains("selected")) continue;
                    float area = bounds.width * bounds.height;
                    if (area > selectedArea) { selectedArea = area; selected = source; }
                }
                return selected;
            }

            private static bool UsableSkin(Image image)
            {
                return image && image.isActiveAndEnabled && image.overrideSprite && image.color.a > 0;
            }

            private void AddAdjacentPanels(Transform root)
            {
                foreach (Transform child in root)
                {
                    RectTransform panel = child as RectTransform;
                    if (!panel || !panel.gameObject.activeInHierarchy || adjacent.Contains(panel)) continue;
                    string name = panel.name.ToLowerInvariant();
                    if (IsQuickPanel(name) || name.Contains("equipment") || name.Contains("equipmentslots") || name.Contains("paperdoll") || name.Contains("gearslots") || name.Contains("customslot")) adjacent.Add(panel);
                }
            }

            private static bool IsQuickPanel(string name)
            {
                string normalized = name.ToLowerInvariant();
                return normalized.Contains("quickslot") || normalized.Contains("quickbar");
            }

            /// <summary>
            /// Places the panel 1.35 tiles right of the player grid with aligned tops. When side
            /// panels sit near the grid's right edge, the pouch aligns to their leftmost edge and
            /// moves 10 units below the lowest of them. If the open chest overlaps the pouch, the
            /// chest is moved down so its top is 10 units below the pouch, and the move is tracked
            /// so it can be undone.
            /// </summary>
            private void Position()
            {
                Rect player = Bounds(Gui.m_player);
                float left = player.xMax + spacing * 1.35f, top = player.yMax;
                if (Time.unscaledTime >= nextThemeScan) { nextThemeScan = Time.unscaledTime + 1; RefreshTheme(); }
                Image matchedSkin = inventorySkin;
                bool aligned = false;
                foreach (RectTransform candidate in adjacent)
                {
                    if (!candidate || !candidate.gameObject.activeInHierarchy) continue;
                    Rect panel = Bounds(candidate);
                    if (panel.width < spacing || panel.height < spacing * .5f) continue;
                    // A side panel counts when its left edge lies between 0.35 tiles left and 4
                    // tiles right of the grid's right edge, and it vertically spans the range from
                    // 2 tiles below the grid to the grid's top.
                    if (panel.xMin < player.xMax - spacing * .35f || panel.xMin > player.xMax + spacing * 4 || panel.yMax < player.yMin - spacing * 2 || panel.yMin > player.yMax) continue;
                    left = aligned ? Mathf.Min(left, panel.xMin) : panel.xMin;
                    top = Mathf.Min(top, panel.yMin - 10);
                    aligned = true;
                    if (IsQuickPanel(candidate.name))
                    {
                        Image panelSkin = candidate.GetComponent<Image>();
                        if (UsableSkin(panelSkin)) matchedSkin = panelSkin;
                    }
                }
                MatchBackground(matchedSkin);
                Vector3 wanted = new Vector3(left, top, 0);
                if (Panel.localPosition != wanted) Panel.localPosition = wanted;
                if (!Gui.m_container.gameObject.activeInHierarchy) { RestoreChest(); return; }
                Rect chest = Bounds(Gui.m_container);
                Rect pouch = Bounds(Panel);
                // While this view's shift is still in effect, overlap is tested against where the
                // chest would stand without it, so the chest goes back once the pouch no longer
                // covers that spot; if something else moved the chest, the old shift is forgotten.
                bool ourShift = shifted && Gui.m_container.localPosition == shiftedChest;
                if (ourShift)
                {
                    Vector3 unshifted = Gui.m_container.parent.TransformVector(previousChest - shiftedChest);
                    chest.position += (Vector2)parent.InverseTransformVector(unshifted);
                }
                else shifted = false;
                // Never displace the container when the pouch does not overlap it.
                if (chest.xMax <= pouch.xMin || chest.xMin >= pouch.xMax || chest.yMax <= pouch.yMin || chest.yMin >= pouch.yMax) { RestoreChest(); return; }
                if (!ourShift) previousChest = Gui.m_container.localPosition;
                // With the pouch bottom at -300 and the chest top at -250, the chest moves by -300
                // - 10 + 250 = -60 units.
                Vector3 globalMove = parent.TransformVector(new Vector3(0, pouch.yMin - 10 - chest.yMax, 0));
                Vector3 desired = previousChest + Gui.m_container.parent.InverseTransformVector(globalMove);
                if (Gui.m_container.localPosition != desired) Gui.m_container.localPosition = desired;
                shiftedChest = desired;
                shifted = true;
            }

            /// <summary>
            /// Totals every pouch entry of each tile's prefab, since deposits may be split across
            /// entries of up to BatchSize. An empty tile gets its gray, dimmed icon and no count;
            /// otherwise the count uses the current culture's digit grouping, so 45000 shows as
            /// 45,000 in English.
            /// </summary>
            private void Paint()
            {
                for (int index = 0; index < cells.Count; index++)
                {
                    InventoryElement cell = cells[index];
                    GameObject prefab = prefabs[index];
                    ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
                    long count = pouch.GetAllItems().Where(i => i.m_dropPrefab == prefab).Sum(i => (long)i.m_stack);
                    cell.m_icon.sprite = count == 0 && grayIcons[index] ? grayIcons[index] : data.GetIcon();
                    cell.m_icon.enabled = cell.m_icon.sprite;
                    cell.m_icon.color = count > 0 ? Color.white : new Color(.72f, .72f, .72f, .54f);
                    cell.m_amount.text = count > 0 ? count.ToString("N0", CultureInfo.CurrentCulture) : "";
                    cell.m_amount.enabled = count > 0;
                    if (cell.m_tooltip) cell.m_tooltip.m_topic = Localization.instance.Localize(data.m_shared.m_name);
                }
            }
        }
    }
}
