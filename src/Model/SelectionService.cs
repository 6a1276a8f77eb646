/*
 * Reads and sets the selection of the active model reference through the interop API. Ids travel
 * as decimal strings. Selecting changes no model, so no state version is bumped.
 */
using System.Collections.Generic;
using System.Globalization;
using Bentley.DgnPlatformNET.Elements;
using MstMcp.Bridge;
using ModelReference = Bentley.Interop.MicroStationDGN.ModelReference;

namespace MstMcp.Model
{
    public static class SelectionService
    {
        public static Dictionary<string, object> Get(Dictionary<string, object> p)
        {
            ModelReference active = ActiveReference();
            List<string> ids = new List<string>();
            Bentley.Interop.MicroStationDGN.ElementEnumerator selected = active.GetSelectedElements();
            while (selected.MoveNext())
                ids.Add(selected.Current.ID64.ToString(CultureInfo.InvariantCulture));
            return Envelope.Ok(new Dictionary<string, object> { { "elementIds", ids }, { "count", ids.Count } });
        }

        /// <summary>
        /// Unless add is true the selection is cleared first. Ids that do not resolve, or that have
        /// no interop element, go to notFound.
        /// </summary>
        public static Dictionary<string, object> Set(Dictionary<string, object> p)
        {
            List<string> ids = JsonUtil.GetStringList(p, "elementIds");
            bool add = JsonUtil.GetBool(p, "add", false);
            ModelReference active = ActiveReference();
            if (!add)
                active.UnselectAllElements();
            List<string> selected = new List<string>();
            List<string> notFound = new List<string>();
            foreach (string id in ids)
            {
                try
                {
                    Element element = ElementUtil.GetElement(id);
                    Bentley.Interop.MicroStationDGN.Element interop = ElementUtil.GetInteropElement(element);
                    if (interop == null)
                    {
                        notFound.Add(id);
                        continue;
                    }
                    active.SelectElement(interop, true);
                    selected.Add(id);
                }
                catch (McpException)
                {
                    notFound.Add(id);
                }
            }
            return Envelope.Ok(new Dictionary<string, object> { { "selected", selected }, { "notFound", notFound } });
        }

        private static ModelReference ActiveReference()
        {
            ModelReference active = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveModelReference;
            if (active == null)
                throw new McpException("E_NOT_CONNECTED", "no active model reference");
            return active;
        }
    }
}
