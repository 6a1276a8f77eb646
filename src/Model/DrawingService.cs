/*
 * Exposes static request handlers that each take a parameter dictionary from a remote call, act on
 * the active design file, and return an Envelope result. Named views, drawing and sheet models,
 * and view attachments are all made with one pattern: resolve or create the model, create an
 * attachment to a model of the same file, apply a view, write it, then position and rewrite it.
 * Unit conversions between millimetres, UORs and master units are shared through small helpers,
 * and each fallback is used when model info is missing or zero. Every handler that changes the
 * file calls Envelope.BumpStateVersion before returning; the read-only ones do not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;
using MstMcp.Logging;

namespace MstMcp.Model
{
    /// <summary>
    /// Holds no fields and no instance state, so every call starts from the session's active file
    /// and model as returned by SessionService.
    /// </summary>
    public static class DrawingService
    {
        /// <summary>
        /// Captures the active viewport's current view information under a new name. When center,
        /// width_mm and height_mm are all given, the window area is changed first so that the saved
        /// view covers that rectangle.
        /// </summary>
        public static Dictionary<string, object> CreateNamedView(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "name", "");
            if (string.IsNullOrWhiteSpace(name))
                throw new McpException("E_INVALID_ARGUMENT", "named view name is required");

            // Switching the active model happens before the viewport is read, so the captured view
            // information belongs to the requested model rather than the previous one.
            string targetModel = JsonUtil.GetString(p, "model", null);
            if (!string.IsNullOrWhiteSpace(targetModel))
                ModelService.SetActive(new Dictionary<string, object> { { "model", targetModel } });

            // All three keys must be present for the area to be set. If only some are given, they
            // are ignored and the viewport is captured as it stands.
            if (JsonUtil.Has(p, "center") && JsonUtil.Has(p, "width_mm") && JsonUtil.Has(p, "height_mm"))
            {
                SetActiveViewArea(
                    JsonUtil.ToDoubleList(p["center"]),
                    JsonUtil.GetDouble(p, "width_mm", 0),
                    JsonUtil.GetDouble(p, "height_mm", 0));
            }

            // The duplicate check runs after any model switch and area change, so those side
            // effects remain even when the name is rejected.
            DgnFile file = SessionService.GetActiveFile();
            if (file.GetNamedViews().FindByName(name, true) != null)
                throw new McpException("E_NAMED_VIEW_EXISTS", "named view already exists: " + name);

            Viewport viewport = Session.GetActiveViewport();
            if (viewport == null)
                throw new McpException("E_NOT_CONNECTED", "no active viewport");

            // The NamedView is only persisted by WriteToFile. Any status other than Success
            // becomes an E_INTERNAL error carrying that status.
            NamedView view = new NamedView(file, name);
            view.SetViewInfo(viewport.GetViewInformation());
            NamedViewStatus status = view.WriteToFile();
            if (status != NamedViewStatus.Success)
                throw new McpException("E_INTERNAL", "WriteToFile failed: " + status);
            Envelope.BumpStateVersion();

            // The model entry echoes the requested name, which is null when no model was given.
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "name", name },
                { "model", targetModel },
                { "elementId", view.GetElementId().ToString() }
            });
        }

        /// <summary>
        /// Sets views 1 through 8 of the active design file to a rectangle given by its center and
        /// size in millimetres. Coordinates are converted to master units through the active
        /// model's UOR ratios.
        /// </summary>
        private static void SetActiveViewArea(List<double> centerMm, double widthMm, double heightMm)
        {
            // Rejects a center with fewer than two coordinates and any width or height that is
            // zero or negative, before any view is touched.
            if (centerMm.Count < 2 || widthMm <= 0 || heightMm <= 0)
                throw new McpException("E_INVALID_ARGUMENT", "center, width_mm and height_mm are required for a named view area");

            // Falls back to 1000 UOR per meter and 1 UOR per master unit when model info is
            // missing or reports zero.
            ModelInfo info = SessionService.GetActiveModel().GetModelInfo();
            double perMeter = info != null && info.UorPerMeter > 0 ? info.UorPerMeter : 1000.0;
            double perMaster = info != null && info.UorPerMaster > 0 ? info.UorPerMaster : 1.0;
            Bentley.Interop.MicroStationDGN.Application application = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
            if (application == null || !application.HasActiveDesignFile)
                throw new McpException("E_NOT_CONNECTED", "no active design file");

            // The origin is the lower-left corner of the rectangle. For example, center (100, 50)
            // with width 200 and height 100 gives origin (0, 0) mm and delta (200, 100) mm, both
            // then converted to master units.
            Bentley.Interop.MicroStationDGN.Point3d origin = new Bentley.Interop.MicroStationDGN.Point3d();
            origin.X = MmToMaster(centerMm[0] - widthMm / 2.0, perMeter, perMaster);
            origin.Y = MmToMaster(centerMm[1] - heightMm / 2.0, perMeter, perMaster);
            // A third center coordinate sets the Z of the origin; otherwise Z is 0. The delta
            // always has zero depth.
            origin.Z = centerMm.Count > 2 ? MmToMaster(centerMm[2], perMeter, perMaster) : 0.0;
            Bentley.Interop.MicroStationDGN.Point3d delta = new Bentley.Interop.MicroStationDGN.Point3d();
            delta.X = MmToMaster(widthMm, perMeter, perMaster);
            delta.Y = MmToMaster(heightMm, perMeter, perMaster);
            delta.Z = 0.0;

            // Every view is set to look straight down the Z axis, whatever rotation it had before.
            ViewService.SetViewArea(application, origin, delta);
        }

        /// <summary>
        /// Converts millimetres to metres, then to UORs, then to master units. With 1000 UOR per
        /// meter and 1 UOR per master unit, 250 mm becomes 0.25 m, then 250 UOR, then 250 master
        /// units.
        /// </summary>
        private static double MmToMaster(double mm, double perMeter, double perMaster)
        {
            return mm / 1000.0 * perMeter / perMaster;
        }

        /// <summary>
        /// Creates a new Drawing model and attaches the source model of the same file to it,
        /// showing either a named view or a standard view at the given scale. The attachment is
        /// then positioned at the origin according to the anchor.
        /// </summary>
        public static Dictionary<string, object> CreateModel(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "name", "");
            string sourceModel = JsonUtil.GetString(p, "sourceModel", "");
            string namedView = JsonUtil.GetString(p, "namedView", null);
            string standardView = JsonUtil.GetString(p, "standardView", "Iso");
            double scale = JsonUtil.GetDouble(p, "scale", 1.0);
            string anchor = JsonUtil.GetString(p, "anchor", "center");
            // The origin is read as given and passed straight to PositionAttachment, which treats
            // it as UORs of the new drawing model.
            DPoint3d origin = JsonUtil.Has(p, "origin") ? JsonUtil.GetPoint(p, "origin") : new DPoint3d(0, 0, 0);

            DgnFile file = SessionService.GetActiveFile();
            DgnModelStatus status;
            // Model creation fails with E_INTERNAL when the name is empty, already in use, or
            // otherwise refused. The status is reported in the message.
            DgnModel drawing = file.CreateNewModel(out status, name, DgnModelType.Drawing, false, null);
            if (drawing == null || status != DgnModelStatus.Success)
                throw new McpException("E_INTERNAL", "CreateNewModel(Drawing) failed: " + status);

            // Using the file's own document moniker makes the attachment self-referencing:
            // sourceModel must name a model inside the active file.
            DgnAttachment attachment = drawing.CreateDgnAttachment(file.GetDocument().GetMoniker(), sourceModel);
            if (attachment == null)
                throw new McpException("E_INTERNAL", "CreateDgnAttachment failed");

            // The clip options are only used on the named-view path. The standard-view path takes
            // no options.
            ApplyViewClipOptions options = new ApplyViewClipOptions();
            options.SetClipBoundary(true);
            options.SetApplyFrontBackClip(true);
            StatusInt viewStatus;
            // A non-blank namedView takes precedence over standardView. The name is checked first
            // so that a missing view gives E_NAMED_VIEW_NOT_FOUND instead of a generic apply
            // failure.
            if (!string.IsNullOrWhiteSpace(namedView))
            {
                if (file.GetNamedViews().FindByName(namedView, true) == null)
                    throw new McpException("E_NAMED_VIEW_NOT_FOUND", "named view not found: " + namedView);
                viewStatus = attachment.ApplyNamedView(namedView, scale, 1.0, options, false, StandardView.NotStandard);
            }
            else
            {
                // Unrecognised or blank standard view names resolve to Iso through
                // ParseStandardView.
                viewStatus = attachment.ApplyStandardView(ParseStandardView(standardView), scale, 1.0);
            }
            if (viewStatus != StatusInt.Success)
                throw new McpException("E_INTERNAL", "apply view failed: " + viewStatus);

            // Level assignment, nest depth, locks and display flags are all set before
            // WriteToModel, so they are part of the first write of the attachment element.
            ApplyAttachmentDefaults(file, attachment);
            // A depth of 99 lets nested attachments of the source model show through this
            // attachment.
            attachment.NestDepth = 99;
            attachment.SetLocateLock(true);
            attachment.SetSnapLock(true);
            attachment.SetIsDisplayed(true, true, true);
            // The attachment has to be written before it can be positioned. The later Rewrite
            // persists the origin that PositionAttachment sets.
            viewStatus = attachment.WriteToModel(true);
            if (viewStatus != StatusInt.Success)
                throw new McpException("E_INTERNAL", "WriteToModel failed: " + viewStatus);

            // Positioning uses the drawing model's UOR ratio and the named view's extent. For
            // standard views the origin is used unchanged.
            PositionAttachment(attachment, drawing, origin, scale, namedView, anchor);
            attachment.Rewrite(true, true);

            // Runs only after every step has succeeded. Any earlier throw leaves the state version
            // unchanged, even though the model may already exist.
            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "model", name },
                { "modelId", drawing.GetModelId().ToString() },
                { "type", "Drawing" },
                { "sourceModel", sourceModel }
            });
        }

        /// <summary>
        /// Creates a Sheet model, fills in its sheet definition from millimetre sizes, draws a
        /// border rectangle, and optionally adds a title text. Defaults are sheet 1, form A1, 841
        /// by 594 mm, and a 10 mm margin.
        /// </summary>
        public static Dictionary<string, object> CreateSheet(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "name", "");
            // The number is cast to uint when stored in the definition, so only non-negative
            // values keep their meaning.
            int number = JsonUtil.GetInt(p, "sheetNumber", 1);
            string size = JsonUtil.GetString(p, "size", "A1");
            double widthMm = JsonUtil.GetDouble(p, "width_mm", 841);
            double heightMm = JsonUtil.GetDouble(p, "height_mm", 594);
            string title = JsonUtil.GetString(p, "title", null);
            double marginMm = JsonUtil.GetDouble(p, "margin_mm", 10);

            DgnFile file = SessionService.GetActiveFile();
            DgnModelStatus status;
            DgnModel sheet = file.CreateNewModel(out status, name, DgnModelType.Sheet, false, null);
            if (sheet == null || status != DgnModelStatus.Success)
                throw new McpException("E_INTERNAL", "CreateNewModel(Sheet) failed: " + status);

            // The definition is edited through this ModelInfo and then stored with SetModelInfo.
            // Changes made without that call are not written to the model.
            ModelInfo info = sheet.GetModelInfo();
            SheetDefinition definition = info.GetSheetDefinition();
            if (definition == null)
                throw new McpException("E_INTERNAL", "sheet definition not available");

            // The size string is stored only as the form name. The actual dimensions always come
            // from width_mm and height_mm.
            definition.IsEnabled = true;
            definition.SheetName = name;
            definition.SheetNumber = (uint)number;
            definition.FormName = size;
            // Sizes go from millimetres to UORs, then to master units for the definition. The UOR
            // values are reused for the border geometry.
            double widthUor = MmToUor(info, widthMm);
            double heightUor = MmToUor(info, heightMm);
            double marginUor = MmToUor(info, marginMm);
            // With 1000 UOR per meter and 1000 UOR per master unit, 841 mm becomes 841 UOR, then
            // 0.841 master units.
            definition.SetSize(UorToMaster(info, widthUor), UorToMaster(info, heightUor));
            definition.SetUnits(info.GetMasterUnit());
            definition.SetMargins(UorToMaster(info, marginUor), UorToMaster(info, marginUor), UorToMaster(info, marginUor), UorToMaster(info, marginUor));
            definition.Origin = new DPoint2d(0, 0);
            definition.PlotScaleFactor = 1.0;
            // Stores the enabled flag, name, number, form, size, units, margins, origin and plot
            // scale before the border exists.
            sheet.SetModelInfo(info);

            // The border corners run from the origin to the full sheet size in UORs, not inset by
            // the margin.
            DPoint3d p0 = new DPoint3d(0, 0, 0);
            DPoint3d p1 = new DPoint3d(widthUor, 0, 0);
            DPoint3d p2 = new DPoint3d(widthUor, heightUor, 0);
            DPoint3d p3 = new DPoint3d(0, heightUor, 0);
            // A failed add is not reported. The sheet is still returned, only without a border id.
            ShapeElement border = new ShapeElement(sheet, null, new DPoint3d[] { p0, p1, p2, p3 });
            if (border.AddToModel() == StatusInt.Success)
            {
                // The border's element id is known only after AddToModel, so the model info is
                // stored a second time to include it.
                definition.BorderAttachmentId = border.ElementId;
                sheet.SetModelInfo(info);
            }

            // The title baseline sits one margin in from the left and 20 mm plus one margin below
            // the top edge. For a 594 mm sheet with a 10 mm margin that is y = 564 mm, converted
            // to UORs.
            if (!string.IsNullOrWhiteSpace(title))
            {
                DPoint3d titleOrigin = new DPoint3d(marginUor, MmToUor(info, heightMm - marginMm - 20), 0);
                CreateText(file, sheet, title, titleOrigin, 10, info);
            }

            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "model", name },
                { "modelId", sheet.GetModelId().ToString() },
                { "type", "Sheet" },
                { "sheetName", name },
                { "sheetNumber", number },
                { "size", size },
                { "width_mm", widthMm },
                { "height_mm", heightMm }
            });
        }

        /// <summary>
        /// Attaches a source model of the active file to an existing target model, using the same
        /// view, defaults and positioning steps as CreateModel. It returns the new attachment's
        /// element id.
        /// </summary>
        public static Dictionary<string, object> PlaceView(Dictionary<string, object> p)
        {
            string targetModel = JsonUtil.GetString(p, "targetModel", "");
            string sourceModel = JsonUtil.GetString(p, "sourceModel", "");
            string namedView = JsonUtil.GetString(p, "namedView", null);
            string standardView = JsonUtil.GetString(p, "standardView", "Iso");
            double scale = JsonUtil.GetDouble(p, "scale", 1.0);
            string anchor = JsonUtil.GetString(p, "anchor", "center");
            DPoint3d origin = JsonUtil.Has(p, "origin") ? JsonUtil.GetPoint(p, "origin") : new DPoint3d(0, 0, 0);

            DgnFile file = SessionService.GetActiveFile();
            // An empty targetModel still goes through FindModel. Callers rely on a null result to
            // raise E_MODEL_NOT_FOUND.
            DgnModel target = FindModel(file, targetModel);
            if (target == null)
                throw new McpException("E_MODEL_NOT_FOUND", "target model not found: " + targetModel);

            // The source must be a model of the active file, because the attachment is made
            // against the file's own moniker.
            DgnAttachment attachment = target.CreateDgnAttachment(file.GetDocument().GetMoniker(), sourceModel);
            if (attachment == null)
                throw new McpException("E_INTERNAL", "CreateDgnAttachment failed");

            ApplyViewClipOptions options = new ApplyViewClipOptions();
            options.SetClipBoundary(true);
            options.SetApplyFrontBackClip(true);
            StatusInt status;
            if (!string.IsNullOrWhiteSpace(namedView))
            {
                if (file.GetNamedViews().FindByName(namedView, true) == null)
                    throw new McpException("E_NAMED_VIEW_NOT_FOUND", "named view not found: " + namedView);
                status = attachment.ApplyNamedView(namedView, scale, 1.0, options, false, StandardView.NotStandard);
            }
            else
            {
                status = attachment.ApplyStandardView(ParseStandardView(standardView), scale, 1.0);
            }
            if (status != StatusInt.Success)
                throw new McpException("E_INTERNAL", "apply view failed: " + status);

            ApplyAttachmentDefaults(file, attachment);
            attachment.NestDepth = 99;
            attachment.SetLocateLock(true);
            attachment.SetSnapLock(true);
            attachment.SetIsDisplayed(true, true, true);
            status = attachment.WriteToModel(true);
            if (status != StatusInt.Success)
                throw new McpException("E_INTERNAL", "WriteToModel failed: " + status);

            // Named-view placements are offset by the anchor. Standard-view placements keep the
            // given origin as-is.
            PositionAttachment(attachment, target, origin, scale, namedView, anchor);
            attachment.Rewrite(true, true);

            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "targetModel", targetModel },
                { "sourceModel", sourceModel },
                { "attachmentId", attachment.GetElementId().ToString() }
            });
        }

        /// <summary>
        /// Finds one attachment of the given or active model, either by logical name or by its
        /// position in enumeration order, then updates its master origin and stored scale.
        /// </summary>
        public static Dictionary<string, object> MoveView(Dictionary<string, object> p)
        {
            string targetModel = JsonUtil.GetString(p, "model", null);
            DgnFile file = SessionService.GetActiveFile();
            // A blank model name selects the active model; otherwise the name is resolved, loading
            // the model if needed.
            DgnModel target = string.IsNullOrWhiteSpace(targetModel) ? SessionService.GetActiveModel() : FindModel(file, targetModel);
            if (target == null)
                throw new McpException("E_MODEL_NOT_FOUND", "model not found: " + targetModel);

            // Index 0 means the first attachment, so index 2 picks the third. The index is ignored
            // whenever a non-blank name is given.
            int index = JsonUtil.GetInt(p, "index", 0);
            string logicalName = JsonUtil.GetString(p, "name", null);
            DgnAttachment attachment = null;
            int i = 0;
            // Name matching ignores case and stops at the first match. The counter keeps running
            // on the name path, but is only consulted when no name is given.
            foreach (DgnAttachment candidate in target.GetDgnAttachments())
            {
                if (!string.IsNullOrWhiteSpace(logicalName))
                {
                    if (string.Equals(candidate.LogicalName, logicalName, StringComparison.OrdinalIgnoreCase))
                    {
                        attachment = candidate;
                        break;
                    }
                }
                else if (i == index)
                {
                    attachment = candidate;
                    break;
                }
                i++;
            }
            // The error names the lookup that was used, such as "#3" for an index or the logical
            // name itself.
            if (attachment == null)
                throw new McpException("E_NOT_FOUND", "attachment not found: " + (string.IsNullOrWhiteSpace(logicalName) ? "#" + index : logicalName));

            // The origin is taken as given, with no unit conversion, and is applied before the
            // scale is checked.
            if (JsonUtil.Has(p, "origin"))
                attachment.SetMasterOrigin(JsonUtil.GetPoint(p, "origin"));
            bool scaled = false;
            // Scale is changed only when the key is present and the value is greater than zero.
            if (JsonUtil.Has(p, "scale"))
            {
                double scale = JsonUtil.GetDouble(p, "scale", 1.0);
                if (scale <= 0)
                    throw new McpException("E_INVALID_ARGUMENT", "scale must be > 0");
                attachment.StoredScale = scale;
                scaled = true;
            }
            // The new origin and scale reach the model only through this rewrite, so a refused
            // scale leaves the attachment as it was.
            attachment.Rewrite(true, true);

            Envelope.BumpStateVersion();
            // The index entry echoes the requested value even when the attachment was matched by
            // name.
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "model", target.ModelName },
                { "index", index },
                { "logicalName", attachment.LogicalName },
                { "scale", attachment.StoredScale },
                { "scaled", scaled }
            });
        }

        /// <summary>
        /// Lists the loaded Drawing and Sheet models of the active file. Sheet models also report
        /// their sheet definition fields; models that are not loaded are not enumerated.
        /// </summary>
        public static Dictionary<string, object> List(Dictionary<string, object> p)
        {
            DgnFile file = SessionService.GetActiveFile();
            List<object> items = new List<object>();
            foreach (DgnModel model in file.GetLoadedModelsCollection())
            {
                ModelInfo info = model.GetModelInfo();
                // All other model types, such as Normal design models, are skipped entirely.
                if (info.ModelType != DgnModelType.Drawing && info.ModelType != DgnModelType.Sheet)
                    continue;

                Dictionary<string, object> item = new Dictionary<string, object>();
                item["model"] = model.ModelName;
                item["modelId"] = model.GetModelId().ToString();
                item["type"] = info.ModelType.ToString();
                item["is3d"] = model.Is3d;

                if (info.ModelType == DgnModelType.Sheet)
                {
                    SheetDefinition sheet = info.GetSheetDefinition();
                    if (sheet != null)
                    {
                        double w, h;
                        // GetSize reports master units, hence the width_master and height_master
                        // keys rather than millimetre values.
                        sheet.GetSize(out w, out h);
                        item["sheetName"] = sheet.SheetName;
                        item["sheetNumber"] = sheet.SheetNumber;
                        item["formName"] = sheet.FormName;
                        item["width_master"] = w;
                        item["height_master"] = h;
                        item["enabled"] = sheet.IsEnabled;
                    }
                }
                items.Add(item);
            }
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "models", items },
                { "total", items.Count }
            });
        }

        /// <summary>
        /// Updates only the sheet definition fields present in the request on an existing Sheet
        /// model, then stores the model info once.
        /// </summary>
        public static Dictionary<string, object> SetSheet(Dictionary<string, object> p)
        {
            string model = JsonUtil.GetString(p, "model", "");
            DgnModel target = FindModel(SessionService.GetActiveFile(), model);
            if (target == null)
                throw new McpException("E_MODEL_NOT_FOUND", "model not found: " + model);

            ModelInfo info = target.GetModelInfo();
            // Drawing and design models are rejected here, because only Sheet models carry a sheet
            // definition to edit.
            if (info.ModelType != DgnModelType.Sheet)
                throw new McpException("E_INVALID_ARGUMENT", "model is not a sheet: " + model);

            SheetDefinition sheet = info.GetSheetDefinition();
            if (sheet == null)
                throw new McpException("E_INTERNAL", "sheet definition not available");

            // Each field is guarded by Has, so an absent key keeps the current value; the defaults
            // passed to JsonUtil are the existing values.
            if (JsonUtil.Has(p, "sheetName"))
                sheet.SheetName = JsonUtil.GetString(p, "sheetName", sheet.SheetName);
            if (JsonUtil.Has(p, "sheetNumber"))
                sheet.SheetNumber = (uint)JsonUtil.GetInt(p, "sheetNumber", (int)sheet.SheetNumber);
            if (JsonUtil.Has(p, "formName"))
                sheet.FormName = JsonUtil.GetString(p, "formName", sheet.FormName);
            if (JsonUtil.Has(p, "plotScale"))
                sheet.PlotScaleFactor = JsonUtil.GetDouble(p, "plotScale", sheet.PlotScaleFactor);
            // Resizing needs both dimensions. Sending only one leaves the size unchanged, and the
            // millimetre-to-master conversion matches the one in CreateSheet.
            if (JsonUtil.Has(p, "width_mm") && JsonUtil.Has(p, "height_mm"))
            {
                double wmm = JsonUtil.GetDouble(p, "width_mm", 0);
                double hmm = JsonUtil.GetDouble(p, "height_mm", 0);
                double widthMaster = UorToMaster(info, MmToUor(info, wmm));
                double heightMaster = UorToMaster(info, MmToUor(info, hmm));
                sheet.SetSize(widthMaster, heightMaster);
            }
            // Without this call none of the edits above reach the model.
            target.SetModelInfo(info);

            Envelope.BumpStateVersion();
            return Envelope.Ok(new Dictionary<string, object>
            {
                { "model", model },
                { "sheetName", sheet.SheetName },
                { "sheetNumber", sheet.SheetNumber }
            });
        }

        /// <summary>
        /// Reports a model's type, unit ratios, element count, every attachment with its state and
        /// origins, and every named view of the file, whichever model they belong to.
        /// </summary>
        public static Dictionary<string, object> Info(Dictionary<string, object> p)
        {
            string modelName = JsonUtil.GetString(p, "model", null);
            DgnFile file = SessionService.GetActiveFile();
            DgnModel model = string.IsNullOrWhiteSpace(modelName) ? SessionService.GetActiveModel() : FindModel(file, modelName);
            if (model == null)
                throw new McpException("E_MODEL_NOT_FOUND", "model not found: " + modelName);

            ModelInfo info = model.GetModelInfo();
            // Unlike the other helpers, UOR per meter falls back to 1.0 here, so the millimetre
            // figures are only meaningful when the model reports a positive ratio.
            double uorPerMaster = info != null && info.UorPerMaster > 0 ? info.UorPerMaster : 1.0;
            double uorPerMeter = info != null && info.UorPerMeter > 0 ? info.UorPerMeter : 1.0;

            Dictionary<string, object> result = new Dictionary<string, object>();
            result["model"] = model.ModelName;
            result["modelId"] = model.GetModelId().ToString();
            result["type"] = info == null ? null : info.ModelType.ToString();
            result["is3d"] = model.Is3d;
            result["uorPerMaster"] = uorPerMaster;
            result["uorPerMeter"] = uorPerMeter;
            // Counts elements by walking the whole enumeration, so the cost grows with model size.
            int elementCount = 0;
            foreach (Element element in model.GetElements())
                elementCount++;
            result["elementCount"] = elementCount;

            List<object> attachments = new List<object>();
            // Each attachment reports its raw UOR origins and a millimetre master origin. For
            // example, 5000 UOR at 10000 UOR per meter gives 500 mm.
            foreach (DgnAttachment attachment in model.GetDgnAttachments())
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["elementId"] = attachment.GetElementId().ToString();
                item["file"] = attachment.AttachFileName;
                item["sourceModel"] = attachment.AttachModelName;
                item["modelType"] = attachment.ModelType.ToString();
                item["isDisplayed"] = attachment.IsDisplayed;
                item["isClipped"] = attachment.IsClipped;
                item["isMissingFile"] = attachment.IsMissingFile;
                item["isMissingModel"] = attachment.IsMissingModel;
                item["isRightNotGranted"] = attachment.IsRightNotGranted;
                item["nestDepth"] = attachment.NestDepth;
                item["displayScale"] = attachment.DisplayScale;
                item["storedScale"] = attachment.StoredScale;
                item["synchWithNamedView"] = attachment.SynchWithNamedView.ToString();
                DPoint3d origin = new DPoint3d();
                // The master origin is filled through a ref argument, while the reference origin
                // is returned directly.
                attachment.GetMasterOrigin(ref origin);
                DPoint3d refOrigin = attachment.GetRefOrigin();
                item["masterOriginUor"] = new double[] { origin.X, origin.Y, origin.Z };
                item["refOriginUor"] = new double[] { refOrigin.X, refOrigin.Y, refOrigin.Z };
                // Only the master origin gets a millimetre form; the reference origin stays in
                // UORs.
                item["masterOriginMm"] = new double[] { origin.X / uorPerMeter * 1000.0, origin.Y / uorPerMeter * 1000.0, origin.Z / uorPerMeter * 1000.0 };
                attachments.Add(item);
            }
            result["attachments"] = attachments;
            result["attachmentCount"] = attachments.Count;

            List<object> views = new List<object>();
            // Named views come from the whole file, not only the chosen model. The rootModelId
            // entry tells which model each one belongs to.
            foreach (NamedView view in file.GetNamedViews())
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["name"] = view.Name;
                item["description"] = view.Description;
                item["elementId"] = view.GetElementId().ToString();
                ViewInformation viewInfo = view.GetViewInfo();
                if (viewInfo != null)
                {
                    DPoint3d o = viewInfo.Origin;
                    DPoint3d d = viewInfo.Delta;
                    item["originUor"] = new double[] { o.X, o.Y, o.Z };
                    item["deltaUor"] = new double[] { d.X, d.Y, d.Z };
                    // Both origin and delta use the chosen model's UOR per meter, even for views
                    // rooted in other models.
                    item["originMm"] = new double[] { o.X / uorPerMeter * 1000.0, o.Y / uorPerMeter * 1000.0, o.Z / uorPerMeter * 1000.0 };
                    item["deltaMm"] = new double[] { d.X / uorPerMeter * 1000.0, d.Y / uorPerMeter * 1000.0, d.Z / uorPerMeter * 1000.0 };
                    item["rootModelId"] = viewInfo.RootModelId.ToString();
                }
                views.Add(item);
            }
            result["namedViews"] = views;
            result["namedViewCount"] = views.Count;

            return Envelope.Ok(result);
        }

        /// <summary>
        /// Publishes one Sheet or Drawing model to a PDF file through the local print manager,
        /// using pdf.pltcfg found beside the host executable. The page is sized from the sheet
        /// definition when one is available. The fence is cleared before printing, after success,
        /// and again in finally.
        /// </summary>
        public static Dictionary<string, object> ExportPdf(Dictionary<string, object> p)
        {
            string modelName = JsonUtil.GetString(p, "model", null);
            string output = JsonUtil.GetString(p, "path", null);
            if (string.IsNullOrWhiteSpace(output))
                throw new McpException("E_INVALID_ARGUMENT", "path is required for PDF export");

            DgnFile file = SessionService.GetActiveFile();
            DgnModel model = string.IsNullOrWhiteSpace(modelName) ? SessionService.GetActiveModel() : FindModel(file, modelName);
            if (model == null)
                throw new McpException("E_MODEL_NOT_FOUND", "model not found: " + modelName);

            ModelInfo info = model.GetModelInfo();
            if (info.ModelType != DgnModelType.Sheet && info.ModelType != DgnModelType.Drawing)
                throw new McpException("E_INVALID_ARGUMENT", "exportPdf requires a Sheet or Drawing model: " + model.ModelName);

            // Relative paths resolve against the process working directory. Missing parent folders
            // are created before printing.
            string outputPath = Path.GetFullPath(output);
            string directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            // The plot configuration is looked up under Default/pltcfg next to the running
            // executable, not in the design file's folder.
            string pdfConfig = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "Default", "pltcfg", "pdf.pltcfg");
            if (!File.Exists(pdfConfig))
                throw new McpException("E_INTERNAL", "pdf.pltcfg not found: " + pdfConfig);
            // Clearing the fence first keeps any fence left from earlier work out of the printed
            // area. The result is reported back as fenceCleared.
            bool fenceCleared = FenceService.Clear();
            AddinLog.Info("exportPdf: fence cleared=" + fenceCleared);

            // The printer is created before the try block, so the finally clause can always
            // release it. The print set is released only if it was created.
            Bentley.MstnPlatformNET.Print.IPrintManager printManager = Bentley.MstnPlatformNET.Print.PrintManagerProxy.GetLocalPrintManager();
            if (printManager == null)
                throw new McpException("E_INTERNAL", "local print manager is not available");

            Bentley.MstnPlatformNET.Print.IPrinter printer = printManager.CreatePrinter();
            Bentley.MstnPlatformNET.Print.IPrintSet printSet = null;
            try
            {
                // The printer has to be initialised from the plot configuration before the print
                // set copies its settings through InitializeFromPrinter.
                if (!printer.InitializeFromPltcfgFile(new Bentley.MstnPlatformNET.Print.FileSpec(pdfConfig)))
                    throw new McpException("E_INTERNAL", "failed to initialize PDF printer: " + pdfConfig);

                // Worker processes, user message events and definition queries are all turned off,
                // so publishing runs inside this session without prompts.
                printSet = printManager.CreatePrintSet();
                printSet.UseWorkerMicroStation = false;
                printSet.EnableUserMessageEvent = false;
                printSet.EnableQueryPrintDefinitions = false;
                if (!printSet.InitializeFromPrinter(printer))
                    throw new McpException("E_INTERNAL", "failed to initialize print set");

                AddinLog.Info("exportPdf: print set ready for " + model.ModelName);
                // Only the first definition created for the file is used. Its master model is then
                // redirected to the requested model.
                Bentley.MstnPlatformNET.Print.IPrintDefinition[] definitions = printSet.CreatePrintDefinitions(
                    new Bentley.MstnPlatformNET.Print.FileSpec(file.GetFileName()), null);
                if (definitions == null || definitions.Length == 0)
                    throw new McpException("E_INTERNAL", "no print definitions created for file");

                // A definition that is not a CAD print definition cannot take a model or form, so
                // it is rejected with E_INTERNAL.
                Bentley.MstnPlatformNET.Print.ICadPrintDefinition cadDefinition =
                    definitions[0] as Bentley.MstnPlatformNET.Print.ICadPrintDefinition;
                if (cadDefinition == null)
                    throw new McpException("E_INTERNAL", "print definition is not a CAD definition");

                cadDefinition.MasterModelName = model.ModelName;
                cadDefinition.PrintBorder = true;
                cadDefinition.ColorMode = Bentley.MstnPlatformNET.Print.ColorMode.Both;
                string form = JsonUtil.GetString(p, "form", null);
                double sheetWidthMm = 0;
                double sheetHeightMm = 0;
                // Only Sheet models supply a form name and page size. A Drawing model leaves both
                // size values at zero, so the page size is not overridden.
                if (info.ModelType == DgnModelType.Sheet)
                {
                    SheetDefinition s = info.GetSheetDefinition();
                    if (s != null)
                    {
                        if (string.IsNullOrWhiteSpace(form))
                            form = s.FormName;
                        double w, h;
                        s.GetSize(out w, out h);
                        double uorPerMaster = info.UorPerMaster > 0 ? info.UorPerMaster : 1.0;
                        double uorPerMeter = info.UorPerMeter > 0 ? info.UorPerMeter : 1000.0;
                        // Master units become millimetres through UORs. For example, 0.841 master
                        // units at 1000 UOR per master and 1000 UOR per meter gives 0.841 m, which
                        // is 841 mm.
                        sheetWidthMm = w * uorPerMaster / uorPerMeter * 1000.0;
                        sheetHeightMm = h * uorPerMaster / uorPerMeter * 1000.0;
                    }
                }

                // Forms are tried in order: the exact name, then with "ISO " and "ANSI " prefixes,
                // then the printer's first form. A form is used only when the printer has at least
                // one.
                Bentley.MstnPlatformNET.Print.IPrinterForm selectedForm = null;
                if (!string.IsNullOrWhiteSpace(form))
                    selectedForm = printer.FindFormByName(form);
                if (selectedForm == null && !string.IsNullOrWhiteSpace(form))
                {
                    selectedForm = printer.FindFormByName("ISO " + form);
                    if (selectedForm == null)
                        selectedForm = printer.FindFormByName("ANSI " + form);
                }
                // Takes the first form the printer lists as a last resort, whether or not a form
                // name was requested.
                if (selectedForm == null && printer.Forms != null)
                {
                    foreach (Bentley.MstnPlatformNET.Print.IPrinterForm candidate in printer.Forms)
                    {
                        selectedForm = candidate;
                        break;
                    }
                }
                bool customPdfPageSize = false;
                if (selectedForm != null)
                {
                    // When a sheet size is known, the chosen form is resized to exactly that page
                    // with zero offset, so the printed page matches the sheet rather than the
                    // named paper.
                    if (sheetWidthMm > 0 && sheetHeightMm > 0)
                    {
                        DPoint2d pageSize = new DPoint2d(sheetWidthMm, sheetHeightMm);
                        DPoint2d offset = new DPoint2d(0, 0);
                        selectedForm.Units = Bentley.MstnPlatformNET.Print.Units.Millimeters;
                        // Width equal to or above height selects landscape, so 841 by 594 mm
                        // prints landscape and a square page does too.
                        selectedForm.Orientation = sheetWidthMm >= sheetHeightMm
                            ? Bentley.MstnPlatformNET.Print.Orientation.Landscape
                            : Bentley.MstnPlatformNET.Print.Orientation.Portrait;
                        selectedForm.SetTotalSize(pageSize, Bentley.MstnPlatformNET.Print.Units.Millimeters);
                        selectedForm.SetPrintableSize(pageSize, Bentley.MstnPlatformNET.Print.Units.Millimeters);
                        selectedForm.SetPrintableOffset(offset, Bentley.MstnPlatformNET.Print.Units.Millimeters);
                        customPdfPageSize = true;
                    }
                    // The returned form name is the one actually selected, which can differ from
                    // the requested or sheet form.
                    cadDefinition.PrinterForm = selectedForm;
                    form = selectedForm.Name;
                }
                // PDF-specific settings apply only when the CAD definition also implements the PDF
                // interface. Otherwise they are skipped without error.
                Bentley.MstnPlatformNET.Print.IPdfPrintDefinition pdfDefinition = cadDefinition as Bentley.MstnPlatformNET.Print.IPdfPrintDefinition;
                if (pdfDefinition != null)
                {
                    pdfDefinition.IsFullSheet = true;
                    pdfDefinition.AutoCenter = true;
                    // Automatic paper sizing is switched off only when the form was resized to the
                    // sheet, so an explicit page size is not overridden.
                    pdfDefinition.AutoPaperSize = !customPdfPageSize;
                    if (selectedForm != null)
                        pdfDefinition.FormName = selectedForm.Name;
                }
                // Sheet mode with the fence set from the fit range prints the model's full extent,
                // not a view window or a user fence.
                cadDefinition.DesignAreaMode = Bentley.MstnPlatformNET.Print.DesignAreaMode.Sheet;
                cadDefinition.SetFenceFromFitRange(true);
                cadDefinition.PrintText = true;
                cadDefinition.PrintRaster = true;
                cadDefinition.PrintFill = true;
                cadDefinition.PrintLineWeights = true;
                cadDefinition.DgnStateStoreLevels = true;
                cadDefinition.DgnStateStoreReferences = true;
                cadDefinition.DgnStateStoreNamedViews = true;

                // A print set publishes its items, so the definition has to sit in a folder that
                // is added to the set before Publish is called.
                Bentley.MstnPlatformNET.Print.IFolder folder = printSet.CreateFolder("MST-MCP");
                printSet.Items.Add(folder);
                folder.Items.AddRange(new Bentley.MstnPlatformNET.Print.IPrintDefinition[] { cadDefinition });

                // A single job with a 120 second timeout writes directly to the resolved output
                // path.
                Bentley.MstnPlatformNET.Print.PublishingParams publishing = new Bentley.MstnPlatformNET.Print.PublishingParams();
                publishing.UseSeparateJobs = false;
                publishing.TimeoutSec = 120;
                publishing.OutputFspec = new Bentley.MstnPlatformNET.Print.FileSpec(outputPath, true);
                AddinLog.Info("exportPdf: publish " + outputPath);
                bool published = printSet.Publish(publishing);
                AddinLog.Info("exportPdf: publish returned " + published);
                // Success requires both a true result and a file present at the path, since
                // publishing can report success without writing output.
                if (!published || !File.Exists(outputPath))
                    throw new McpException("E_PRINT_FAILED", "PDF publish failed for model " + model.ModelName);

                Envelope.BumpStateVersion();
                Dictionary<string, object> definition = new Dictionary<string, object>();
                definition["masterModel"] = cadDefinition.MasterModelName;
                definition["designAreaMode"] = cadDefinition.DesignAreaMode.ToString();
                definition["viewIndex"] = cadDefinition.ViewIndex;
                definition["isSheetDefined"] = cadDefinition.IsSheetDefined;
                definition["scaleMU"] = cadDefinition.ScaleMU;
                definition["scalePU"] = cadDefinition.ScalePU;
                definition["fenceDefined"] = cadDefinition.IsFenceDefined;
                DPoint2d formSize = cadDefinition.FormTotalSize;
                DPoint2d printableSize = cadDefinition.FormPrintableSize;
                definition["formTotalSize"] = new double[] { formSize.X, formSize.Y };
                definition["formPrintableSize"] = new double[] { printableSize.X, printableSize.Y };
                // The clean-up steps in finally also run on success, so the fence is cleared twice
                // on that path.
                FenceService.Clear();
                return Envelope.Ok(new Dictionary<string, object> {
                    { "model", model.ModelName },
                    { "path", outputPath },
                    { "sizeBytes", new FileInfo(outputPath).Length },
                    { "form", form },
                    { "fenceCleared", fenceCleared },
                    { "definition", definition }
                });
            }
            finally
            {
                // Close and Release failures are swallowed so that clean-up cannot replace the
                // result or the original exception.
                try { if (printSet != null) printSet.Close(); }
                catch { }
                try { printer.Release(); }
                catch { }
                FenceService.Clear();
            }
        }

        /// <summary>
        /// Resolves a model name against the loaded models, ignoring case, then falls back to
        /// loading a root model by id. Callers treat a null return as "not found".
        /// </summary>
        private static DgnModel FindModel(DgnFile file, string name)
        {
            foreach (DgnModel model in file.GetLoadedModelsCollection())
            {
                if (string.Equals(model.ModelName, name, StringComparison.OrdinalIgnoreCase))
                    return model;
            }

            // The fallback lookup uses the name as given, and the load status is discarded;
            // callers only inspect whether the result is null.
            ModelId modelId = file.FindModelIdByName(name);
            return file.LoadRootModelById(out StatusInt status, modelId);
        }

        /// <summary>
        /// Parses a standard view name, ignoring case. Enum.TryParse also accepts numeric strings,
        /// and blank or unknown text gives Iso.
        /// </summary>
        private static StandardView ParseStandardView(string text)
        {
            StandardView parsed;
            if (!string.IsNullOrWhiteSpace(text) && Enum.TryParse(text, true, out parsed))
                return parsed;
            return StandardView.Iso;
        }

        /// <summary>
        /// Assigns the file's level named Default to the attachment when one is found. If neither
        /// lookup finds it, the attachment's level is left unchanged.
        /// </summary>
        private static void ApplyAttachmentDefaults(DgnFile file, DgnAttachment attachment)
        {
            FileLevelCache cache = file.GetLevelCache();
            // Tries the two-argument lookup first and falls back to the single-argument overload.
            LevelHandle level = cache.GetLevelByName("Default", false) ?? cache.GetLevelByName("Default");
            if (level != null)
                attachment.DgnAttachmentLevel = level.LevelId;
        }

        /// <summary>
        /// Sets the attachment's master origin from a target-model UOR point. For named views the
        /// point is shifted according to the anchor and the view's scaled extent.
        /// </summary>
        private static void PositionAttachment(DgnAttachment attachment, DgnModel target, DPoint3d originUor, double scale, string namedView, string anchor)
        {
            ModelInfo targetInfo = target.GetModelInfo();
            // With no named view, or when the view lookup fails, this unshifted point is the one
            // applied.
            DPoint3d masterOrigin = originUor;

            if (!string.IsNullOrWhiteSpace(namedView))
            {
                try
                {
                    DgnFile file = target.GetDgnFile();
                    NamedView view = file.GetNamedViews().FindByName(namedView, true);
                    if (view != null)
                    {
                        ViewInformation viewInfo = view.GetViewInfo();
                        // The source model's UOR ratio converts the view delta out of source
                        // units. When the attached model is not available, the target's info is
                        // used instead.
                        ModelInfo sourceInfo = attachment.GetDgnModel() == null ? targetInfo : attachment.GetDgnModel().GetModelInfo();
                        double sourceUorPerMeter = sourceInfo != null && sourceInfo.UorPerMeter > 0 ? sourceInfo.UorPerMeter : 1000.0;
                        double targetUorPerMeter = targetInfo != null && targetInfo.UorPerMeter > 0 ? targetInfo.UorPerMeter : 1000.0;
                        // The delta becomes meters, then target UORs, then is scaled. For example,
                        // 20000 source UOR at 10000 per meter is 2 m; at 1000 target UOR per meter
                        // and scale 0.01 that gives 20 UOR.
                        double deltaX = viewInfo.Delta.X / sourceUorPerMeter * targetUorPerMeter * scale;
                        double deltaY = viewInfo.Delta.Y / sourceUorPerMeter * targetUorPerMeter * scale;
                        // lower-left keeps the point as-is. top-left raises it by the full height.
                        // Any other anchor, including the default "center", shifts it by half the
                        // width and half the height.
                        if (!string.Equals(anchor, "lower-left", StringComparison.OrdinalIgnoreCase))
                        {
                            if (string.Equals(anchor, "top-left", StringComparison.OrdinalIgnoreCase))
                                masterOrigin = new DPoint3d(masterOrigin.X, masterOrigin.Y + deltaY, masterOrigin.Z);
                            else
                                masterOrigin = new DPoint3d(masterOrigin.X + deltaX / 2.0, masterOrigin.Y + deltaY / 2.0, masterOrigin.Z);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures while reading the named view are only logged, and the attachment is
                    // still placed at the unshifted origin.
                    AddinLog.Warn("position attachment by named view: " + ex.Message);
                }
            }

            // The origin is set on the attachment object only; the callers' Rewrite writes it to
            // the model.
            attachment.SetMasterOrigin(masterOrigin);
        }

        /// <summary>
        /// Converts millimetres to UORs with 1000 UOR per meter as the fallback, so 10 mm is 10 UOR
        /// when model info is missing.
        /// </summary>
        private static double MmToUor(ModelInfo info, double mm)
        {
            double uorPerMeter = info != null && info.UorPerMeter > 0 ? info.UorPerMeter : 1000.0;
            return mm / 1000.0 * uorPerMeter;
        }

        /// <summary>
        /// Divides UORs by UOR per master unit, falling back to 1 so that a missing ratio leaves
        /// the value unchanged.
        /// </summary>
        private static double UorToMaster(ModelInfo info, double uor)
        {
            double uorPerMaster = info != null && info.UorPerMaster > 0 ? info.UorPerMaster : 1.0;
            return uor / uorPerMaster;
        }

        /// <summary>
        /// Adds a single-line text element at a UOR position. The text height is given in
        /// millimetres and the character width is half the height.
        /// </summary>
        private static void CreateText(DgnFile file, DgnModel model, string text, DPoint3d position, double heightMm, ModelInfo info)
        {
            // A style with this fixed name is built here on every call and used only to seed the
            // text properties of this block.
            DgnTextStyle style = new DgnTextStyle("_MST_MCP_TITLE", file);
            double heightUor = MmToUor(info, heightMm);
            style.SetProperty(TextStyleProperty.Height, heightUor);
            // For a 10 mm title at 1000 UOR per meter, the height is 10 UOR and the width is 5
            // UOR.
            style.SetProperty(TextStyleProperty.Width, heightUor / 2.0);
            TextBlockProperties textBlockProperties = new TextBlockProperties(style, model);
            ParagraphProperties paragraphProperties = new ParagraphProperties(style, model);
            RunProperties runProperties = new RunProperties(style, model);
            TextBlock block = new TextBlock(textBlockProperties, paragraphProperties, runProperties, model);
            block.SetUserOrigin(position);
            block.AppendText(text);
            // The element is added only when the created element is a TextElement; otherwise
            // nothing is written and no error is raised.
            TextElement element = TextHandlerBase.CreateElement(null, block) as TextElement;
            if (element != null)
                element.AddToModel();
        }
    }
}
