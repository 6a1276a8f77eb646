/*
 * Tests the solid commands by driving a running host through a bridge client and comparing replies
 * with values worked out by hand. Each test opens its own design from the shared host fixture,
 * creates solids through the local Box helper or literal parameter objects, and checks bounding
 * boxes, kinds, error codes and element counts. Solid creates a solid and cross-checks the range
 * in its reply against the range read back from the element. AssertReport serves both self-test
 * runs, the command and the key-in, and checks the report file each one writes.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;
using static MstMcp.Tests.BridgeClient;

namespace MstMcp.Tests
{
    /// <summary>Solids, their queries and changes, subtraction and the self-test.</summary>
    public sealed class SolidTests : IClassFixture<HostProcess>
    {
        private readonly HostProcess m_host;
        public SolidTests(HostProcess host) { m_host = host; }

        /// <summary>
        /// Builds solid.create parameters for an upright rectangular block: base and top share the
        /// dx by dy size, and the top origin sits dz above the base, so (0,0,0,100,50,100) spans x
        /// 0..100, y 0..50 and z 0..100.
        /// </summary>
        private static object Box(double x, double y, double z, double dx, double dy, double dz, string level = null)
        {
            return new { kind = "box", base_origin = new[] { x, y, z }, top_origin = new[] { x, y, z + dz }, base_x_mm = dx, base_y_mm = dy, top_x_mm = dx, top_y_mm = dy, level };
        }

        /// <summary>Creates a solid and checks the range in its reply against the element's.</summary>
        private static double[][] Solid(BridgeClient client, object parameters)
        {
            // The reply's bbox is checked against the element's own range before it is returned,
            // so any test that uses Solid also checks that the two agree.
            Dictionary<string, object> created = client.Ok("solid.create", parameters);
            AssertBox(client.BBox(FirstId(created)), created["bbox"]);
            return BridgeClient.Box(created["bbox"]);
        }

        [Fact]
        public void BoxReportsItsExtent()
        {
            using (BridgeClient client = m_host.Design("box"))
            {
                client.Ok("level.create", new { name = "Solids" });
                // A 100 x 50 x 100 block at the origin must report exactly that extent, and a
                // query on the new level must find just this one element.
                AssertBox(BoxOf(0, 0, 0, 100, 50, 100), Solid(client, Box(0, 0, 0, 100, 50, 100, "Solids")));
                Assert.Equal(1, client.Ok("element.query", new { level = "Solids" })["total"]);
            }
        }

        [Fact]
        public void CylinderAndConeReportTheirExtent()
        {
            using (BridgeClient client = m_host.Design("cylinder"))
            {
                // A radius-10 cylinder along z from 0 to 30 spans ±10 in x and y. The cone runs
                // along x with radii 0 and 4, so it spans ±4 in y and z.
                AssertBox(BoxOf(-10, -10, 0, 10, 10, 30), Solid(client, new { kind = "cylinder", bottom_center = new[] { 0, 0, 0 }, top_center = new[] { 0, 0, 30 }, radius_mm = 10 }));
                AssertBox(BoxOf(0, -4, -4, 30, 4, 4), Solid(client, new { kind = "cone", bottom_center = new[] { 0, 0, 0 }, top_center = new[] { 30, 0, 0 }, bottom_radius_mm = 0, top_radius_mm = 4, vector0 = new[] { 0, 1, 0 }, vector90 = new[] { 0, 0, 1 } }));
                // Omitting radius_mm must be refused rather than defaulted.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("solid.create", new { kind = "cylinder", bottom_center = new[] { 0, 0, 0 }, top_center = new[] { 0, 0, 1 } }));
            }
        }

        [Fact]
        public void SphereReportsItsExtent()
        {
            using (BridgeClient client = m_host.Design("sphere"))
            {
                // Centre (1,2,3) with radius 10 gives (1-10, 2-10, 3-10) = (-9,-8,-7) up to
                // (11,12,13).
                AssertBox(BoxOf(-9, -8, -7, 11, 12, 13), Solid(client, new { kind = "sphere", center = new[] { 1, 2, 3 }, radius_mm = 10 }));
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("solid.create", new { kind = "sphere", center = new[] { 0, 0, 0 }, radius_mm = -1 }));
            }
        }

        [Fact]
        public void TorusReportsItsExtent()
        {
            using (BridgeClient client = m_host.Design("torus"))
            {
                // The outer reach in x and y is major plus minor, 20 + 5 = 25, and the thickness
                // in z is the minor radius either side, ±5.
                AssertBox(BoxOf(-25, -25, -5, 25, 25, 5), Solid(client, new { kind = "torus", center = new[] { 0, 0, 0 }, major_radius_mm = 20, minor_radius_mm = 5 }));
                // A torus with no minor radius must be refused.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("solid.create", new { kind = "torus", center = new[] { 0, 0, 0 }, major_radius_mm = 20 }));
            }
        }

        [Fact]
        public void ExtrusionRunsAlongItsVectorInMillimetres()
        {
            using (BridgeClient client = m_host.Design("extrusion"))
            {
                // A 10 x 20 rectangle pushed 100 along z gives a box 10 x 20 x 100, which shows
                // the vector is taken in millimetres.
                AssertBox(BoxOf(0, 0, 0, 10, 20, 100), Solid(client, new { kind = "extrusion", profile = new { points = new[] { new[] { 0, 0 }, new[] { 10, 0 }, new[] { 10, 20 }, new[] { 0, 20 } } }, vector = new[] { 0, 0, 100 } }));
                // A one-point profile cannot enclose an area and is refused as an argument error.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("solid.create", new { kind = "extrusion", profile = new { points = new[] { new[] { 0, 0 } } }, vector = new[] { 0, 0, 1 } }));
                // A profile given by element id is refused with its own code, separate from the
                // malformed-profile error.
                Assert.Equal("E_UNSUPPORTED_ON_THIS_VERSION", client.Error("solid.create", new { kind = "extrusion", profile = new { elementId = "1" }, vector = new[] { 0, 0, 1 } }));
            }
        }

        [Fact]
        public void RevolutionSweepsItsProfileAboutTheAxis()
        {
            using (BridgeClient client = m_host.Design("revolution"))
            {
                // The profile is a square in the xz plane spanning x 10..20 and z 0..10.
                var profile = new { points = new[] { new[] { 10, 0, 0 }, new[] { 20, 0, 0 }, new[] { 20, 0, 10 }, new[] { 10, 0, 10 } } };
                // A half turn about z moves the outer edge, radius 20, from +x through +y to -x,
                // so x spans -20..20, y 0..20 and z stays 0..10.
                AssertBox(BoxOf(-20, 0, 0, 20, 20, 10), Solid(client, new { kind = "revolution", profile, axis_origin = new[] { 0, 0, 0 }, axis_direction = new[] { 0, 0, 1 }, sweep_angle_deg = 180 }));
            }
        }

        [Fact]
        public void MeshTakesItsVerticesAndRefusesBadIndices()
        {
            using (BridgeClient client = m_host.Design("mesh"))
            {
                var vertices = new[] { new[] { 0, 0, 0 }, new[] { 10, 0, 0 }, new[] { 0, 10, 0 }, new[] { 0, 0, 10 } };
                // Four vertices and four triangles make a closed tetrahedron whose range is 0..10
                // on each axis.
                double[][] box = Solid(client, new { kind = "mesh", vertices, faces = new[] { new[] { 0, 1, 2 }, new[] { 0, 1, 3 }, new[] { 0, 2, 3 }, new[] { 1, 2, 3 } } });
                AssertBox(BoxOf(0, 0, 0, 10, 10, 10), box);
                // Index 4 points past the four vertices (indices 0..3) and is reported as a
                // geometry error, not an argument error.
                Assert.Equal("E_INVALID_GEOMETRY", client.Error("solid.create", new { kind = "mesh", vertices, faces = new[] { new[] { 0, 1, 4 } } }));
                // Vertices without faces count as a missing argument.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("solid.create", new { kind = "mesh", vertices }));
                Assert.Equal("E_UNSUPPORTED_KIND", client.Error("solid.create", new { kind = "blob" }));
            }
        }

        [Fact]
        public void QueryReportsKindBoxAndTopologyVersion()
        {
            using (BridgeClient client = m_host.Design("solid-query"))
            {
                string box = client.Create(Box(0, 0, 0, 10, 10, 10), "solid.create");
                string mesh = client.Create(new { kind = "mesh", vertices = new[] { new[] { 0, 0, 0 }, new[] { 1, 0, 0 }, new[] { 0, 1, 0 } }, faces = new[] { new[] { 0, 1, 2 } } }, "solid.create");
                Dictionary<string, object> query = client.Ok("solid.query", new { elementId = box });
                Assert.Equal("DgnBox", query["kind"]);
                // The topology version equals the state version that session.ping reports at the
                // same moment.
                Assert.Equal(client.Result("session.ping")["stateVersion"], query["topologyVersion"]);
                AssertBox(BoxOf(0, 0, 0, 10, 10, 10), query["bbox"]);
                // A box reports the type name "DgnBox", while a mesh reports the plain word
                // "mesh".
                Assert.Equal("mesh", client.Ok("solid.query", new { elementId = mesh })["kind"]);
                Assert.Equal("E_ELEMENT_NOT_FOUND", client.Error("solid.query", new { elementId = "4444" }));
            }
        }

        [Fact]
        public void ModifyMovesTheSolidAndRefusesSetPrimitive()
        {
            using (BridgeClient client = m_host.Design("solid-modify"))
            {
                string box = client.Create(Box(0, 0, 0, 10, 10, 10), "solid.create");
                client.Ok("solid.modify", new { op = "rotate", elementIds = new[] { box }, center = new[] { 0, 0, 0 }, angle_deg = 90 });
                // A 90-degree turn about the origin carries the 0..10 square in x and y to x
                // -10..0 and y 0..10, so the turn is anticlockwise seen from +z.
                AssertBox(BoxOf(-10, 0, 0, 0, 10, 10), client.BBox(box));
                // The set_primitive operation is recognised but refused with E_NOT_IMPLEMENTED.
                Assert.Equal("E_NOT_IMPLEMENTED", client.Error("solid.modify", new { op = "set_primitive", elementIds = new[] { box } }));
            }
        }

        [Fact]
        public void SubtractReplacesTheTargetByPiecesOnItsLevel()
        {
            using (BridgeClient client = m_host.Design("subtract"))
            {
                client.Ok("level.create", new { name = "Cut" });
                string target = client.Create(Box(0, 0, 0, 100, 50, 100, "Cut"), "solid.create");
                // The cutter covers x 40..60, y 10..30 and z -10..200, so it passes clean through
                // the target's full height and leaves a hole.
                string cutter = client.Create(Box(40, 10, -10, 20, 20, 210), "solid.create");
                Dictionary<string, object> result = client.Ok("solid.subtract", new { target, cutter });
                Assert.Equal(4, result["pieceCount"]);
                // An unfiltered query finds just the four pieces, so both the target and, by
                // default, the cutter are gone after the subtraction.
                Dictionary<string, object> left = client.Ok("element.query", new { });
                Assert.Equal(4, left["total"]);
                List<Dictionary<string, object>> pieces = ((IEnumerable)left["items"]).Cast<Dictionary<string, object>>().ToList();
                Assert.All(pieces, p => Assert.Equal("Cut", p["level"]));
                // The fourth piece listed is the strip beyond the hole in y: x 40..60 and y 30..50
                // over the full height.
                AssertBox(BoxOf(40, 30, 0, 60, 50, 100), pieces[3]["bbox"]);

                string keep = client.Create(Box(0, 0, 90, 10, 10, 20), "solid.create");
                // With deleteCutters false the cutter element must survive, while the original
                // target, already replaced by its pieces, stays gone.
                client.Ok("solid.subtract", new { target = FirstId(result), cutters = new[] { keep }, deleteCutters = false });
                Assert.Equal(true, client.Ok("verify.element", new { elementId = keep })["exists"]);
                Assert.Equal(false, client.Ok("verify.element", new { elementId = target })["exists"]);
            }
        }

        [Fact]
        public void SubtractRefusesNonSolidsAndTooManyPieces()
        {
            using (BridgeClient client = m_host.Design("subtract-errors"))
            {
                string target = client.Create(Box(0, 0, 0, 100, 100, 100), "solid.create");
                string line = client.Create(new { type = "line", start = new[] { 0, 0 }, end = new[] { 1, 1 } });
                // A line is refused both as cutter and as target, with the same code in each role.
                Assert.Equal("E_UNSUPPORTED_KIND", client.Error("solid.subtract", new { target, cutter = line }));
                Assert.Equal("E_UNSUPPORTED_KIND", client.Error("solid.subtract", new { target = line, cutter = target }));
                // Thin walls across the box, alternately along x and y, split it into more than 128 pieces.
                var walls = new List<string>();
                for (int k = 0; k < 5; k++)
                {
                    // Walls along x sit at y = 5, 20, 35, 50 and 65 and stand 3..97 high. The
                    // crosswise walls sit at the same x values and stand 4..96 high.
                    walls.Add(client.Create(Box(-1, 5 + 15 * k, 3, 102, 1, 94), "solid.create"));
                    walls.Add(client.Create(Box(5 + 15 * k, -1, 4, 1, 102, 92), "solid.create"));
                }
                // The ten walls are passed together as a cutters list, so a single subtraction
                // meets them all.
                Assert.Equal("E_GEOMETRY_TOO_COMPLEX", client.Error("solid.subtract", new { target, cutters = walls }));
                // Target, line and ten walls make 12, so a refused subtraction leaves every
                // element in place.
                Assert.Equal(12, client.Ok("verify.state")["elementCount"]);
            }
        }

        [Fact]
        public void SelftestRunWritesAReportWithEveryCaseOk()
        {
            using (BridgeClient client = m_host.Design("selftest"))
                AssertReport((string)client.Ok("selftest.run")["reportPath"]);
        }

        [Fact]
        public void SelftestKeyinShowsItsReportPath()
        {
            // The empty using block opens the design through a client and releases it straight
            // away, so the key-in below goes to the host directly.
            using (BridgeClient client = m_host.Design("selftest-keyin")) { }
            m_host.Keyin("MST_MCP SELFTEST");
            // The report path is read from the output line, starting at its first '/', so the line
            // must contain one or Substring throws.
            string dialog = m_host.WaitForOutput("Selftest finished");
            AssertReport(dialog.Substring(dialog.IndexOf('/')).Trim());
        }

        /// <summary>
        /// Checks that the report lies under the add-in's log folder, lists exactly these five
        /// cases in this order, and marks each one ok.
        /// </summary>
        private static void AssertReport(string path)
        {
            Assert.StartsWith(MstMcp.Config.AddinConfig.LogDir, path);
            // JavaScriptSerializer returns JSON objects as string-keyed dictionaries and arrays as
            // object arrays, which explains the casts through IEnumerable.
            var report = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
            List<Dictionary<string, object>> cases = ((IEnumerable)report["cases"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "session.info", "line_100mm", "box_100x50x100", "read_line", "read_box" }, cases.Select(c => (string)c["name"]).ToArray());
            Assert.All(cases, c => Assert.Equal(true, c["ok"]));
        }
    }
}
