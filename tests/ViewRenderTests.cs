/*
 * Tests the view and render commands against a live host: fitting the view, turning it to a
 * standard side, saving screenshots and rendering in different modes. Most tests draw the same 100
 * x 50 x 30 block first and then compare view sizes in millimetres or count the non-white pixels
 * of the saved PNG files. The screenshot test also shows that an image follows the active view's
 * area and that unnamed shots get separate temp files.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;
using static MstMcp.Tests.BridgeClient;

namespace MstMcp.Tests
{
    /// <summary>Fitting and turning the active view, screenshots and render modes.</summary>
    public sealed class ViewRenderTests : IClassFixture<HostProcess>
    {
        private readonly HostProcess m_host;
        public ViewRenderTests(HostProcess host) { m_host = host; }

        /// <summary>
        /// Draws a block 100 in x, 50 in y and 30 in z through solid.create.
        /// </summary>
        private static void Box(BridgeClient client)
        {
            client.Create(new { kind = "box", base_origin = new[] { 0, 0, 0 }, top_origin = new[] { 0, 0, 30 }, base_x_mm = 100, base_y_mm = 50, top_x_mm = 100, top_y_mm = 50 }, "solid.create");
        }

        /// <summary>The pixels of the PNG that are not white.</summary>
        private static int Drawn(string path)
        {
            // The comparison uses full ARGB, so a pixel that differs from opaque white only in
            // alpha also counts as drawn.
            int count = 0;
            using (var image = new Bitmap(path))
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                        if (image.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) count++;
            return count;
        }

        [Fact]
        public void ZoomExtentsFitsTheActiveModel()
        {
            using (BridgeClient client = m_host.Design("zoom"))
            {
                client.Create(new { type = "rectangle", corner1 = new[] { 10, 20 }, corner2 = new[] { 110, 70 } });
                Dictionary<string, object> view = client.Ok("view.zoomExtents");
                // The rectangle runs from (10,20) to (110,70), so a fitted view has size
                // (100,50,0) and origin (10,20,0), with no margin added.
                AssertNumbers(new double[] { 100, 50, 0 }, view["delta_mm"]);
                AssertNumbers(new double[] { 10, 20, 0 }, view["origin_mm"]);
            }
        }

        [Fact]
        public void SetStandardTurnsTheViewToThatSide()
        {
            using (BridgeClient client = m_host.Design("standard"))
            {
                Box(client);
                Dictionary<string, object> front = client.Ok("view.setStandard", new { view = "front" });
                Assert.Equal("Front", front["view"]);
                // Looking from the front puts x (100) across and z (30) up, with the block's y
                // depth (50) as the third value.
                AssertNumbers(new double[] { 100, 30, 50 }, front["delta_mm"]);
                // The reply names the side in capitalised form, and an unknown side name is
                // refused.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("view.setStandard", new { view = "Sideways" }));
            }
        }

        [Fact]
        public void ScreenshotShowsTheActiveViewsArea()
        {
            using (BridgeClient client = m_host.Design("screenshot"))
            {
                Box(client);
                client.Ok("view.zoomExtents");
                string path = Path.Combine(m_host.Folder, "shots", "box.png");
                Dictionary<string, object> shot = client.Ok("render.screenshot", new { path });
                Assert.Equal(path, shot["path"]);
                // More than 100 non-white pixels shows that the block was actually drawn into the
                // file.
                Assert.True(Drawn(path) > 100);
                // Without a path, each image gets a file of its own in the temp folder.
                string first = (string)client.Ok("render.screenshot")["path"], second = (string)client.Ok("render.screenshot")["path"];
                Assert.StartsWith(MstMcp.Config.AddinConfig.TempDir, first);
                Assert.NotEqual(first, second);

                // The image shows the active view's area, here the named view's window.
                client.Ok("drawing.createNamedView", new { name = "Corner", center = new[] { 35, 45 }, width_mm = 50, height_mm = 50 });
                string area = Path.Combine(m_host.Folder, "shots", "area.png");
                client.Ok("render.screenshot", new { path = area });
                Assert.NotEqual(File.ReadAllBytes(path), File.ReadAllBytes(area));
            }
        }

        [Fact]
        public void RenderViewFillsFacesInSmoothModeAndEdgesInWireframe()
        {
            using (BridgeClient client = m_host.Design("render"))
            {
                Box(client);
                client.Ok("view.setStandard", new { view = "Iso" });
                string wire = Path.Combine(m_host.Folder, "wire.png"), smooth = Path.Combine(m_host.Folder, "smooth.png");
                Assert.Equal("wireframe", client.Ok("render.view", new { mode = "wireframe", path = wire })["mode"]);
                // Leaving the mode out gives smooth, as the reply shows.
                Assert.Equal("smooth", client.Ok("render.view", new { path = smooth })["mode"]);
                // Filled faces cover far more pixels than edges alone, so a smooth image must have
                // over five times the drawn pixels of the wireframe.
                Assert.True(Drawn(smooth) > 5 * Drawn(wire));
                // A mode name with extra text after it is refused rather than cut short.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("render.view", new { mode = "smooth; DELETE ELEMENT" }));
            }
        }
    }
}
