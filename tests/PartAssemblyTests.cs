/*
 * Drives the add-in's part and assembly calls over the bridge against one host shared by the
 * class, and checks the results by element bounding boxes and error codes. Each test opens its own
 * fresh design through HostProcess.Design, so elements from one test do not show in another's
 * model, while the part and assembly registries live in the add-in's data folder. DefineDoor
 * builds the parametric part most tests reuse, and Line and Strings shorten element creation and
 * list reading. The last test starts a second host on a saved design to check that the registries
 * load again after a restart.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static MstMcp.Tests.BridgeClient;

// The hosts share the add-in's data folder (token, parts.json, assemblies.json), so the test
// classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MstMcp.Tests
{
    /// <summary>Cell and parametric parts, and assemblies of them.</summary>
    public sealed class PartAssemblyTests : IClassFixture<HostProcess>
    {
        /// <summary>
        /// Created once by xUnit for this class and shared by every test in it; disposing it at the
        /// end sends EXIT to the host.
        /// </summary>
        private readonly HostProcess m_host;
        public PartAssemblyTests(HostProcess host) { m_host = host; }

        /// <summary>
        /// Draws a line from the origin to (x1, y1, 0) and returns its element id, so calls with
        /// (10, 0) and (0, 20) give an L whose box is 0..10 by 0..20.
        /// </summary>
        private static string Line(BridgeClient client, double x1, double y1)
        {
            return client.Create(new { type = "line", start = new[] { 0, 0, 0 }, end = new[] { x1, y1, 0 } });
        }

        /// <summary>A parametric part of a 500 x 100 x 20 box whose width follows the Width parameter.</summary>
        private static string DefineDoor(BridgeClient client, string name)
        {
            // The base sits at z 0 and the top at z 20 with equal 500 x 100 faces, so an unscaled,
            // unrotated instance spans 0..500, 0..100, 0..20 from its origin.
            string box = client.Create(new { kind = "box", base_origin = new[] { 0, 0, 0 }, top_origin = new[] { 0, 0, 20 }, base_x_mm = 500, base_y_mm = 100, top_x_mm = 500, top_y_mm = 100 }, "solid.create");
            // Eight parameter entries that mix typed objects with bare true and string values; the
            // define test counts all eight and expects Locked back as Boolean. Only Wide is
            // declared as a set, and the recipe ties x to Width.
            return (string)client.Ok("part.define", new
            {
                name, mode = "parametric", source = new { elementIds = new[] { box } },
                parameters = new Dictionary<string, object>
                {
                    { "Width", new { type = "distance", @default = 500 } }, { "Swing", new { type = "angle", @default = 90 } },
                    { "Glass", new { type = "area", @default = 2 } }, { "Ratio", new { type = "scalar", @default = 0.5 } },
                    { "Panels", new { type = "int", @default = 2 } }, { "Locked", true }, { "Maker", "ACME" }, { "Code", new { type = "custom", @default = "X1" } }
                },
                parameterSets = new { Wide = new { Width = 1000 } },
                recipe = new { @params = new { x = "Width" } }
            })["partId"];
        }

        /// <summary>
        /// Casts each item of a decoded JSON array to string; an item that is not a string throws
        /// InvalidCastException and so fails the test.
        /// </summary>
        private static List<string> Strings(object list) { return ((IEnumerable)list).Cast<object>().Select(o => (string)o).ToList(); }

        [Fact]
        public void CellPartPlacesCopiesThroughScaleRotationAndOrigin()
        {
            using (BridgeClient client = m_host.Design("cell-part"))
            {
                // Two lines make a two-child cell whose box is 0..10 by 0..20 at z 0, and
                // part.list must then include the new id.
                string partId = (string)client.Ok("part.define", new { name = "Corner", source = new { elementIds = new[] { Line(client, 10, 0), Line(client, 0, 20) } } })["partId"];
                Dictionary<string, object> info = client.Ok("part.info", new { partId });
                var cell = (Dictionary<string, object>)info["element"];
                Assert.Equal(2, cell["childCount"]);
                AssertBox(BoxOf(0, 0, 0, 10, 20, 0), cell["bbox"]);
                Assert.Contains(partId, ((IEnumerable)client.Ok("part.list")["items"]).Cast<Dictionary<string, object>>().Select(p => (string)p["partId"]));

                // Traced as scale, turn, shift: scale 2 makes the L 0..20 by 0..40, a 90 degree
                // turn about z maps (x, y) to (-y, x), giving x -40..0 and y 0..20, and the origin
                // 100 in x gives 60..100 by 0..20.
                string placed = (string)client.Ok("part.instantiate", new { partId, origin = new[] { 100, 0, 0 }, rotation_deg = 90, scale = 2 })["instanceId"];
                AssertBox(BoxOf(60, 0, 0, 100, 20, 0), client.BBox(placed));
            }
        }

        [Fact]
        public void CellPartWithoutSourceIdsTakesTheWholeModel()
        {
            using (BridgeClient client = m_host.Design("cell-all"))
            {
                Line(client, 10, 0);
                client.Create(new { type = "circle", center = new[] { 0, 0 }, radius_mm = 5 });
                // With no source, part.define wraps every element of the model, here the line and
                // the circle, and the reply's elementId is the new cell.
                string cell = (string)client.Ok("part.define", new { name = "All" })["elementId"];
                Assert.Equal(2, client.Ok("element.get", new { elementId = cell })["childCount"]);
                // The circle of radius 5 at the origin reaches -5 in x and ±5 in y, and the line
                // reaches 10 in x, hence -5..10 by -5..5.
                AssertBox(BoxOf(-5, -5, 0, 10, 5, 0), client.BBox(cell));
            }
        }

        [Fact]
        public void ParametricPartHoldsItsDefinitionsSetsAndCellModel()
        {
            using (BridgeClient client = m_host.Design("parametric-define"))
            {
                string partId = DefineDoor(client, "Door");
                Dictionary<string, object> info = client.Ok("part.info", new { partId });
                Assert.Equal(true, info["definitionExists"]);
                // One definition for each entry in DefineDoor, the bare Locked and Maker values
                // included.
                Assert.Equal(8, info["liveParameterDefinitions"]);
                // A Default set is reported besides the declared Wide; the order is not relied on,
                // hence the sort.
                Assert.Equal(new[] { "Default", "Wide" }, Strings(info["liveParameterSets"]).OrderBy(s => s).ToArray());
                var width = (Dictionary<string, object>)((Dictionary<string, object>)info["liveParameterValues"])["Width"];
                // Set values come back as strings, so Wide's Width is "1000" and not a number.
                Assert.Equal("1000", width["Wide"]);
                Assert.Equal("Boolean", ((IEnumerable)info["parameters"]).Cast<Dictionary<string, object>>().Single(p => (string)p["label"] == "Locked")["type"]);
                List<string> models = ((IEnumerable)client.Ok("model.list")["models"]).Cast<Dictionary<string, object>>().Select(m => (string)m["name"]).ToList();
                // The definition is held in a model named by this prefix followed by the reported
                // definitionName.
                Assert.Contains("DgnComponentCell_" + info["definitionName"], models);
                // Unlike a cell part, a parametric part with no source ids is refused rather than
                // taking the whole model.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("part.define", new { name = "Empty", mode = "parametric" }));
            }
        }

        [Fact]
        public void ParametricInstancesFollowTheirSetAndTheRecipe()
        {
            using (BridgeClient client = m_host.Design("parametric-place"))
            {
                string partId = DefineDoor(client, "Door");
                Dictionary<string, object> plain = client.Ok("part.instantiate", new { partId, origin = new[] { 1000, 0, 0 } });
                // No set and no parameters place the instance on Default at the full 500 width, so
                // from x 1000 it spans 1000..1500.
                Assert.Equal("Default", plain["parameterSet"]);
                Assert.Equal("Parametric Cell", client.Ok("element.get", new { elementId = plain["instanceId"] })["typeName"]);
                AssertBox(BoxOf(1000, 0, 0, 1500, 100, 20), client.BBox((string)plain["instanceId"]));

                string wide = (string)client.Ok("part.instantiate", new { partId, origin = new[] { 0, 1000, 0 }, parameterSet = "Wide", rotation_deg = 90 })["instanceId"];
                AssertBox(BoxOf(-200, 1000, 0, 0, 1500, 20), client.BBox(wide));

                // Ad hoc parameters with no named set make the add-in create a set whose name
                // starts with MCP_; Width 250 doubled by scale 2 gives 500, and the fixed 100 and
                // 20 double to 200 and 40.
                Dictionary<string, object> custom = client.Ok("part.instantiate", new { partId, origin = new[] { 0, 0, 0 }, parameters = new { Width = 250 }, scale = 2 });
                Assert.StartsWith("MCP_", (string)custom["parameterSet"]);
                AssertBox(BoxOf(0, 0, 0, 500, 200, 40), client.BBox((string)custom["instanceId"]));
                // A set the part does not have is an error, not a fall back to Default.
                Assert.Equal("E_PARAMETER_SET_NOT_FOUND", client.Error("part.instantiate", new { partId, origin = new[] { 0, 0, 0 }, parameterSet = "Nope" }));
            }
        }

        [Fact]
        public void SetParamsRescalesInstancesOfThatSet()
        {
            using (BridgeClient client = m_host.Design("parametric-params"))
            {
                string partId = DefineDoor(client, "Door");
                string plain = (string)client.Ok("part.instantiate", new { partId, origin = new[] { 0, 0, 0 } })["instanceId"];
                string wide = (string)client.Ok("part.instantiate", new { partId, origin = new[] { 0, 500, 0 }, parameterSet = "Wide" })["instanceId"];
                // With no parameterSet, setParams changes Default, so only the plain instance
                // counts as updated and grows to 750, while the Wide one keeps its 1000 width.
                Assert.Equal(1, client.Ok("part.setParams", new { partId, parameters = new { Width = 750 } })["updatedInstances"]);
                AssertBox(BoxOf(0, 0, 0, 750, 100, 20), client.BBox(plain));
                AssertBox(BoxOf(0, 500, 0, 1000, 600, 20), client.BBox(wide));
                // A call without parameters is rejected.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("part.setParams", new { partId }));
            }
        }

        [Fact]
        public void CellPartParamsAreMetadataWithAWarning()
        {
            using (BridgeClient client = m_host.Design("cell-params"))
            {
                string partId = (string)client.Ok("part.define", new { name = "Tag", source = new { elementIds = new[] { Line(client, 1, 0) } } })["partId"];
                // On a cell part the values are stored but nothing is rebuilt; the call still
                // succeeds and carries a single warning whose text starts with that code.
                Dictionary<string, object> reply = client.Result("part.setParams", new { partId, parameters = new { Size = 3 } });
                Assert.StartsWith("PART_PARAMETRIC_UNSUPPORTED", Strings(reply["warnings"]).Single());
                // Here part.info's parameters is a map keyed by name holding the stored 3, whereas
                // a parametric part reports a list of entries with labels.
                Assert.Equal(3, ((Dictionary<string, object>)client.Ok("part.info", new { partId })["parameters"])["Size"]);
            }
        }

        [Fact]
        public void DeleteNeedsConfirmAndRemovesInstancesAndDefinition()
        {
            using (BridgeClient client = m_host.Design("part-delete"))
            {
                string partId = DefineDoor(client, "Door");
                string placed = (string)client.Ok("part.instantiate", new { partId, origin = new[] { 0, 0, 0 } })["instanceId"];
                // Without confirm = true the delete is refused and nothing is removed; the
                // confirmed call then reports the removed instance ids and the definition.
                Assert.Equal("E_PERMISSION_DENIED", client.Error("part.delete", new { partId }));
                Dictionary<string, object> deleted = client.Ok("part.delete", new { partId, confirm = true });
                Assert.Equal(new[] { placed }, Strings(deleted["deleted"]));
                Assert.Equal(true, deleted["definitionDeleted"]);
                // After a delete the part id is unknown, unlike after cleanup, where the record
                // still answers part.info.
                Assert.Equal("E_PART_NOT_FOUND", client.Error("part.info", new { partId }));
            }
        }

        [Fact]
        public void CleanupRemovesDefinitionsWithoutInstances()
        {
            using (BridgeClient client = m_host.Design("part-cleanup"))
            {
                string unused = DefineDoor(client, "Unused");
                string used = DefineDoor(client, "Used");
                client.Ok("part.instantiate", new { partId = used, origin = new[] { 0, 0, 0 } });
                // Cleanup also needs confirm; confirmed, it removes only the definition with no
                // placed instance, and the unused part still answers part.info with
                // definitionExists false.
                Assert.Equal("E_PERMISSION_DENIED", client.Error("part.cleanup"));
                // Convert.ToInt32 accepts whichever numeric type the decoder produced for the
                // count.
                Assert.Equal(1, System.Convert.ToInt32(client.Ok("part.cleanup", new { confirm = true })["deletedDefinitions"]));
                Assert.Equal(false, client.Ok("part.info", new { partId = unused })["definitionExists"]);
                Assert.Equal(true, client.Ok("part.info", new { partId = used })["definitionExists"]);
            }
        }

        [Fact]
        public void AssemblyPlacesMovesAndTransformsItsParts()
        {
            using (BridgeClient client = m_host.Design("assembly"))
            {
                string partId = (string)client.Ok("part.define", new { name = "Corner", source = new { elementIds = new[] { Line(client, 10, 0), Line(client, 0, 20) } } })["partId"];
                string assemblyId = (string)client.Ok("assembly.create", new { name = "Frame" })["assemblyId"];
                // Adding a cell part gives one member id per source line; members[1] is expected
                // to be the vertical line, moved to 0,100..0,120 by the origin.
                Dictionary<string, object> added = client.Ok("assembly.addPart", new { assemblyId, partId, origin = new[] { 0, 100, 0 } });
                List<string> members = Strings(added["elementIds"]);
                Assert.Equal(2, members.Count);
                AssertBox(BoxOf(0, 100, 0, 0, 120, 0), client.BBox(members[1]));

                client.Ok("assembly.movePart", new { assemblyId, instanceId = added["instanceId"], translation = new[] { 5, 5 } });
                // Moving the instance by (5, 5) shifts the horizontal line from 0..10 at y 100 to
                // 5..15 at y 105.
                AssertBox(BoxOf(5, 105, 0, 15, 105, 0), client.BBox(members[0]));
                client.Ok("assembly.transform", new { assemblyId, rotation_deg = 90 });
                // Turning the whole assembly 90 degrees about the origin maps (x, y) to (-y, x):
                // (5, 105) and (15, 105) become (-105, 5) and (-105, 15).
                AssertBox(BoxOf(-105, 5, 0, -105, 15, 0), client.BBox(members[0]));
                // Translation wins over scale, and a rotation adds to the stored angle.
                client.Ok("assembly.movePart", new { assemblyId, instanceId = added["instanceId"], translation = new[] { 1, 0 }, scale = 2 });
                client.Ok("assembly.movePart", new { assemblyId, instanceId = added["instanceId"], rotation_deg = 10 });

                var record = ((IEnumerable)client.Ok("assembly.list", new { assemblyId })["items"]).Cast<Dictionary<string, object>>().Single();
                var instance = ((IEnumerable)record["instances"]).Cast<Dictionary<string, object>>().Single();
                // Stored origin traced: (0, 100) plus (5, 5) is (5, 105), the assembly turn makes
                // it (-105, 5), and the later (1, 0) move gives (-104, 5).
                AssertNumbers(new double[] { -104, 5, 0 }, instance["origin"]);
                // The stored angle is 90 + 10 = 100, compared to nine decimal places since it
                // comes back as a double.
                Assert.Equal(100, System.Convert.ToDouble(instance["rotation_deg"]), 9);
                // The scale sent with the translation was not applied, so the stored scale is
                // still 1.
                Assert.Equal(1, System.Convert.ToDouble(instance["scale"]));
                Assert.Equal("E_INSTANCE_NOT_FOUND", client.Error("assembly.movePart", new { assemblyId, instanceId = "inst.none", translation = new[] { 1, 0 } }));
            }
        }

        [Fact]
        public void ExplodeKeepsMembersAndDeleteRemovesThem()
        {
            using (BridgeClient client = m_host.Design("assembly-end"))
            {
                string partId = (string)client.Ok("part.define", new { name = "Stick", source = new { elementIds = new[] { Line(client, 10, 0) } } })["partId"];
                string first = (string)client.Ok("assembly.create", new { name = "A" })["assemblyId"];
                // Added without an origin; the one-line part yields a single member id.
                string kept = Strings(client.Ok("assembly.addPart", new { assemblyId = first, partId })["elementIds"]).Single();
                // Explode removes the assembly record but keeps its members in the model, whereas
                // assembly.delete below removes them.
                Assert.Equal(true, client.Ok("assembly.explode", new { assemblyId = first })["exploded"]);
                Assert.Equal(true, client.Ok("verify.element", new { elementId = kept })["exists"]);
                Assert.Equal("E_ASSEMBLY_NOT_FOUND", client.Error("assembly.list", new { assemblyId = first }));

                string second = (string)client.Ok("assembly.create", new { name = "B" })["assemblyId"];
                string gone = Strings(client.Ok("assembly.addPart", new { assemblyId = second, partId })["elementIds"]).Single();
                Assert.Equal(new[] { gone }, Strings(client.Ok("assembly.delete", new { assemblyId = second })["deleted"]));
                Assert.Equal(false, client.Ok("verify.element", new { elementId = gone })["exists"]);
                // A deleted assembly is as unknown as an exploded one.
                Assert.Equal("E_ASSEMBLY_NOT_FOUND", client.Error("assembly.addPart", new { assemblyId = second, partId }));
                Assert.Equal("E_PART_NOT_FOUND", client.Error("part.instantiate", new { partId = "part.none", origin = new[] { 0, 0, 0 } }));
            }
        }

        [Fact]
        public void RegistriesLoadAgainAfterTheHostRestarts()
        {
            string design;
            string partId, assemblyId, placed, member;
            object instanceId;
            using (BridgeClient client = m_host.Design("registries"))
            {
                // The active file's path, so that a second host can open the same design once it
                // is saved.
                design = (string)client.Ok("session.info")["file"];
                partId = DefineDoor(client, "Kept");
                placed = (string)client.Ok("part.instantiate", new { partId, origin = new[] { 0, 0, 0 } })["instanceId"];
                assemblyId = (string)client.Ok("assembly.create", new { name = "Kept" })["assemblyId"];
                Dictionary<string, object> added = client.Ok("assembly.addPart", new { assemblyId, partId, origin = new[] { 0, 1000, 0 } });
                instanceId = added["instanceId"];
                member = (string)added["elementId"];
                // Width 600 on Default resizes both the placed door and the assembly member before
                // the save, so the restarted host must see 600 wide elements.
                client.Ok("part.setParams", new { partId, parameters = new { Width = 600 } });
                client.Ok("file.save");
            }
            // A second host process on the saved design, run beside the fixture host; the client
            // is disposed first, then the host, whose Dispose sends EXIT. Connect sends the token
            // this host loaded from the shared store.
            using (var host = new HostProcess(design))
            using (BridgeClient client = host.Connect())
            {
                Assert.Equal("Kept", ((IEnumerable)client.Ok("assembly.list", new { assemblyId })["items"]).Cast<Dictionary<string, object>>().Single()["name"]);
                client.Ok("assembly.movePart", new { assemblyId, instanceId, translation = new[] { 5, 5 } });
                // The member kept its 600 width through the save: 0..600 by 1000..1100 from the
                // addPart origin, plus the (5, 5) move.
                AssertBox(BoxOf(5, 1005, 0, 605, 1105, 20), client.BBox(member));
                // The free instance and the assembly member both use Default, so both count as
                // updated after the restart.
                Assert.Equal(2, client.Ok("part.setParams", new { partId, parameters = new { Width = 750 } })["updatedInstances"]);
                AssertBox(BoxOf(0, 0, 0, 750, 100, 20), client.BBox(placed));
                // The part registry file sits in the add-in's shared data folder.
                Assert.True(File.Exists(Path.Combine(MstMcp.Config.AddinConfig.DataDir, "parts.json")));
            }
        }
    }
}
