/*
 * Maps each JSON-RPC method name to one service call and returns that call's result unchanged as
 * the response payload. Only the session, undo/redo and keyin cases are handled inline. BuildHello
 * assembles the handshake reply from host and session info. Execute lets McpException through
 * untouched, and it logs any other exception and converts it to E_INTERNAL marked may-have-run.
 * The bridge therefore always gets back either a result or an McpException. RunKeyin is the only
 * path that passes a free-form command string to the host, and it checks three conditions before
 * doing so.
 */
using System;
using System.Collections.Generic;
using Bentley.MstnPlatformNET;
using MstMcp.Config;
using MstMcp.Host;
using MstMcp.Model;

namespace MstMcp.Bridge
{
    /// <summary>
    /// Routes JSON-RPC methods to the matching service. The bridge server
    /// calls into this class on the MicroStation main UI thread via
    /// <see cref="MainThreadPump"/>.
    ///
    /// Methods not listed here return E_NOT_IMPLEMENTED.
    /// </summary>
    public static class Dispatcher
    {
        /// <summary>
        /// Object returned as `result` of the first session.hello round-trip.
        /// Agent uses this to confirm version compatibility and session shape
        /// before mutating anything.
        /// </summary>
        public static Dictionary<string, object> BuildHello()
        {
            var h = new Dictionary<string, object>();
            // A constant rather than a config value, so a change to request or response shapes
            // needs a matching edit here for agents to detect it.
            h["protocolVersion"] = 1;
            h["host"] = HostInfo.GetHostInfo();
            h["session"] = SessionService.GetSessionInfo();
            return h;
        }
        /// <summary>
        /// Runs on the UI thread inside one pump call; p is passed on unchanged to each service, so
        /// argument checking lives in the services.
        /// </summary>
        public static object Execute(string method, Dictionary<string, object> p)
        {
            try
            {
                // The string switch is ordinal, so method names are case-sensitive, and an unknown
                // or empty name falls through to default.
                switch (method)
                {
                    // ---------- session / status ----------
                    case "session.ping": return Envelope.Ok(new Dictionary<string, object> { { "pong", true } });
                    case "session.info": return Envelope.Ok(SessionService.GetSessionInfo());
                    // Capabilities.All is returned as it stands, wrapped in Envelope.Ok.
                    case "capabilities.list": return Envelope.Ok(Capabilities.All);

                    // ---------- file ops ----------
                    case "file.new": return FileService.New(p);
                    case "file.open": return FileService.Open(p);
                    case "file.save": return FileService.Save(p);
                    case "file.saveAs": return FileService.SaveAs(p);
                    case "file.close": return FileService.Close(p);

                    // ---------- model ops ----------
                    case "model.list": return ModelService.List();
                    // Returns the same session info as session.info rather than a separate model
                    // record.
                    case "model.active": return Envelope.Ok(SessionService.GetSessionInfo());
                    case "model.setActive": return ModelService.SetActive(p);
                    case "model.create": return ModelService.Create(p);
                    // model.transform and model.arrayCopy route to ModelOpsService, not
                    // ModelService.
                    case "model.transform": return ModelOpsService.Transform(p);
                    case "model.arrayCopy": return ModelOpsService.ArrayCopy(p);

                    // ---------- levels ----------
                    case "level.list": return LevelService.List();
                    case "level.create": return LevelService.Create(p);
                    case "level.setActive": return LevelService.SetActive(p);

                    // ---------- geometry ----------
                    case "element.create": return ElementService.Create(p);
                    case "element.query": return ElementService.Query(p);
                    case "element.get": return ElementService.Get(p);
                    case "element.modify": return ElementService.Modify(p);
                    case "element.delete": return ElementService.Delete(p);
                    case "element.setProperties": return ElementService.SetProperties(p);

                    // ---------- 3D solids ----------
                    case "solid.create": return SolidService.Create(p);
                    case "solid.modify": return SolidService.Modify(p);
                    case "solid.query": return SolidService.Query(p);
                    // Subtraction is routed to SolidBooleanService, not SolidService.
                    case "solid.subtract": return SolidBooleanService.Subtract(p);

                    // ---------- parts ----------
                    case "part.define": return PartService.Define(p);
                    case "part.list": return PartService.List(p);
                    case "part.instantiate": return PartService.Instantiate(p);
                    case "part.setParams": return PartService.SetParams(p);
                    case "part.info": return PartService.Info(p);
                    case "part.delete": return PartService.Delete(p);
                    case "part.cleanup": return PartService.Cleanup(p);

                    // ---------- constraints ----------
                    case "constraint.add": return ConstraintService.Add(p);
                    case "constraint.types": return ConstraintService.Types(p);
                    case "constraint.setValue": return ConstraintService.SetValue(p);

                    // ---------- assemblies ----------
                    case "assembly.create": return AssemblyService.Create(p);
                    case "assembly.addPart": return AssemblyService.AddPart(p);
                    case "assembly.movePart": return AssemblyService.MovePart(p);
                    case "assembly.transform": return AssemblyService.Transform(p);
                    case "assembly.list": return AssemblyService.List(p);
                    case "assembly.explode": return AssemblyService.Explode(p);
                    case "assembly.delete": return AssemblyService.Delete(p);

                    // ---------- drawing / view ----------
                    case "drawing.createNamedView": return DrawingService.CreateNamedView(p);
                    case "drawing.createModel": return DrawingService.CreateModel(p);
                    case "drawing.createSheet": return DrawingService.CreateSheet(p);
                    case "drawing.placeView": return DrawingService.PlaceView(p);
                    case "drawing.list": return DrawingService.List(p);
                    case "drawing.info": return DrawingService.Info(p);
                    case "drawing.setSheet": return DrawingService.SetSheet(p);
                    case "drawing.moveView": return DrawingService.MoveView(p);
                    // fence.clear is listed among the drawing methods but routes to
                    // FenceService.ClearTool.
                    case "fence.clear": return FenceService.ClearTool(p);
                    case "drawing.exportPdf": return DrawingService.ExportPdf(p);
                    case "view.zoomExtents": return ViewService.ZoomExtents(p);
                    case "view.setStandard": return ViewService.SetStandard(p);
                    case "render.screenshot": return RenderService.Screenshot(p);
                    case "render.view": return RenderService.Render(p);

                    // ---------- verify / stats / selection ----------
                    case "verify.state": return VerifyService.State();
                    case "verify.element": return VerifyService.Element(p);
                    case "verify.compare": return VerifyService.Compare(p);
                    case "health.check": return VerifyService.Health(p);
                    case "stats.model": return StatsService.Model();
                    case "selection.get": return SelectionService.Get(p);
                    case "selection.set": return SelectionService.Set(p);

                    // ---------- undo / batch ----------
                    case "undo.undo":
                        // Undo and redo are issued as host key-ins directly, outside the keyin
                        // whitelist. The reply is built without checking the model, so undone true
                        // only means the key-in was sent.
                        Session.Instance.Keyin("UNDO");
                        return Envelope.Ok(new Dictionary<string, object> { { "undone", true } });
                    case "undo.redo":
                        Session.Instance.Keyin("REDO");
                        return Envelope.Ok(new Dictionary<string, object> { { "redone", true } });
                    case "batch":
                        // The whole params dictionary goes to BatchService. The batch runs inside
                        // this one Execute call, so it shares the single timeout of this request.
                        return BatchService.Execute(p);

                    // ---------- selftest ----------
                    case "selftest.run":
                        // The self-test writes its report to a file, and only the returned path
                        // goes back to the agent.
                        return Envelope.Ok(new Dictionary<string, object> {
                            { "reportPath", SelftestService.RunToFile() }
                        });

                    // ---------- keyin (confirmation required, whitelist only) ----------
                    case "keyin.run":
                        return RunKeyin(p);

                    default:
                        // The method name is echoed in the message so the agent can see which name
                        // was unknown.
                        throw new McpException("E_NOT_IMPLEMENTED", "method not implemented: " + method);
                }
            }
            catch (McpException) { throw; }
            catch (Exception ex)
            {
                // McpException is rethrown first so it keeps its own code. Any other exception is
                // logged with the method name and wrapped with may-have-run, because the service
                // may have changed the model before failing.
                Logging.AddinLog.Error("Dispatch " + method + " failed", ex);
                throw new McpException("E_INTERNAL", ex.Message, null, "may-have-run");
            }
        }

        /// <summary>
        /// The gates run in a fixed order that decides which error the caller sees. A disabled
        /// config reports E_KEYIN_BLOCKED before any argument error, and the whitelist is checked
        /// only for confirmed, non-empty commands.
        /// </summary>
        private static object RunKeyin(Dictionary<string, object> p)
        {
            // Layer 1 of the keyin defense: config gate. Layer 2 is the
            // explicit confirm flag. Layer 3 is the whitelist below.
            if (!AddinConfig.AllowKeyin)
                throw new McpException("E_KEYIN_BLOCKED", "keyin is disabled; set MST_MCP_ALLOW_KEYIN=1");

            // Trimmed before the empty check, so a whitespace-only command is rejected; the
            // trimmed text is what the whitelist checks and the host runs.
            var command = JsonUtil.GetString(p, "command", "").Trim();
            if (command.Length == 0) throw new McpException("E_INVALID_ARGUMENT", "command is required");
            // confirm defaults to false, so a request that leaves it out is refused.
            var confirmed = JsonUtil.GetBool(p, "confirm", false);

            if (!confirmed) throw new McpException("E_PERMISSION_DENIED",
                "keyin requires confirm=true");

            if (!KeyinPolicy.IsAllowed(command))
                throw new McpException("E_KEYIN_BLOCKED", "keyin not in whitelist: " + command);

            // The reply echoes the command text but carries no output or status from the key-in
            // itself.
            Session.Instance.Keyin(command);
            return Envelope.Ok(new Dictionary<string, object> { { "command", command } });
        }
    }
}
