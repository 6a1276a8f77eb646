/*
 * Integration tests that drive the element, model transform, selection, verify, stats and batch
 * methods over a BridgeClient and check the replies. Each test opens its own named design on the
 * host that the class shares. It then creates geometry, calls one or more methods and compares the
 * returned ranges, IDs, counts or error codes with values worked out by hand from the inputs. The
 * three private helpers only build request payloads or pull ID lists out of reply dictionaries.
 * Expected boxes are written as BoxOf(minX, minY, minZ, maxX, maxY, maxZ).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static MstMcp.Tests.BridgeClient;

namespace MstMcp.Tests
{
    /// <summary>Elements, model transforms, selection, verification, statistics and batches.</summary>
    public sealed class ElementTests : IClassFixture<HostProcess>
    {
        /// <summary>
        /// xUnit builds one HostProcess for the whole class and passes the same instance to every
        /// test, so tests keep apart by each opening its own design name rather than by getting a
        /// fresh host.
        /// </summary>
        private readonly HostProcess m_host;
        public ElementTests(HostProcess host) { m_host = host; }

        /// <summary>
        /// Builds a line payload in the XY plane with z fixed at 0 at both ends, so every range
        /// computed from it has zero height.
        /// </summary>
        private static object Line(double x0, double y0, double x1, double y1)
        {
            return new { type = "line", start = new[] { x0, y0, 0 }, end = new[] { x1, y1, 0 } };
        }

        /// <summary>
        /// Reads the list stored under key and turns each entry into a string with
        /// Convert.ToString, so the result can be compared with the string IDs returned by Create.
        /// </summary>
        private static List<string> Ids(Dictionary<string, object> result, string key)
        {
            return ((IEnumerable)result[key]).Cast<object>().Select(Convert.ToString).ToList();
        }

        /// <summary>
        /// Takes the elementId of each entry in a query reply's items list, in reply order, so the
        /// asserts also check the order of the results.
        /// </summary>
        private static string[] ItemIds(Dictionary<string, object> query)
        {
            return ((IEnumerable)query["items"]).Cast<Dictionary<string, object>>().Select(i => (string)i["elementId"]).ToArray();
        }

        [Fact]
        public void CreateLineWithPropertiesReportsItsBox()
        {
            using (BridgeClient client = m_host.Design("create-line"))
            {
                // The level must exist before the create call names it, or the call fails with
                // E_LEVEL_NOT_FOUND as CreateRejectsBadInput shows.
                client.Ok("level.create", new { name = "Edges" });
                Dictionary<string, object> reply = client.Result("element.create", new { type = "line", start = new[] { 0, 0, 0 }, end = new[] { 100, 0, 0 }, color = 3, weight = 2, level = "Edges", transparency = 0.5 });
                // Evidence comes with the create reply itself, so the verified flag and range are
                // checked without a second call.
                var evidence = (Dictionary<string, object>)reply["evidence"];
                Assert.Equal(true, evidence["verified"]);
                AssertBox(BoxOf(0, 0, 0, 100, 0, 0), evidence["bbox"]);
                string id = FirstId((Dictionary<string, object>)reply["result"]);
                Dictionary<string, object> line = client.Ok("element.get", new { elementId = id });
                Assert.Equal("Edges", line["level"]);
                // A two-point line is reported under the type name "Line String", the same name a
                // polyline gets below.
                Assert.Equal("Line String", line["typeName"]);
            }
        }

        [Fact]
        public void CreateCurvesReportTheirExactRanges()
        {
            using (BridgeClient client = m_host.Design("create-curves"))
            {
                // The normal (1,0,0) puts the circle in the YZ plane, so x stays at 5 while y
                // spans 5±10 and z spans 0±10, which gives the expected box.
                string circle = client.Create(new { type = "circle", center = new[] { 5, 5, 0 }, radius_mm = 10, normal = new[] { 1, 0, 0 } });
                AssertBox(BoxOf(5, -5, -10, 5, 15, 10), client.BBox(circle));
                // An arc from 0° to 90° with radius 10 runs from (10,0) to (0,10), so its range is
                // the quarter square 0..10 and not the full circle.
                string arc = client.Create(new { type = "arc", center = new[] { 0, 0, 0 }, radius_mm = 10, start_angle_deg = 0, end_angle_deg = 90 });
                AssertBox(BoxOf(0, 0, 0, 10, 10, 0), client.BBox(arc));
            }
        }

        [Fact]
        public void CreateRectanglePolylineAndShape()
        {
            using (BridgeClient client = m_host.Design("create-shapes"))
            {
                // Two 2D corners are enough for a rectangle, and its range is the box they span at
                // z 0.
                AssertBox(BoxOf(0, 0, 0, 10, 5, 0), client.BBox(client.Create(new { type = "rectangle", corner1 = new[] { 0, 0 }, corner2 = new[] { 10, 5 } })));
                // Closing the polyline does not change its type name or its range, which is still
                // the span of its three points.
                string polyline = client.Create(new { type = "polyline", points = new[] { new[] { 0, 0 }, new[] { 20, 0 }, new[] { 20, 30 } }, closed = true });
                Assert.Equal("Line String", client.Ok("element.get", new { elementId = polyline })["typeName"]);
                AssertBox(BoxOf(0, 0, 0, 20, 30, 0), client.BBox(polyline));
                // Three points make a triangle, reported under the type name "Shape".
                string shape = client.Create(new { type = "shape", points = new[] { new[] { -5, 0 }, new[] { 5, 0 }, new[] { 0, 8 } } });
                Assert.Equal("Shape", client.Ok("element.get", new { elementId = shape })["typeName"]);
                AssertBox(BoxOf(-5, 0, 0, 5, 8, 0), client.BBox(shape));
            }
        }

        [Fact]
        public void CreateTextRangeFollowsHeightLengthAndRotation()
        {
            using (BridgeClient client = m_host.Design("create-text"))
            {
                // With height 10 the four characters are expected to span 20 in x and 10 in y from
                // the origin point (10,20).
                string flat = client.Create(new { type = "text", text = "ABCD", position = new[] { 10, 20, 0 }, height_mm = 10 });
                Assert.Equal("Text", client.Ok("element.get", new { elementId = flat })["typeName"]);
                AssertBox(BoxOf(10, 20, 0, 30, 30, 0), client.BBox(flat));
                // Turning the 20 by 10 range 90° about (10,20) sends the corner (30,20) to (10,40)
                // and (10,30) to (0,20), so x becomes 0..10 and y becomes 20..40.
                string turned = client.Create(new { type = "text", text = "ABCD", position = new[] { 10, 20, 0 }, height_mm = 10, rotation_deg = 90 });
                AssertBox(BoxOf(0, 20, 0, 10, 40, 0), client.BBox(turned));
            }
        }

        [Fact]
        public void CreateRejectsBadInput()
        {
            using (BridgeClient client = m_host.Design("create-errors"))
            {
                // Each bad payload is rejected in turn: zero radius, a single-point polyline, a
                // two-point shape, an unknown type and a level that does not exist.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("element.create", new { type = "circle", center = new[] { 0, 0 }, radius_mm = 0 }));
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("element.create", new { type = "polyline", points = new[] { new[] { 0, 0 } } }));
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("element.create", new { type = "shape", points = new[] { new[] { 0, 0 }, new[] { 1, 1 } } }));
                Assert.Equal("E_UNSUPPORTED_KIND", client.Error("element.create", new { type = "spline" }));
                Assert.Equal("E_LEVEL_NOT_FOUND", client.Error("element.create", new { type = "line", start = new[] { 0, 0 }, end = new[] { 1, 0 }, level = "Nope" }));
                // An element count of 0 shows that no rejected call left an element behind.
                Assert.Equal(0, client.Ok("verify.state")["elementCount"]);
            }
        }

        [Fact]
        public void QueryFiltersByIdsTypesLevelAndBoxAndPages()
        {
            using (BridgeClient client = m_host.Design("query"))
            {
                client.Ok("level.create", new { name = "Far" });
                string near = client.Create(Line(0, 0, 10, 0));
                string circle = client.Create(new { type = "circle", center = new[] { 0, 0 }, radius_mm = 5 });
                string far = client.Create(new { type = "line", start = new[] { 1000, 0 }, end = new[] { 1010, 0 }, level = "Far" });

                // Filtering by "line" returns both lines in creation order and leaves out the
                // circle.
                Assert.Equal(new[] { near, far }, ItemIds(client.Ok("element.query", new { types = new[] { "line" } })));
                // Lower-case "far" still matches the level "Far", so the level filter ignores
                // case.
                Dictionary<string, object> byLevel = client.Ok("element.query", new { level = "far" });
                Assert.Equal(1, byLevel["total"]);
                // The tiny box at the origin touches the near line, which starts at (0,0), and
                // overlaps the circle's range of -5..5, but not the far line at x 1000, so the
                // total is 2.
                Dictionary<string, object> byBox = client.Ok("element.query", new { bbox = new { min = new[] { -1, -1, -1 }, max = new[] { 1, 1, 1 } } });
                Assert.Equal(2, byBox["total"]);
                Assert.Equal(1, client.Ok("element.query", new { elementIds = new[] { circle } })["total"]);

                // With an offset of 1 and a limit of 2 the page holds the second and third
                // elements; 1 + 2 reaches the total of 3, so hasMore is false, while a limit of 1
                // leaves two more and reports true.
                Dictionary<string, object> page = client.Ok("element.query", new { limit = 2, offset = 1 });
                Assert.Equal(3, page["total"]);
                Assert.Equal(false, page["hasMore"]);
                Assert.Equal(new[] { circle, far }, ItemIds(page));
                Assert.Equal(true, client.Ok("element.query", new { limit = 1 })["hasMore"]);
            }
        }

        [Fact]
        public void GetListsChildrenOfACellAndUnknownIdIsNotFound()
        {
            using (BridgeClient client = m_host.Design("get"))
            {
                string a = client.Create(Line(0, 0, 10, 0));
                string b = client.Create(Line(0, 0, 0, 20));
                // part.define groups the two lines into a cell and returns the cell's own
                // elementId.
                string cell = (string)client.Ok("part.define", new { name = "Corner", source = new { elementIds = new[] { a, b } } })["elementId"];
                Dictionary<string, object> get = client.Ok("element.get", new { elementId = cell, includeChildren = true });
                Assert.Equal(2, get["childCount"]);
                List<Dictionary<string, object>> children = ((IEnumerable)get["children"]).Cast<Dictionary<string, object>>().ToList();
                // The second child is line b, whose range is the segment from (0,0) to (0,20). The
                // cell's range is the union of both lines.
                AssertBox(BoxOf(0, 0, 0, 0, 20, 0), children[1]["bbox"]);
                AssertBox(BoxOf(0, 0, 0, 10, 20, 0), get["bbox"]);
                // An unknown ID is reported as E_ELEMENT_NOT_FOUND, not as an empty reply.
                Assert.Equal("E_ELEMENT_NOT_FOUND", client.Error("element.get", new { elementId = "987654" }));
            }
        }

        [Fact]
        public void MoveShiftsTheLine()
        {
            using (BridgeClient client = m_host.Design("move"))
            {
                string line = client.Create(Line(0, 0, 100, 0));
                // The translation has only x and y, so z is left alone. The "updated" list echoes
                // the moved ID.
                Assert.Equal(new[] { line }, Ids(client.Ok("element.modify", new { op = "move", elementIds = new[] { line }, translation = new[] { 10, 5 } }), "updated"));
                AssertBox(BoxOf(10, 5, 0, 110, 5, 0), client.BBox(line));
            }
        }

        [Fact]
        public void RotateTurnsAboutCenterAndAxis()
        {
            using (BridgeClient client = m_host.Design("rotate"))
            {
                string line = client.Create(Line(10, 0, 20, 0));
                // With no axis given, the 90° turn about (10,0,0) stays in the XY plane and sends
                // (20,0) to (10,10).
                client.Ok("element.modify", new { op = "rotate", elementIds = new[] { line }, center = new[] { 10, 0, 0 }, angle_deg = 90 });
                AssertBox(BoxOf(10, 0, 0, 10, 10, 0), client.BBox(line));
                // A quarter turn about the x axis through the origin carries y into z, so the end
                // at (10,10,0) moves to (10,0,10).
                client.Ok("element.modify", new { op = "rotate", elementIds = new[] { line }, center = new[] { 0, 0, 0 }, axis = new[] { 1, 0, 0 }, angle_deg = 90 });
                AssertBox(BoxOf(10, 0, 0, 10, 0, 10), client.BBox(line));
            }
        }

        [Fact]
        public void ScaleUniformlyPerAxisAndAboutACenter()
        {
            using (BridgeClient client = m_host.Design("scale"))
            {
                string rect = client.Create(new { type = "rectangle", corner1 = new[] { 10, 10 }, corner2 = new[] { 20, 20 } });
                // With a single factor and no center, scaling is about the origin, so 10..20
                // doubles to 20..40 on both axes.
                client.Ok("element.modify", new { op = "scale", elementIds = new[] { rect }, scale = 2 });
                AssertBox(BoxOf(20, 20, 0, 40, 40, 0), client.BBox(rect));
                // Per-axis factors about (20,20): x becomes 20 + 0.5·(0..20) = 20..30 and y
                // becomes 20 + 2·(0..20) = 20..60.
                client.Ok("element.modify", new { op = "scale", elementIds = new[] { rect }, scale = new[] { 0.5, 2 }, center = new[] { 20, 20, 0 } });
                AssertBox(BoxOf(20, 20, 0, 30, 60, 0), client.BBox(rect));
            }
        }

        [Fact]
        public void CopyOpAndCopyFlagMakeNewElements()
        {
            using (BridgeClient client = m_host.Design("copy"))
            {
                string line = client.Create(Line(0, 0, 10, 0));
                // The copy op with no transform places the new element over the original, and the
                // returned ID is the new one.
                string plain = FirstId(client.Ok("element.modify", new { op = "copy", elementIds = new[] { line } }));
                AssertBox(BoxOf(0, 0, 0, 10, 0, 0), client.BBox(plain));
                // With copy = true the move is applied to a new element and the original stays
                // where it was, as the next two boxes show.
                string moved = FirstId(client.Ok("element.modify", new { op = "move", copy = true, elementIds = new[] { line }, translation = new[] { 0, 50 } }));
                AssertBox(BoxOf(0, 50, 0, 10, 50, 0), client.BBox(moved));
                AssertBox(BoxOf(0, 0, 0, 10, 0, 0), client.BBox(line));
                // Three elements means the original plus two copies.
                Assert.Equal(3, client.Ok("verify.state")["elementCount"]);
            }
        }

        [Fact]
        public void MirrorReflectsAboutTheGivenPlane()
        {
            using (BridgeClient client = m_host.Design("mirror"))
            {
                string line = client.Create(Line(10, 5, 110, 5));
                // A plane through the origin with normal +x negates x, so 10..110 becomes
                // -110..-10.
                client.Ok("element.modify", new { op = "mirror", elementIds = new[] { line }, mirrorPlane = new { origin = new[] { 0, 0, 0 }, normal = new[] { 1, 0, 0 } } });
                AssertBox(BoxOf(-110, 5, 0, -10, 5, 0), client.BBox(line));
                // Reflecting y = 5 in the plane y = 20 gives 2·20 − 5 = 35. Because copy is set,
                // the original keeps its place.
                string copy = FirstId(client.Ok("element.modify", new { op = "mirror", copy = true, elementIds = new[] { line }, mirrorPlane = new { origin = new[] { 0, 20, 0 }, normal = new[] { 0, 1, 0 } } }));
                AssertBox(BoxOf(-110, 35, 0, -10, 35, 0), client.BBox(copy));
                // Mirror without a mirrorPlane is rejected rather than given a default plane.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("element.modify", new { op = "mirror", elementIds = new[] { line } }));

                string tilted = client.Create(Line(0, 10, 100, 10));
                // The normal (0,1,1) is not unit length. For a point (x,10,0) the distance along
                // the unit normal is 10/√2, and subtracting twice that gives (x,0,-10).
                client.Ok("element.modify", new { op = "mirror", elementIds = new[] { tilted }, mirrorPlane = new { origin = new[] { 0, 0, 0 }, normal = new[] { 0, 1, 1 } } });
                AssertBox(BoxOf(0, 0, -10, 100, 0, -10), client.BBox(tilted));
                // The normal (0,0,0.5) is also not unit length, yet it still reflects in z = 0, so
                // z -10 becomes 10.
                client.Ok("element.modify", new { op = "mirror", elementIds = new[] { tilted }, mirrorPlane = new { origin = new[] { 0, 0, 0 }, normal = new[] { 0, 0, 0.5 } } });
                AssertBox(BoxOf(0, 0, 10, 100, 0, 10), client.BBox(tilted));
            }
        }

        [Fact]
        public void SetPropsChangesLevelAndUnknownIdsLandInErrors()
        {
            using (BridgeClient client = m_host.Design("set-props"))
            {
                client.Ok("level.create", new { name = "Other" });
                string line = client.Create(Line(0, 0, 1, 0));
                // One ID is valid and one unknown. The call still succeeds: the valid ID is
                // updated and the unknown one is listed under errors.
                Dictionary<string, object> result = client.Ok("element.modify", new { op = "set_props", elementIds = new[] { line, "424242" }, properties = new { level = "Other" } });
                Assert.Equal(new[] { line }, Ids(result, "updated"));
                Assert.Equal("424242", ((IEnumerable)result["errors"]).Cast<Dictionary<string, object>>().Single()["elementId"]);
                Assert.Equal("Other", client.Ok("element.get", new { elementId = line })["level"]);
                // An op name that is not recognised fails the whole call with E_INVALID_ARGUMENT.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("element.modify", new { op = "twist", elementIds = new[] { line } }));
            }
        }

        [Fact]
        public void SetPropertiesAppliesToEveryId()
        {
            using (BridgeClient client = m_host.Design("set-properties"))
            {
                client.Ok("level.create", new { name = "Marked" });
                string a = client.Create(Line(0, 0, 1, 0)), b = client.Create(Line(0, 1, 1, 1));
                // Both properties are applied to each ID, and the updated list keeps the request
                // order.
                Assert.Equal(new[] { a, b }, Ids(client.Ok("element.setProperties", new { elementIds = new[] { a, b }, properties = new { level = "Marked", color = 2 } }), "updated"));
                Assert.Equal(2, client.Ok("element.query", new { level = "Marked" })["total"]);
                // When the only ID is unknown, setProperties fails the call with
                // E_ELEMENT_NOT_FOUND rather than listing it under errors as set_props does.
                Assert.Equal("E_ELEMENT_NOT_FOUND", client.Error("element.setProperties", new { elementIds = new[] { "31337" }, properties = new { color = 1 } }));
            }
        }

        [Fact]
        public void DeleteNeedsConfirmHonoursDryRunAndReportsNotFound()
        {
            using (BridgeClient client = m_host.Design("delete"))
            {
                string line = client.Create(Line(0, 0, 1, 0));
                // Without confirm the delete is refused before anything else is checked.
                Assert.Equal("E_PERMISSION_DENIED", client.Error("element.delete", new { elementIds = new[] { line } }));
                // A dry run with confirm returns an empty deleted list, and the element count of 1
                // shows that nothing was removed.
                Dictionary<string, object> dry = client.Ok("element.delete", new { elementIds = new[] { line }, confirm = true, dryRun = true });
                Assert.Empty(Ids(dry, "deleted"));
                Assert.Equal(1, client.Ok("verify.state")["elementCount"]);
                // Found and unknown IDs are split between deleted and notFound, and the call
                // succeeds.
                Dictionary<string, object> done = client.Ok("element.delete", new { elementIds = new[] { line, "55555" }, confirm = true });
                Assert.Equal(new[] { line }, Ids(done, "deleted"));
                Assert.Equal(new[] { "55555" }, Ids(done, "notFound"));
                Assert.Equal(false, client.Ok("verify.element", new { elementId = line })["exists"]);
            }
        }

        [Fact]
        public void DeleteOfASolidGoesThroughTheSelection()
        {
            using (BridgeClient client = m_host.Design("delete-solid"))
            {
                // The solid is created through solid.create instead of element.create, and Create
                // takes that method name as its second argument.
                string box = client.Create(new { kind = "box", base_origin = new[] { 0, 0, 0 }, top_origin = new[] { 0, 0, 10 }, base_x_mm = 10, base_y_mm = 10, top_x_mm = 10, top_y_mm = 10 }, "solid.create");
                Assert.Equal(new[] { box }, Ids(client.Ok("element.delete", new { elementIds = new[] { box }, confirm = true }), "deleted"));
                Assert.Equal(0, client.Ok("verify.state")["elementCount"]);
                // After the solid is deleted, both the element count and the selection count read
                // 0.
                Assert.Equal(0, client.Ok("selection.get")["count"]);
            }
        }

        [Fact]
        public void ModelTransformMovesEveryElementOfTheNamedModel()
        {
            using (BridgeClient client = m_host.Design("model-transform"))
            {
                // model.create only adds the model, so it has to be made active before lines can
                // be created in it.
                client.Ok("model.create", new { name = "Other", is3d = true });
                client.Ok("model.setActive", new { model = "Other" });
                string a = client.Create(Line(0, 0, 10, 0)), b = client.Create(Line(0, 10, 10, 10));
                client.Ok("model.setActive", new { model = "Default" });
                string untouched = client.Create(Line(0, 0, 1, 0));
                // The named model is transformed while Default is active. updated counts its two
                // lines, and the line in Default keeps its range.
                Dictionary<string, object> result = client.Ok("model.transform", new { model = "Other", op = "move", translation = new[] { 5, 0, 1 } });
                Assert.Equal(2, result["updated"]);
                AssertBox(BoxOf(0, 0, 0, 1, 0, 0), client.BBox(untouched));
                client.Ok("model.setActive", new { model = "Other" });
                AssertBox(BoxOf(5, 0, 1, 15, 0, 1), client.BBox(a));
                // Without a model name the active model "Other" is used. The 180° turn about the
                // center of its combined range, (10,5,1), swaps the lines' y values between 0 and
                // 10.
                client.Ok("model.transform", new { op = "rotate", angle_deg = 180 });
                AssertBox(BoxOf(5, 10, 1, 15, 10, 1), client.BBox(a));
                AssertBox(BoxOf(5, 0, 1, 15, 0, 1), client.BBox(b));
                // A scale of -1 is rejected with E_INVALID_ARGUMENT.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("model.transform", new { op = "scale", scale = -1 }));
            }
        }

        [Fact]
        public void ArrayCopyLaysOutAGridWithinTheCellLimit()
        {
            using (BridgeClient client = m_host.Design("array"))
            {
                string line = client.Create(Line(0, 0, 10, 0));
                // A 2 by 3 grid has 6 places. The original fills one, so 5 copies are created.
                Dictionary<string, object> result = client.Ok("model.arrayCopy", new { elementIds = new[] { line }, rows = 2, columns = 3, row_spacing_mm = 100, column_spacing_mm = 50 });
                Assert.Equal(5, result["createdCount"]);
                Dictionary<string, object> stats = client.Ok("stats.model");
                // The columns add 0, 50 and 100 in x, which with the 10-long line gives 0..110,
                // and the rows add 0 and 100 in y.
                AssertBox(BoxOf(0, 0, 0, 110, 100, 0), stats["range_mm"]);
                // A call with no elementIds and a 50 by 41 grid is rejected.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("model.arrayCopy", new { rows = 50, columns = 41 }));
            }
        }

        [Fact]
        public void SelectionSetReplacesOrAddsAndReportsNotFound()
        {
            using (BridgeClient client = m_host.Design("selection"))
            {
                string a = client.Create(Line(0, 0, 1, 0)), b = client.Create(Line(0, 1, 1, 1));
                // The valid ID is selected and the unknown one comes back under notFound, with no
                // error for the call.
                Dictionary<string, object> set = client.Ok("selection.set", new { elementIds = new[] { a, "77777" } });
                Assert.Equal(new[] { "77777" }, Ids(set, "notFound"));
                // With add = true, b is appended to the existing selection, and selection.get
                // lists the IDs in the order they were added.
                client.Ok("selection.set", new { elementIds = new[] { b }, add = true });
                Assert.Equal(new[] { a, b }, Ids(client.Ok("selection.get"), "elementIds"));
                // Without add the selection is replaced, so only b remains.
                client.Ok("selection.set", new { elementIds = new[] { b } });
                Assert.Equal(new[] { b }, Ids(client.Ok("selection.get"), "elementIds"));
            }
        }

        [Fact]
        public void VerifyElementMatchesAndListsMismatches()
        {
            using (BridgeClient client = m_host.Design("verify-element"))
            {
                string line = client.Create(Line(0, 0, 100, 0));
                // The lower-case type name still matches "Line String", and a maximum x of 100.005
                // is accepted for a line ending at 100.
                Dictionary<string, object> good = client.Ok("verify.element", new { elementId = line, expect = new { type = "line string", level = "Default", bbox = BoxOf(0, 0, 0, 100.005, 0, 0) } });
                Assert.Equal(true, good["matches"]);
                Dictionary<string, object> bad = client.Ok("verify.element", new { elementId = line, expect = new { type = "Arc", bbox = BoxOf(0, 0, 0, 50, 0, 0) } });
                Assert.Equal(false, bad["matches"]);
                // Mismatches are listed one per field, type before bbox, in the order the expected
                // fields are given.
                Assert.Equal(new[] { "type", "bbox" }, ((IEnumerable)bad["mismatches"]).Cast<Dictionary<string, object>>().Select(m => (string)m["field"]).ToArray());
                // An unknown ID gives a normal reply with exists = false, while an empty ID is
                // rejected as an invalid argument.
                Assert.Equal(false, client.Ok("verify.element", new { elementId = "99999" })["exists"]);
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("verify.element", new { elementId = "" }));
            }
        }

        [Fact]
        public void VerifyCompareReportsSizesAndCenterOffset()
        {
            using (BridgeClient client = m_host.Design("verify-compare"))
            {
                // Both lines are 10 long. Their centers are (5,0,0) and (10,5,0), so the offset is
                // (5,5,0).
                string a = client.Create(Line(0, 0, 10, 0)), b = client.Create(Line(5, 5, 15, 5));
                Dictionary<string, object> result = client.Ok("verify.compare", new { elementIds = new[] { a, b } });
                Assert.Equal(true, result["sameType"]);
                Assert.Equal(true, result["sameSize"]);
                Assert.Equal(new double[] { 5, 5, 0 }, Numbers(result["centerOffset_mm"]));
                // compare needs at least two IDs, and any unknown ID fails the call.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("verify.compare", new { elementIds = new[] { a } }));
                Assert.Equal("E_ELEMENT_NOT_FOUND", client.Error("verify.compare", new { elementIds = new[] { a, "12121" } }));
            }
        }

        [Fact]
        public void VerifyStateAndHealthReportTheSession()
        {
            using (BridgeClient client = m_host.Design("verify-state"))
            {
                client.Create(Line(0, 0, 1, 0));
                Dictionary<string, object> state = client.Ok("verify.state");
                Assert.Equal(1, state["elementCount"]);
                Assert.Equal("Default", state["model"]);
                Dictionary<string, object> health = client.Ok("health.check");
                Assert.Equal(true, health["ok"]);
                // The health reply gives the host's port and a file path ending in the name passed
                // to Design plus ".dgn".
                Assert.Equal(m_host.Port, health["port"]);
                Assert.EndsWith("verify-state.dgn", (string)health["file"]);
            }
        }

        [Fact]
        public void StatsCountByTypeAndLevelWithTheUnionRange()
        {
            using (BridgeClient client = m_host.Design("stats"))
            {
                // A design with no elements reports a null range instead of an empty box.
                Assert.Null(client.Ok("stats.model")["range_mm"]);
                client.Ok("level.create", new { name = "Rings" });
                client.Create(Line(0, 0, 10, 0));
                client.Create(new { type = "circle", center = new[] { 0, 0 }, radius_mm = 5, level = "Rings" });
                Dictionary<string, object> stats = client.Ok("stats.model");
                Assert.Equal(2, stats["elementCount"]);
                // The circle is counted under the type name "Ellipse".
                Assert.Equal(1, ((Dictionary<string, object>)stats["byType"])["Ellipse"]);
                Assert.Equal(1, ((Dictionary<string, object>)stats["byLevel"])["Rings"]);
                // The union of the line (0..10, y 0) and the circle (-5..5 in x and y) is -5..10
                // in x and -5..5 in y.
                AssertBox(BoxOf(-5, -5, 0, 10, 5, 0), stats["range_mm"]);
            }
        }

        [Fact]
        public void BatchRunsInOrderRefusesNestingAndStopsOnError()
        {
            using (BridgeClient client = m_host.Design("batch"))
            {
                var calls = new object[]
                {
                    new { method = "element.create", @params = Line(0, 0, 1, 0) },
                    new { method = "batch", @params = new { } },
                    new { method = "element.create", @params = Line(0, 1, 1, 1) }
                };
                // stopOnError is left out here, so the batch stops after the nested call fails:
                // two calls were run, one failed, and the third line was never created.
                Dictionary<string, object> stopped = client.Ok("batch", new { calls });
                Assert.Equal(2, stopped["executed"]);
                Assert.Equal(1, stopped["failed"]);
                var refused = ((IEnumerable)stopped["results"]).Cast<Dictionary<string, object>>().ElementAt(1);
                // The nested batch is the second result and carries E_INVALID_ARGUMENT in its
                // error.
                Assert.Equal("E_INVALID_ARGUMENT", ((Dictionary<string, object>)refused["error"])["code"]);
                // With stopOnError false all three calls run. That adds two lines to the one made
                // above, so the count is 3.
                Dictionary<string, object> all = client.Ok("batch", new { calls, stopOnError = false });
                Assert.Equal(3, all["executed"]);
                Assert.Equal(3, client.Ok("verify.state")["elementCount"]);
                // A batch with an empty calls list is rejected.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("batch", new { calls = new object[0] }));
            }
        }
    }
}
