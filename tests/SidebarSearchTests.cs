/*
 * Tests the sidebar tile: painting into a bitmap, the size of the art it crops, and which keys
 * start a search. Key handling is driven by calling the protected OnKeyDown by reflection.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public sealed class SidebarSearchTests
{
    [Fact]
    public void TheTilePaintsWithBothImages()
    {
        using (SidebarSearchHost host = new SidebarSearchHost(delegate { }))
        using (Bitmap bitmap = new Bitmap(340, 112))
        {
            // Undocking lets the explicit Size apply, so the tile renders at 340 by 112 to match
            // the bitmap.
            host.Tile.Dock = DockStyle.None;
            host.Tile.Size = bitmap.Size;
            host.Tile.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            // The red card border runs down the left edge.
            Color edge = bitmap.GetPixel(2, 56);
            Assert.True(edge.R > 150 && edge.G < 100, edge.ToString());
            // OnPaint takes 1160 by 905 pixels from (205, 42) of the microscope art.
            Image art = (Image)TestSupport.Field(host.Tile, "microscopeArt");
            // The crop ends at 205 + 1160 = 1365 across and 42 + 905 = 947 down, so the art must
            // be at least that large.
            Assert.True(art.Width >= 1365 && art.Height >= 947);
        }
    }

    [Fact]
    public void EnterAndSpaceOnTheTileRunTheSearchOnceEach()
    {
        int searches = 0;
        using (SidebarSearchHost host = new SidebarSearchHost(delegate { searches++; }))
        {
            // Enter and Space each count once and A is ignored, which gives 2 searches.
            foreach (Keys key in new[] { Keys.Enter, Keys.Space, Keys.A })
                TestSupport.Call(typeof(Control), host.Tile, "OnKeyDown", new KeyEventArgs(key));
            Assert.Equal(2, searches);
        }
    }
}
