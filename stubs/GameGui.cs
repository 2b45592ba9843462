/*
 * Stand-in for the host game's inventory screen (global namespace), which cannot be had here. It lays
 * out its own plain panels when created, with no scene files and nothing drawn: the player panel with
 * a "Bkg" image and the player grid, the container panel below it, and the split dialog. It keeps the
 * drag state, and the host opens and closes it.
 */
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public SplitDialog m_splitDialog;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private int m_dragAmount;
    private Inventory m_dragInventory;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_player = Panel("Player", new Vector2(-500, 300));
        Image background = Part<Image>("Bkg", m_player);
        background.rectTransform.anchorMin = Vector2.zero;
        background.rectTransform.anchorMax = Vector2.one;
        background.sprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), new Vector2(.5f, .5f));
        m_playerGrid = Part<InventoryGrid>("PlayerGrid", m_player);
        m_container = Panel("Container", new Vector2(-500, -20));
        m_container.gameObject.SetActive(false);
        m_splitDialog = Part<SplitDialog>("SplitDialog", transform);
        m_splitDialog.gameObject.SetActive(false);
    }

    /// <summary>
    /// A panel as large as the bag's grid, placed by its top-left corner.
    /// </summary>
    private RectTransform Panel(string name, Vector2 topLeft)
    {
        RectTransform panel = Part<RectTransform>(name, transform);
        panel.pivot = new Vector2(0, 1);
        panel.sizeDelta = new Vector2(580, 300);
        panel.anchoredPosition = topLeft;
        return panel;
    }

    internal static T Part<T>(string name, Transform parent) where T : Component
    {
        GameObject part = new GameObject(name, typeof(RectTransform), typeof(T));
        part.transform.SetParent(parent, false);
        return part.GetComponent<T>();
    }

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>
    /// Opens the inventory on the local player's bag, with the container's panel when one is given.
    /// </summary>
    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container);
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// Ends a drag whose inventory is neither the player's bag nor the open container's.
    /// </summary>
    public void UpdateContainer(Player player)
    {
        if (m_dragInventory != null && m_dragInventory != player.GetInventory() && (!m_currentContainer || m_dragInventory != m_currentContainer.GetInventory())) SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// Starts a drag of amount of item from inventory; a null item ends the drag.
    /// </summary>
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = item == null ? null : inventory;
        m_dragAmount = amount;
    }

    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory inventory) => m_splitDialog.Show(item, inventory);
}

public class SplitDialog : MonoBehaviour
{
    public ItemDrop.ItemData m_item;
    public int m_maxAmount;

    public bool IsActive => gameObject.activeSelf;

    public void Show(ItemDrop.ItemData item, Inventory inventory)
    {
        m_item = item;
        m_maxAmount = item.m_stack;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Sets the largest amount the dialog offers.
    /// </summary>
    public void UpdateLimits(int maxAmount, bool keepValue) => m_maxAmount = maxAmount;
}

public class InventoryGrid : MonoBehaviour
{
    public float m_elementSpace = 70;
    public GameObject m_elementPrefab;
    internal Inventory m_inventory;

    private void Awake() => m_elementPrefab = new GameObject("Element", typeof(RectTransform), typeof(InventoryElement), typeof(UITooltip));

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Drops amount of a dragged item on the cell at pos.
    /// </summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) => m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

/// <summary>
/// One grid cell: its parts are children made on Awake, among them one named "binding".
/// </summary>
public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public Text m_amount;
    public Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public GameObject m_selected;
    public Image m_durability;
    public UITooltip m_tooltip;

    private void Awake()
    {
        m_icon = InventoryGui.Part<Image>("icon", transform);
        m_amount = InventoryGui.Part<Text>("amount", transform);
        m_quality = InventoryGui.Part<Text>("quality", transform);
        m_equiped = InventoryGui.Part<Image>("equiped", transform);
        m_queued = InventoryGui.Part<Image>("queued", transform);
        m_noteleport = InventoryGui.Part<Image>("noteleport", transform);
        m_food = InventoryGui.Part<Image>("food", transform);
        m_selected = InventoryGui.Part<Image>("selected", transform).gameObject;
        m_durability = InventoryGui.Part<Image>("durability", transform);
        InventoryGui.Part<Text>("binding", transform);
        m_tooltip = GetComponent<UITooltip>();
    }

    /// <summary>
    /// Gives the element its grid cell, which nothing in the stand-in reads.
    /// </summary>
    public void Initialize(int x, int y) { }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic;
}
