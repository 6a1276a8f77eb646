/*
 * Checks the bridge's drawing services end to end. Every test starts from a new design holding one
 * 100 by 50 by 100 mm box, then creates named views, drawing and sheet models or view attachments
 * and reads them back through drawing.info and drawing.list, picking list entries by a name field
 * with Named. Lengths in requests and replies are millimetres. Further tests export a sheet to PDF
 * and parse the written file for its page size and drawn geometry, and check error codes for
 * unknown names, bad scales, missing paths and wrong model types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static MstMcp.Tests.BridgeClient;

namespace MstMcp.Tests
{
    /// <summary>Named views, drawing and sheet models, attachments, PDF export and the fence.</summary>
    public sealed class DrawingTests : IClassFixture<HostProcess>
    {
        /// <summary>
        /// One host process serves every test of the class; each test passes its own design name.
        /// </summary>
        private readonly HostProcess m_host;
        public DrawingTests(HostProcess host) { m_host = host; }

        /// <summary>A new design with a 100 x 50 x 100 box in its Default model.</summary>
        private BridgeClient DesignWithBox(string name)
        {
            BridgeClient client = m_host.Design(name);
            // The 100 by 50 base at z 0 is repeated at z 100, so the box keeps one section
            // throughout and its extents are 100, 50, 100.
            client.Create(new { kind = "box", base_origin = new[] { 0, 0, 0 }, top_origin = new[] { 0, 0, 100 }, base_x_mm = 100, base_y_mm = 50, top_x_mm = 100, top_y_mm = 50 }, "solid.create");
            return client;
        }

        private static Dictionary<string, object> Named(Dictionary<string, object> info, string list, string key, string value)
        {
            // Single needs exactly one entry with that value; none or several throw and fail the
            // test, so the looked-up names must be unique in their list.
            return ((IEnumerable)info[list]).Cast<Dictionary<string, object>>().Single(i => (string)i[key] == value);
        }

        [Fact]
        public void NamedViewSavesTheActiveViewOrTheGivenArea()
        {
            using (BridgeClient client = DesignWithBox("named-view"))
            {
                // Zoom extents first so the view Whole, saved from the active view, spans the box.
                client.Ok("view.zoomExtents");
                client.Ok("drawing.createNamedView", new { name = "Whole" });
                client.Ok("drawing.createNamedView", new { name = "Area", center = new[] { 50, 25 }, width_mm = 200, height_mm = 100 });
                Dictionary<string, object> info = client.Ok("drawing.info");
                // Only the size of Whole is checked, and it equals the box's extents.
                AssertNumbers(new double[] { 100, 50, 100 }, Named(info, "namedViews", "name", "Whole")["deltaMm"]);
                Dictionary<string, object> area = Named(info, "namedViews", "name", "Area");
                // Centre (50, 25) minus half of 200 by 100 gives origin (-50, -25); the delta
                // holds the given size with zero depth.
                AssertNumbers(new double[] { -50, -25, 0 }, area["originMm"]);
                AssertNumbers(new double[] { 200, 100, 0 }, area["deltaMm"]);
                // Named view names must be unique, so a second Whole is refused.
                Assert.Equal("E_NAMED_VIEW_EXISTS", client.Error("drawing.createNamedView", new { name = "Whole" }));
            }
        }

        [Fact]
        public void DrawingModelAttachesANamedViewAtItsScaleAndAnchor()
        {
            using (BridgeClient client = DesignWithBox("drawing-model"))
            {
                client.Ok("drawing.createNamedView", new { name = "Area", center = new[] { 50, 25 }, width_mm = 200, height_mm = 100 });
                Dictionary<string, object> created = client.Ok("drawing.createModel", new { name = "Plan", sourceModel = "Default", namedView = "Area", scale = 0.5, origin = new[] { 10, 10 } });
                // drawing.createModel makes a model of type Drawing, not a sheet.
                Assert.Equal("Drawing", created["type"]);
                Dictionary<string, object> attachment = Named(client.Ok("drawing.info", new { model = "Plan" }), "attachments", "sourceModel", "Default");
                Assert.Equal(0.5, Convert.ToDouble(attachment["storedScale"]));
                Assert.Equal(true, attachment["isClipped"]);
                Assert.Equal(99, attachment["nestDepth"]);
                // The expected master origin (60, 35) equals the given origin (10, 10) plus the
                // named view's centre (50, 25).
                AssertNumbers(new double[] { 60, 35, 0 }, attachment["masterOriginMm"]);
                // An unknown named view has its own error code, distinct from the generic
                // not-found.
                Assert.Equal("E_NAMED_VIEW_NOT_FOUND", client.Error("drawing.createModel", new { name = "Other", sourceModel = "Default", namedView = "Nope" }));
            }
        }

        [Fact]
        public void PlaceViewAndMoveViewKeepOriginAndScale()
        {
            using (BridgeClient client = DesignWithBox("place-view"))
            {
                client.Ok("drawing.createSheet", new { name = "S1" });
                client.Ok("drawing.placeView", new { targetModel = "S1", sourceModel = "Default", standardView = "Front", scale = 2, origin = new[] { 400, 300 } });
                Dictionary<string, object> placed = Named(client.Ok("drawing.info", new { model = "S1" }), "attachments", "sourceModel", "Default");
                AssertNumbers(new double[] { 400, 300, 0 }, placed["masterOriginMm"]);
                // The attachment keeps the requested scale 2 and sits at the requested sheet point
                // (400, 300) mm.
                Assert.Equal(2.0, Convert.ToDouble(placed["storedScale"]));

                // The first move addresses the attachment by position, index 0, and gives only an
                // origin.
                client.Ok("drawing.moveView", new { model = "S1", index = 0, origin = new[] { 100, 50 } });
                // The second move addresses it by name; lowercase default still finds the
                // attachment from Default, and the reply's scaled flag reports the scale change.
                Assert.Equal(true, client.Ok("drawing.moveView", new { model = "S1", name = "default", scale = 3 })["scaled"]);
                Dictionary<string, object> moved = Named(client.Ok("drawing.info", new { model = "S1" }), "attachments", "sourceModel", "Default");
                // The origin from the first move and the scale from the second both hold, so each
                // move leaves the field it was not given unchanged.
                AssertNumbers(new double[] { 100, 50, 0 }, moved["masterOriginMm"]);
                Assert.Equal(3.0, Convert.ToDouble(moved["storedScale"]));

                Assert.Equal("E_INVALID_ARGUMENT", client.Error("drawing.moveView", new { model = "S1", scale = 0 }));
                // S1 has a single attachment, so index 3 is not found.
                Assert.Equal("E_NOT_FOUND", client.Error("drawing.moveView", new { model = "S1", index = 3 }));
                // The target model must exist before a view can be placed in it.
                Assert.Equal("E_MODEL_NOT_FOUND", client.Error("drawing.placeView", new { targetModel = "Nope", sourceModel = "Default" }));
            }
        }

        [Fact]
        public void SheetsAreCreatedListedAndChangedFieldByField()
        {
            using (BridgeClient client = DesignWithBox("sheets"))
            {
                client.Ok("drawing.createSheet", new { name = "S1", sheetNumber = 4, size = "A3", width_mm = 420, height_mm = 297, title = "Title" });
                // The test expects two elements on a new sheet created with a title.
                Assert.Equal(2, client.Ok("drawing.info", new { model = "S1" })["elementCount"]);
                // Only sheetName is changed; the number, form and width given at creation are read
                // back unchanged below.
                client.Ok("drawing.setSheet", new { model = "S1", sheetName = "S-101" });
                Dictionary<string, object> sheet = Named(client.Ok("drawing.list"), "models", "model", "S1");
                Assert.Equal("S-101", sheet["sheetName"]);
                Assert.Equal(4, Convert.ToInt32(sheet["sheetNumber"]));
                Assert.Equal("A3", sheet["formName"]);
                Assert.Equal(420.0, Convert.ToDouble(sheet["width_master"]));
                // Default is a normal model, not a sheet, so sheet fields cannot be set on it.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("drawing.setSheet", new { model = "Default", sheetName = "x" }));
            }
        }

        [Fact]
        public void ActivatingASheetFitsTheViewsToIt()
        {
            using (BridgeClient client = DesignWithBox("fit-sheet"))
            {
                // No size is given, so the sheet takes its default, which the checks below show to
                // be 841 by 594 mm, the ISO A1 size.
                client.Ok("drawing.createSheet", new { name = "S1" });
                client.Ok("model.setActive", new { model = "S1" });
                // Saved from the active view right after activating the sheet, so it records the
                // fitted view.
                client.Ok("drawing.createNamedView", new { name = "OnSheet" });
                Dictionary<string, object> view = Named(client.Ok("drawing.info"), "namedViews", "name", "OnSheet");
                AssertNumbers(new double[] { 841, 594, 0 }, view["deltaMm"]);
                // The fitted view starts at the sheet's corner.
                AssertNumbers(new double[] { 0, 0, 0 }, view["originMm"]);
            }
        }

        [Fact]
        public void ExportPdfWritesAPageOfTheSheetsSize()
        {
            using (BridgeClient client = DesignWithBox("pdf"))
            {
                client.Ok("drawing.createSheet", new { name = "S1" });
                client.Ok("drawing.placeView", new { targetModel = "S1", sourceModel = "Default", standardView = "Top", origin = new[] { 100, 100 } });
                string path = Path.Combine(m_host.Folder, "out", "s1.pdf");
                Dictionary<string, object> result = client.Ok("drawing.exportPdf", new { model = "S1", path });
                // The unsized sheet reports the form ISO A1.
                Assert.Equal("ISO A1", result["form"]);
                // The file is read as ASCII text so its page box and drawing operators can be
                // matched as strings in the uncompressed content.
                string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(path));
                Match box = Regex.Match(pdf, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]");
                // MediaBox values are PDF points, 72 per inch; times 25.4 / 72 gives millimetres,
                // checked to two decimals against 841 by 594.
                Assert.Equal(841, double.Parse(box.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 25.4 / 72, 2);
                Assert.Equal(594, double.Parse(box.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 25.4 / 72, 2);
                // The attached box's top view, 100 x 50 mm at (100, 100) mm.
                Assert.Contains("283.465 283.465 m 566.929 283.465 l", pdf);
            }
        }

        [Fact]
        public void ExportPdfRefusesANormalModelAndAMissingPath()
        {
            using (BridgeClient client = DesignWithBox("pdf-errors"))
            {
                // A normal model cannot be exported to PDF; only sheets can.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("drawing.exportPdf", new { model = "Default", path = Path.Combine(m_host.Folder, "x.pdf") }));
                client.Ok("drawing.createSheet", new { name = "S1" });
                // Even a sheet is refused when no path is given.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("drawing.exportPdf", new { model = "S1" }));
                // An unknown model gives its own code rather than the argument error.
                Assert.Equal("E_MODEL_NOT_FOUND", client.Error("drawing.exportPdf", new { model = "Nope", path = Path.Combine(m_host.Folder, "y.pdf") }));
            }
        }

        [Fact]
        public void FenceClearLeavesNoFence()
        {
            using (BridgeClient client = DesignWithBox("fence"))
                Assert.Equal(true, client.Ok("fence.clear")["cleared"]);
        }
    }
}
