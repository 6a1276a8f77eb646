/*
 * Saves images of the active view through the host's key-ins. Screenshot runs SAVE IMAGE into a
 * path (by default a time-stamped PNG of its own in the temp folder) and reports the file's size
 * and its pixel size read back with System.Drawing; a key-in that writes no file gives
 * E_RENDER_FAILED.
 * Render first sets the render mode with RENDER VIEW and then takes the same screenshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Bentley.MstnPlatformNET;
using MstMcp.Bridge;
using MstMcp.Config;

namespace MstMcp.Model
{
    public static class RenderService
    {
        public static Dictionary<string, object> Screenshot(Dictionary<string, object> p)
        {
            return Envelope.Ok(SaveImage(p));
        }

        /// <summary>The mode must be letters only, so nothing else can ride along in the key-in.</summary>
        public static Dictionary<string, object> Render(Dictionary<string, object> p)
        {
            string mode = JsonUtil.GetString(p, "mode", "smooth");
            if (mode.Length == 0 || !mode.All(char.IsLetter))
                throw new McpException("E_INVALID_ARGUMENT", "mode must be a word such as smooth or wireframe: " + mode);
            Session.Instance.Keyin("RENDER VIEW " + mode.ToUpperInvariant());
            Dictionary<string, object> data = SaveImage(p);
            data["mode"] = mode;
            return Envelope.Ok(data);
        }

        private static Dictionary<string, object> SaveImage(Dictionary<string, object> p)
        {
            string path = JsonUtil.GetString(p, "path", null);
            if (string.IsNullOrWhiteSpace(path))
                path = Path.Combine(AddinConfig.TempDir, "screenshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // An old file is removed first, so a file at the path afterwards proves the key-in wrote it.
            if (File.Exists(path))
                File.Delete(path);
            Session.Instance.Keyin("SAVE IMAGE " + ElementUtil.Quote(path));
            if (!File.Exists(path))
                throw new McpException("E_RENDER_FAILED", "no image was written: " + path, new Dictionary<string, object> { { "path", path } });
            int width, height;
            using (FileStream stream = File.OpenRead(path))
            using (Image image = Image.FromStream(stream))
            {
                width = image.Width;
                height = image.Height;
            }
            return new Dictionary<string, object>
            {
                { "path", path },
                { "sizeBytes", new FileInfo(path).Length },
                { "width", width },
                { "height", height }
            };
        }
    }
}
