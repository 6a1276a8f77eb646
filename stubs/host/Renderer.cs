/*
 * Plain stand-in for the CAD host: a plain renderer for SAVE IMAGE. It draws the active model's
 * elements, and the models attached to it, as the active view shows them (its area, with a margin,
 * and its orientation), to a PNG with System.Drawing: edges in wireframe mode, filled faces (far
 * ones first, shaded by how much they face the viewer) in smooth and every other mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;

namespace CadHost
{
    internal static class Scene
    {
        /// <summary>The model's element leaves, then those of each displayed attachment placed on it.</summary>
        internal static List<ElementRecord> Placed(FileData file, ModelData model, int depth)
        {
            var result = new List<ElementRecord>();
            foreach (ElementRecord rec in model.Elements) result.AddRange(Records.Leaves(rec, file));
            if (depth <= 0) return result;
            foreach (AttachmentData a in model.Attachments.Where(x => x.Displayed))
            {
                ModelData source = file.Model(a.ModelName);
                if (source == null || source == model) continue;
                DTransform3d place = DTransform3d.FromTranslation(a.MasterOrigin) * DTransform3d.Scale(a.StoredScale)
                    * DTransform3d.FromMatrixAndFixedPoint(a.Rotation, new DPoint3d()) * DTransform3d.FromTranslation(-a.RefOrigin.X, -a.RefOrigin.Y, -a.RefOrigin.Z);
                foreach (ElementRecord leaf in Placed(file, source, depth - 1))
                {
                    ElementRecord copy = Serial.Clone(leaf);
                    copy.Geometry.Transform(place);
                    result.Add(copy);
                }
            }
            return result;
        }
    }

    internal static class Renderer
    {
        internal const int Width = 800, Height = 600;

        private static readonly Color[] s_palette = { Color.Black, Color.Blue, Color.Green, Color.Red, Color.DarkOrange, Color.Purple, Color.Teal, Color.Brown };

        internal static void SaveImage(DgnFile file, ViewData view, string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (Bitmap image = Draw(file, view))
                    image.Save(path, ImageFormat.Png);
                Console.WriteLine("host: image saved " + path);
            }
            catch (Exception ex)
            {
                Console.WriteLine("host: save image failed: " + ex.Message);
            }
        }

        private static Bitmap Draw(DgnFile file, ViewData view)
        {
            bool filled = view.RenderMode != "wireframe";
            var edges = new List<KeyValuePair<Color, DPoint3d[]>>();
            var faces = new List<KeyValuePair<Color, DPoint3d[]>>();
            DTransform3d toView = DTransform3d.FromMatrixAndFixedPoint(view.Rotation, new DPoint3d());
            foreach (ElementRecord rec in Scene.Placed(file.Data, file.Data.Model(file.ActiveModel), 1))
            {
                var e = new List<DPoint3d[]>();
                var f = new List<DPoint3d[]>();
                rec.Geometry.Draw(e, f);
                Color color = s_palette[rec.Color % s_palette.Length];
                // Filled, an element with faces shows them alone, so its hidden edges stay hidden.
                if (!filled || f.Count == 0) edges.AddRange(e.Select(p => new KeyValuePair<Color, DPoint3d[]>(color, p.Select(toView.Apply).ToArray())));
                if (filled) faces.AddRange(f.Select(p => new KeyValuePair<Color, DPoint3d[]>(color, p.Select(toView.Apply).ToArray())));
            }

            var bitmap = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The view's area: its middle at the image's centre, Delta its size along the view's axes.
                DPoint3d center = toView.Apply(DgnAttachment.ViewCenter(view));
                double scale = 0.9 * Math.Min(Width / Math.Max(view.Delta.X, 1e-9), Height / Math.Max(view.Delta.Y, 1e-9));
                double cx = center.X, cy = center.Y;
                Func<DPoint3d, PointF> pixel = p => new PointF((float)(Width / 2 + (p.X - cx) * scale), (float)(Height / 2 - (p.Y - cy) * scale));
                DVector3d light = Vec.Unit(new DVector3d(0.4, 0.6, 1));

                foreach (KeyValuePair<Color, DPoint3d[]> face in faces.Where(x => x.Value.Length >= 3).OrderBy(x => x.Value.Average(p => p.Z)))
                {
                    DPoint3d[] p = face.Value;
                    DVector3d n = Vec.Unit(Vec.Cross(Vec.Sub(p[1], p[0]), Vec.Sub(p[2], p[0])));
                    int shade = (int)(80 + 160 * Math.Abs(Vec.Dot(n, light)));
                    Color c = face.Key;
                    PointF[] polygon = p.Select(pixel).ToArray();
                    using (var brush = new SolidBrush(Color.FromArgb((c.R + 3 * shade) / 4, (c.G + 3 * shade) / 4, (c.B + 3 * shade) / 4)))
                        g.FillPolygon(brush, polygon);
                    using (var pen = new Pen(Color.FromArgb(shade / 3, shade / 3, shade / 3), 1))
                        g.DrawPolygon(pen, polygon);
                }
                foreach (KeyValuePair<Color, DPoint3d[]> edge in edges.Where(x => x.Value.Length >= 2))
                    using (var pen = new Pen(edge.Key, 1))
                        g.DrawLines(pen, edge.Value.Select(pixel).ToArray());
            }
            return bitmap;
        }
    }
}
