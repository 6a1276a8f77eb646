/*
 * Exercises the bridge's 2D constraint service end to end. Each test opens a new design through
 * the shared host fixture, adds a 2D model Sketch, makes it active, draws with element.create and
 * then calls constraint.add. Results are checked through bounding boxes from element.get, in
 * millimetres, while valueNative replies are in host units at 10 per millimetre. Refusals are
 * checked by the error code in the reply, and undo.undo shows which steps were recorded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static MstMcp.Tests.BridgeClient;

namespace MstMcp.Tests
{
    /// <summary>2D constraints on a 2D model made with model.create.</summary>
    public sealed class ConstraintTests : IClassFixture<HostProcess>
    {
        /// <summary>
        /// One host process serves every test of the class; each test passes its own design name to
        /// keep its file apart.
        /// </summary>
        private readonly HostProcess m_host;
        public ConstraintTests(HostProcess host) { m_host = host; }

        /// <summary>A new design whose active model is the 2D model Sketch.</summary>
        private BridgeClient Sketch(string name)
        {
            BridgeClient client = m_host.Design(name);
            // The model is made 2D because constraint.add refuses elements of 3D models, and the
            // Default model of a new design is 3D.
            client.Ok("model.create", new { name = "Sketch", is3d = false });
            client.Ok("model.setActive", new { model = "Sketch" });
            return client;
        }

        private static string Line(BridgeClient client, double x0, double y0, double x1, double y1)
        {
            // Points have only x and y because the active model is 2D.
            return client.Create(new { type = "line", start = new[] { x0, y0 }, end = new[] { x1, y1 } });
        }

        [Fact]
        public void TypesListsWhatIsSupported()
        {
            using (BridgeClient client = m_host.Connect())
            {
                Dictionary<string, object> types = client.Ok("constraint.types");
                List<string> supported = ((IEnumerable)types["supported"]).Cast<Dictionary<string, object>>().Select(t => (string)t["type"]).ToList();
                // Assert.Equal compares the sequences in order, so the bridge must list the types
                // in exactly this order.
                Assert.Equal(new[] { "Distance", "Radius", "Major_Radius", "Minor_Radius", "Area", "Perimeter", "Horizontal", "Vertical", "Coincident" }, supported);
            }
        }

        [Fact]
        public void DistanceBoundToAVariableDrivesTheLine()
        {
            using (BridgeClient client = Sketch("distance"))
            {
                string line = Line(client, 0, 0, 100, 0);
                Dictionary<string, object> added = client.Ok("constraint.add", new { type = "Distance", elementIds = new[] { line }, value = 250, variable = "Length" });
                // 250 mm at 10 host units per millimetre gives 2500.
                Assert.Equal(2500, System.Convert.ToDouble(added["valueNative"]));
                // The start stays at the origin and the end moves along the line from x 100 to x
                // 250.
                AssertBox(BoxOf(0, 0, 0, 250, 0, 0), client.BBox(line));
                Dictionary<string, object> set = client.Ok("constraint.setValue", new { variable = "Length", value = 400 });
                Assert.Equal("Success", set["status"]);
                // The new value is set through the bound variable, not the constraint, and the
                // line is solved again to 400 mm.
                AssertBox(BoxOf(0, 0, 0, 400, 0, 0), client.BBox(line));
                client.Ok("undo.undo");
                // One undo reverts only the setValue, back to 250; the constraint added before it
                // remains.
                AssertBox(BoxOf(0, 0, 0, 250, 0, 0), client.BBox(line));
            }
        }

        [Fact]
        public void RadiusResizesTheCircle()
        {
            using (BridgeClient client = Sketch("radius"))
            {
                string circle = client.Create(new { type = "circle", center = new[] { 0, 0 }, radius_mm = 10 });
                client.Ok("constraint.add", new { type = "Radius", elementIds = new[] { circle }, value = 25 });
                // Radius 25 about the unchanged centre gives a box from -25 to 25 in x and y.
                AssertBox(BoxOf(-25, -25, 0, 25, 25, 0), client.BBox(circle));
            }
        }

        [Fact]
        public void AreaScalesAClosedShapeAboutItsCentre()
        {
            using (BridgeClient client = Sketch("area"))
            {
                string square = client.Create(new { type = "rectangle", corner1 = new[] { 0, 0 }, corner2 = new[] { 10, 10 } });
                // Area is in square units, so 400 mm² times 10² gives 40000.
                Assert.Equal(40000, System.Convert.ToDouble(client.Ok("constraint.add", new { type = "Area", elementIds = new[] { square }, value = 400 })["valueNative"]));
                // The 10 by 10 square has area 100; area 400 needs side 20, so each side grows by
                // 5 about the centre (5, 5), giving -5 to 15.
                AssertBox(BoxOf(-5, -5, 0, 15, 15, 0), client.BBox(square));
            }
        }

        [Fact]
        public void HorizontalTurnsALineAboutItsStart()
        {
            using (BridgeClient client = Sketch("orientation"))
            {
                string a = Line(client, 0, 0, 30, 40);
                client.Ok("constraint.add", new { type = "Horizontal", elementIds = new[] { a } });
                // The 30, 40 line has length 50, so turning it about (0, 0) to horizontal ends it
                // at (50, 0).
                AssertBox(BoxOf(0, 0, 0, 50, 0, 0), client.BBox(a));
                // A refused constraint leaves no undo step, so undo reverts the Horizontal.
                Assert.Equal("E_CONSTRAINT_REJECTED", client.Error("constraint.add", new { type = "Radius", elementIds = new[] { a }, value = 5 }));
                client.Ok("undo.undo");
                AssertBox(BoxOf(0, 0, 0, 30, 40, 0), client.BBox(a));
            }
        }

        [Fact]
        public void CoincidentMovesTheSecondElementOntoTheFirst()
        {
            using (BridgeClient client = Sketch("coincident"))
            {
                string a = Line(client, 0, 0, 10, 0), b = Line(client, 20, 20, 30, 30);
                // subIndex1 = 1 selects the end point (10, 0) of a as the target.
                client.Ok("constraint.add", new { type = "Coincident", elementIds = new[] { a, b }, subIndex1 = 1 });
                // The expected box is b translated by (-10, -20), which puts its start (20, 20) on
                // a's end (10, 0); a itself stays where it was.
                AssertBox(BoxOf(10, 0, 0, 20, 10, 0), client.BBox(b));
                AssertBox(BoxOf(0, 0, 0, 10, 0, 0), client.BBox(a));
            }
        }

        [Fact]
        public void ChecksRefuseIn3dWrongCountsConflictsAndUnknownNames()
        {
            using (BridgeClient client = Sketch("checks"))
            {
                string a = Line(client, 0, 0, 10, 0), b = Line(client, 0, 5, 10, 5);
                // Distance between two elements is unsupported without force, and with force the
                // host still rejects it, so the two codes differ.
                Assert.Equal("E_CONSTRAINT_UNSUPPORTED", client.Error("constraint.add", new { type = "Distance", elementIds = new[] { a, b }, value = 5 }));
                Assert.Equal("E_CONSTRAINT_REJECTED", client.Error("constraint.add", new { type = "Distance", elementIds = new[] { a, b }, value = 5, force = true }));
                // An unknown type name is an argument error, not an unsupported constraint.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("constraint.add", new { type = "Twist", elementIds = new[] { a } }));
                client.Ok("constraint.add", new { type = "Distance", elementIds = new[] { a }, value = 20, variable = "W" });
                // Once a carries the Distance bound to W, a Coincident between a and b is refused
                // as a conflict.
                Assert.Equal("E_CONSTRAINT_CONFLICT", client.Error("constraint.add", new { type = "Coincident", elementIds = new[] { a, b } }));
                Assert.Equal("E_NOT_FOUND", client.Error("constraint.setValue", new { variable = "Nope", value = 1 }));

                // Default is the 3D model every new design starts with, so a line drawn there
                // cannot take 2D constraints.
                client.Ok("model.setActive", new { model = "Default" });
                string line3d = Line(client, 0, 0, 1, 0);
                Assert.Equal("E_CONSTRAINT_2D_ONLY", client.Error("constraint.add", new { type = "Distance", elementIds = new[] { line3d }, value = 5 }));
            }
        }
    }
}
