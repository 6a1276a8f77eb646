/*
 * Sets and reads the views of the active design file. FitSheet sets views 1 to 8 to a sheet's
 * rectangle through the interop View.SetArea; SetViewArea also serves DrawingService's named views.
 * ZoomExtents and SetStandard run the host's view key-ins and then read the active viewport back,
 * with its origin and delta converted from UOR to millimetres.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;

namespace MstMcp.Model
{
    public static class ViewService
    {
        /// <summary>
        /// Called after a sheet model is activated. The rectangle runs from (0,0) to (width,height)
        /// in master units with the identity rotation; a view that throws is skipped.
        /// </summary>
        public static void FitSheet(double widthMaster, double heightMaster)
        {
            Bentley.Interop.MicroStationDGN.Application application = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
            if (application == null || !application.HasActiveDesignFile)
                return;
            Bentley.Interop.MicroStationDGN.Point3d delta = new Bentley.Interop.MicroStationDGN.Point3d();
            delta.X = widthMaster;
            delta.Y = heightMaster;
            SetViewArea(application, new Bentley.Interop.MicroStationDGN.Point3d(), delta);
        }

        /// <summary>
        /// Sets views 1 to 8 of the active design file to the box at origin with extent delta, in
        /// master units, with the identity rotation. Exceptions from any one view, for instance
        /// one that is not open, are swallowed, so the remaining views are still updated.
        /// </summary>
        internal static void SetViewArea(Bentley.Interop.MicroStationDGN.Application application,
            Bentley.Interop.MicroStationDGN.Point3d origin, Bentley.Interop.MicroStationDGN.Point3d delta)
        {
            Bentley.Interop.MicroStationDGN.Matrix3d rotation = application.Matrix3dIdentity();
            for (int number = 1; number <= 8; number++)
            {
                try
                {
                    Bentley.Interop.MicroStationDGN.View view = application.ActiveDesignFile.Views[number];
                    if (view == null)
                        continue;
                    view.SetArea(ref origin, ref delta, ref rotation, 0);
                    view.Redraw();
                }
                catch
                {
                }
            }
        }

        public static Dictionary<string, object> ZoomExtents(Dictionary<string, object> p)
        {
            Session.Instance.Keyin("FIT VIEW EXTENDED");
            return Envelope.Ok(ReadActiveView());
        }

        /// <summary>
        /// The name is parsed case-insensitively against StandardView; blank, unknown and
        /// NotStandard are refused before any key-in runs.
        /// </summary>
        public static Dictionary<string, object> SetStandard(Dictionary<string, object> p)
        {
            string name = JsonUtil.GetString(p, "view", "");
            StandardView view;
            if (string.IsNullOrWhiteSpace(name) || !Enum.TryParse(name.Trim(), true, out view)
                || !Enum.IsDefined(typeof(StandardView), view) || view == StandardView.NotStandard)
                throw new McpException("E_INVALID_ARGUMENT", "unknown standard view: " + name);
            Session.Instance.Keyin("VIEW " + view.ToString().ToUpperInvariant());
            Dictionary<string, object> data = ReadActiveView();
            data["view"] = view.ToString();
            return Envelope.Ok(data);
        }

        private static Dictionary<string, object> ReadActiveView()
        {
            Viewport viewport = Session.GetActiveViewport();
            if (viewport == null)
                throw new McpException("E_NOT_CONNECTED", "no active viewport");
            ViewInformation info = viewport.GetViewInformation();
            return new Dictionary<string, object>
            {
                { "origin_mm", JsonUtil.PointToArray(info.Origin) },
                { "delta_mm", JsonUtil.PointToArray(info.Delta) }
            };
        }
    }
}
