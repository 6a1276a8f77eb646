/*
 * Integration tests that drive the file, model, level, undo and redo, and keyin methods over a
 * BridgeClient and check the replies and error codes. Most tests connect to the host the class
 * shares and start a design in the host folder through NewDesign. Some then save, reopen, copy or
 * close it and check what survives. The two small helpers pull lists of dictionaries, or one
 * string field from each, out of a reply. The last test starts its own host with keyin switched
 * off.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MstMcp.Tests
{
    /// <summary>Design files, models, levels, undo and redo, and keyin.run.</summary>
    public sealed class FileModelLevelTests : IClassFixture<HostProcess>
    {
        /// <summary>
        /// xUnit creates one HostProcess for this class, and every test uses it except the one that
        /// needs keyin disabled.
        /// </summary>
        private readonly HostProcess m_host;
        public FileModelLevelTests(HostProcess host) { m_host = host; }

        /// <summary>
        /// Creates the design inside the host's folder and returns the path that the replies report
        /// as the file.
        /// </summary>
        private string NewDesign(BridgeClient client, string name) { return client.NewDesign(m_host.Folder, name); }

        private static List<Dictionary<string, object>> Items(Dictionary<string, object> result, string key)
        {
            return ((IEnumerable)result[key]).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// Picks one string field from each entry, "name" by default, for comparing model and level
        /// lists.
        /// </summary>
        private static List<string> Names(Dictionary<string, object> result, string key, string field = "name")
        {
            return Items(result, key).Select(i => (string)i[field]).ToList();
        }

        [Fact]
        public void FileNewFromDefaultSeedAndFromGivenSeed()
        {
            using (var client = m_host.Connect())
            {
                string seed = NewDesign(client, "seed");
                Assert.Equal(seed, client.Ok("session.info")["file"]);
                Assert.Equal(new[] { "Default" }, Names(client.Ok("model.list"), "models"));
                client.Ok("model.create", new { name = "FromSeed" });
                // The save writes the new model to the seed file, so a design seeded from it
                // afterwards contains FromSeed.
                client.Ok("file.save");

                string path = Path.Combine(m_host.Folder, "seeded.dgn");
                // The seed is given as a path. The new design starts as a copy of it and becomes
                // the session's file.
                Dictionary<string, object> info = client.Ok("file.new", new { path, seed });
                Assert.Equal(path, info["file"]);
                Assert.Contains("FromSeed", Names(client.Ok("model.list"), "models"));
            }
        }

        [Fact]
        public void FileNewRefusesExistingPathAndMissingSeed()
        {
            using (var client = m_host.Connect())
            {
                string path = NewDesign(client, "exists");
                // file.new will not overwrite an existing file, and a seed or open path that does
                // not exist gives E_FILE_NOT_FOUND.
                Assert.Equal("E_FILE_EXISTS", client.Error("file.new", new { path }));
                Assert.Equal("E_FILE_NOT_FOUND", client.Error("file.new", new { path = Path.Combine(m_host.Folder, "other.dgn"), seed = Path.Combine(m_host.Folder, "no-seed.dgn") }));
                Assert.Equal("E_FILE_NOT_FOUND", client.Error("file.open", new { path = Path.Combine(m_host.Folder, "missing.dgn") }));
            }
        }

        [Fact]
        public void SavedDesignOpensAgainWithElementsModelsAndLevels()
        {
            using (var client = m_host.Connect())
            {
                string path = NewDesign(client, "saved");
                client.Ok("level.create", new { name = "Walls", color = 3, weight = 2 });
                client.Ok("model.create", new { name = "Plan", is3d = false });
                client.Ok("element.create", new { type = "line", start = new[] { 0, 0 }, end = new[] { 100, 0 }, level = "Walls" });
                client.Ok("file.save");
                // Switching to another design first means the file.open below really reads the
                // saved file back.
                NewDesign(client, "elsewhere");

                // Passing model opens the file with Plan active. The line was created earlier
                // while Default was active, which is why Default is activated again before the
                // query.
                Dictionary<string, object> info = client.Ok("file.open", new { path, model = "Plan" });
                Assert.Equal(path, info["file"]);
                Assert.Equal("Plan", client.Ok("model.active")["model"]);
                Assert.Contains("Walls", Names(client.Ok("level.list"), "levels"));
                client.Ok("model.setActive", new { model = "Default" });
                Dictionary<string, object> line = Items(client.Ok("element.query"), "items").Single();
                Assert.Equal("Walls", line["level"]);
                // The line was given 2D points and comes back with z 0.
                BridgeClient.AssertBox(new[] { new double[] { 0, 0, 0 }, new double[] { 100, 0, 0 } }, line["bbox"]);
            }
        }

        [Fact]
        public void SaveAsWritesACopyThatOpens()
        {
            using (var client = m_host.Connect())
            {
                NewDesign(client, "original");
                client.Ok("element.create", new { type = "circle", center = new[] { 0, 0 }, radius_mm = 5 });
                string copy = Path.Combine(m_host.Folder, "copy.dgn");
                // saveAs returns the new path, and opening that copy shows the circle was written
                // to it.
                Assert.Equal(copy, client.Ok("file.saveAs", new { path = copy })["file"]);
                client.Ok("file.open", new { path = copy });
                Assert.Equal(1, client.Ok("verify.state")["elementCount"]);
            }
        }

        [Fact]
        public void CloseLeavesNoActiveFile()
        {
            using (var client = m_host.Connect())
            {
                NewDesign(client, "closing");
                // After close there is no file: session info reports null, and element methods
                // fail with E_NOT_CONNECTED until a new design is opened.
                Assert.Equal(true, client.Ok("file.close")["closed"]);
                Assert.Null(client.Ok("session.info")["file"]);
                Assert.Equal("E_NOT_CONNECTED", client.Error("element.query"));
                NewDesign(client, "after-close");
            }
        }

        [Fact]
        public void ModelCreateListAndSetActive()
        {
            using (var client = m_host.Connect())
            {
                NewDesign(client, "models");
                Dictionary<string, object> created = client.Ok("model.create", new { name = "Plan", is3d = false, type = "drawing" });
                // The type is given as "drawing" and reported back as "Drawing".
                Assert.Equal("Drawing", created["type"]);
                Dictionary<string, object> plan = Items(client.Ok("model.list"), "models").Single(m => (string)m["name"] == "Plan");
                Assert.Equal(false, plan["is3d"]);
                Assert.Equal(false, plan["active"]);

                // The lower-case name "plan" still selects "Plan", so model lookup ignores case.
                client.Ok("model.setActive", new { model = "plan" });
                Assert.Equal("Plan", client.Ok("model.active")["model"]);
                Assert.Equal(true, Items(client.Ok("model.list"), "models").Single(m => (string)m["name"] == "Plan")["active"]);

                // A duplicate model name gives E_INTERNAL, an unknown type gives
                // E_INVALID_ARGUMENT, and activating a model that does not exist gives
                // E_MODEL_NOT_FOUND.
                Assert.Equal("E_INTERNAL", client.Error("model.create", new { name = "Plan" }));
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("model.create", new { name = "Other", type = "Bogus" }));
                Assert.Equal("E_MODEL_NOT_FOUND", client.Error("model.setActive", new { model = "Nope" }));
            }
        }

        [Fact]
        public void LevelCreateListAndSetActive()
        {
            using (var client = m_host.Connect())
            {
                NewDesign(client, "levels");
                client.Ok("level.create", new { name = "Doors", color = 5, weight = 3 });
                Dictionary<string, object> doors = Items(client.Ok("level.list"), "levels").Single(l => (string)l["name"] == "Doors");
                // The reply's number type is not assumed, so the values are converted before they
                // are compared.
                Assert.Equal(5, System.Convert.ToInt32(doors["color"]));
                Assert.Equal(3, System.Convert.ToInt32(doors["weight"]));

                // An element created with no level argument is placed on the active level.
                client.Ok("level.setActive", new { name = "Doors" });
                string id = BridgeClient.FirstId(client.Ok("element.create", new { type = "line", start = new[] { 0, 0 }, end = new[] { 1, 0 } }));
                Assert.Equal("Doors", client.Ok("element.get", new { elementId = id })["level"]);
                Assert.Equal("E_LEVEL_NOT_FOUND", client.Error("level.setActive", new { name = "Nope" }));
            }
        }

        [Fact]
        public void UndoAndRedoRevertAndReapplyACreatedLevel()
        {
            using (var client = m_host.Connect())
            {
                NewDesign(client, "undo");
                client.Ok("level.create", new { name = "Temp" });
                // One undo removes the level creation and one redo restores it.
                Assert.Equal(true, client.Ok("undo.undo")["undone"]);
                Assert.DoesNotContain("Temp", Names(client.Ok("level.list"), "levels"));
                Assert.Equal(true, client.Ok("undo.redo")["redone"]);
                Assert.Contains("Temp", Names(client.Ok("level.list"), "levels"));
            }
        }

        [Fact]
        public void KeyinRunPassesItsGatesAndReachesTheHost()
        {
            using (var client = m_host.Connect())
            {
                NewDesign(client, "keyin");
                client.Ok("level.create", new { name = "Keyed" });
                // Gate order: a blank command is rejected even with confirm, a missing confirm is
                // refused, and a blocked command is refused even when confirmed.
                Assert.Equal("E_INVALID_ARGUMENT", client.Error("keyin.run", new { command = "  ", confirm = true }));
                Assert.Equal("E_PERMISSION_DENIED", client.Error("keyin.run", new { command = "LEVEL ACTIVE \"Keyed\"" }));
                Assert.Equal("E_KEYIN_BLOCKED", client.Error("keyin.run", new { command = "DELETE ELEMENT", confirm = true }));

                // The same key-in in lower case passes the gates and sets the active level, which
                // the next element picks up.
                client.Ok("keyin.run", new { command = "level active \"Keyed\"", confirm = true });
                string id = BridgeClient.FirstId(client.Ok("element.create", new { type = "line", start = new[] { 0, 0 }, end = new[] { 1, 0 } }));
                Assert.Equal("Keyed", client.Ok("element.get", new { elementId = id })["level"]);
            }
        }

        [Fact]
        public void KeyinRunIsBlockedFirstWhenDisabled()
        {
            // This host is started with MST_MCP_ALLOW_KEYIN=0. An empty, unconfirmed command still
            // gets E_KEYIN_BLOCKED rather than the blank-command or confirm errors, so the
            // disabled check runs first.
            using (var host = new HostProcess(null, "MST_MCP_ALLOW_KEYIN=0"))
            using (var client = host.Connect())
                Assert.Equal("E_KEYIN_BLOCKED", client.Error("keyin.run", new { command = "", confirm = false }));
        }
    }
}
