/*
 * The rules under the jobs that the job tests do not already reach: when deposits merge, the clamp
 * of counts, and the gray icons of empty tiles.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>
/// Each test starts from the same fresh fixture as the job tests.
/// </summary>
public class RuleTests : PouchTest
{
    [Fact]
    public void DepositsTopUpOnlyEntriesOfTheSameKind()
    {
        bag.AddItem(World.Item("Coins", 29000));
        bag.AddItem(World.Item("Coins", 5000));
        ItemDrop.ItemData cheated = World.Item("Coins", 10), better = World.Item("Coins", 10), marked = World.Item("Coins", 10);
        cheated.m_cheated = true;
        better.m_quality = 2;
        marked.m_customData["note"] = "kept apart";
        // Only the plain 10 matches the 4000 entry. The cheated coins, the quality 2 coins and the
        // marked coins each stay apart.
        foreach (ItemDrop.ItemData item in new[] { cheated, better, marked, World.Item("Coins", 10) }) bag.AddItem(item);
        // 29000 goes in as one entry; 1000 of the next 5000 tops it up to 30000, and the other
        // 4000 start a new entry that the plain 10 raises to 4010.
        Assert.Equal(new[] { 30000, 4010, 10, 10, 10 }, Stacks(Pouch));
    }

    [Fact]
    public void CountIsClampedToTheLargestInt()
    {
        bag.AddItem(World.Item("Coins", 30000));
        bag.GetAllItems().Add(World.Item("Coins", int.MaxValue - 1000));
        // 30000 plus int.MaxValue - 1000 overflows an int, so the count is clamped instead of
        // wrapping.
        Assert.Equal(int.MaxValue, bag.CountItems("$item_coins", -1, false));
    }

    [Fact]
    public void EmptyTilesShowTheirOwnIconInGrayAndInColourWithoutAGraphicsDevice()
    {
        // Tile 1 is amber, which is not held, so it shows the gray sprite.
        InventoryElement amber = Open(null)[1];
        // Amber's cell of the atlas is (225, 40, 20): (54 * 225 + 183 * 40 + 19 * 20) >> 8 = 77.
        Sprite gray = amber.m_icon.sprite;
        RenderTexture target = RenderTexture.GetTemporary(4, 4, 0, RenderTextureFormat.ARGB32);
        // The gray texture is drawn into a 4 by 4 render target so that its pixels can be read
        // back.
        Graphics.Blit(gray.texture, target, Vector2.one, Vector2.zero);
        RenderTexture.active = target;
        Texture2D pixels = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        pixels.ReadPixels(new Rect(0, 0, 4, 4), 0, 0);
        Assert.All(pixels.GetPixels32(), pixel => Assert.Equal(new Color32(77, 77, 77, 255), pixel));

        // Setting a Null graphics device takes the path that leaves icons in colour.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        try
        {
            World.AddPrefab("Topaz", 10, 20);
            // The new prefab and one frame rebuild the tiles.
            PlayerLoop.RunFrame();
            Assert.Same(Icon("Amber"), Tiles()[1].m_icon.sprite);
            // The earlier gray texture now tests false, as a destroyed Unity object does.
            Assert.False(gray.texture);
        }
        finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }
    }
}
