/*
 * Plain stand-in for the CAD host: the host's own key-ins that the add-in sends through
 * Session.Keyin, and the view arithmetic behind them. A key-in the stand-in does not know is
 * written to the host's log (standard output) and changes nothing.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;

namespace CadHost
{
    internal static class HostKeyins
    {
        internal static void Run(string keyin)
        {
            string line = (keyin ?? "").Trim();
            string upper = line.ToUpperInvariant();
            DgnFile file = Session.Instance.ActiveFile;
            StandardView standard;
            if (file == null)
            {
                Console.WriteLine("host: no design file for key-in: " + line);
                return;
            }
            if (upper == "UNDO" || upper == "REDO")
            {
                bool undo = upper == "UNDO";
                bool done = undo ? file.Restore(file.UndoSteps, file.RedoSteps) : file.Restore(file.RedoSteps, file.UndoSteps);
                Console.WriteLine("host: " + (done ? (undo ? "undone" : "redone") : "nothing to " + upper.ToLowerInvariant()));
            }
            else if (upper.StartsWith("LEVEL ACTIVE ", StringComparison.Ordinal))
            {
                string name = line.Substring(13).Trim().Trim('"');
                LevelHandle level = file.GetLevelCache().GetLevelByName(name);
                if (level == null) Console.WriteLine("host: level not found: " + name);
                else
                {
                    file.ActiveLevel = level.Data.Id;
                    Console.WriteLine("host: active level " + level.Name);
                }
            }
            else if (upper == "DELETE ELEMENT")
            {
                DeleteSelection(file);
            }
            else if (upper == "FIT VIEW EXTENDED")
            {
                // This always fits view 1 at once, whereas the host's fit command waits for the
                // user to pick the view to fit.
                Views.Fit(file, file.Data.Views[0]);
            }
            else if (upper.StartsWith("VIEW ", StringComparison.Ordinal) && Views.TryStandard(line.Substring(5).Trim(), out standard))
            {
                // The standard rotation and the fit always go to view 1, whereas the host's view
                // command waits for a view to be picked.
                ViewData view = file.Data.Views[0];
                view.Rotation = Views.Rotation(standard);
                Views.Fit(file, view);
            }
            else if (upper.StartsWith("SAVE IMAGE ", StringComparison.Ordinal))
            {
                Renderer.SaveImage(file, file.Data.Views[0], line.Substring(11).Trim().Trim('"'));
            }
            else if (upper.StartsWith("RENDER VIEW ", StringComparison.Ordinal))
            {
                // The mode word is only stored on view 1 and nothing is drawn, whereas the host
                // renders the view when given this key-in.
                file.Data.Views[0].RenderMode = line.Substring(12).Trim().ToLowerInvariant();
                Console.WriteLine("host: render mode " + file.Data.Views[0].RenderMode);
            }
            else
            {
                Console.WriteLine("host: key-in not handled: " + line);
            }
        }

        private static void DeleteSelection(DgnFile file)
        {
            List<ulong> selected;
            if (!file.Selection.TryGetValue(file.ActiveModel, out selected) || selected.Count == 0)
            {
                Console.WriteLine("host: no element selected");
                return;
            }
            file.Touch();
            int count = file.Data.Model(file.ActiveModel).Elements.RemoveAll(e => selected.Contains(e.Id));
            selected.Clear();
            Console.WriteLine("host: deleted " + count + " element(s)");
        }
    }

    internal static class Views
    {
        internal static bool TryStandard(string name, out StandardView view)
        {
            return Enum.TryParse(name, true, out view) && view != StandardView.NotStandard && !char.IsDigit(name[0]);
        }

        /// <summary>Rows are the view's x (right), y (up) and z (toward the viewer) in world axes.</summary>
        internal static DMatrix3d Rotation(StandardView view)
        {
            double r2 = Math.Sqrt(0.5), r3 = Math.Sqrt(1.0 / 3), r6 = Math.Sqrt(1.0 / 6);
            switch (view)
            {
                case StandardView.Bottom: return DMatrix3d.Rows(1, 0, 0, 0, -1, 0, 0, 0, -1);
                case StandardView.Front: return DMatrix3d.Rows(1, 0, 0, 0, 0, 1, 0, -1, 0);
                case StandardView.Back: return DMatrix3d.Rows(-1, 0, 0, 0, 0, 1, 0, 1, 0);
                case StandardView.Right: return DMatrix3d.Rows(0, 1, 0, 0, 0, 1, 1, 0, 0);
                case StandardView.Left: return DMatrix3d.Rows(0, -1, 0, 0, 0, 1, -1, 0, 0);
                case StandardView.Iso: return DMatrix3d.Rows(r2, r2, 0, -r6, r6, 2 * r6, r3, -r3, r3);
                case StandardView.RightIso: return DMatrix3d.Rows(-r2, r2, 0, -r6, -r6, 2 * r6, r3, r3, r3);
                default: return DMatrix3d.Identity;
            }
        }

        /// <summary>The active model's extent in the view's axes, or an empty range.</summary>
        internal static DRange3d Extent(DgnFile file, DMatrix3d rotation)
        {
            var points = new List<DPoint3d>();
            foreach (ElementRecord rec in file.Data.Model(file.ActiveModel).Elements)
                foreach (ElementRecord leaf in Records.Leaves(rec, file.Data))
                {
                    ElementRecord turned = Serial.Clone(leaf);
                    turned.Geometry.Transform(DTransform3d.FromMatrixAndFixedPoint(rotation, new DPoint3d()));
                    turned.Geometry.Extremes(points);
                }
            return Vec.Range(points);
        }

        /// <summary>Sets the view to the active model's extent; an empty model leaves it as it is.</summary>
        internal static void Fit(DgnFile file, ViewData view)
        {
            DRange3d r = Extent(file, view.Rotation);
            if (r.Low.X > r.High.X)
            {
                Console.WriteLine("host: nothing to fit");
                return;
            }
            view.Delta = new DPoint3d(r.High.X - r.Low.X, r.High.Y - r.Low.Y, r.High.Z - r.Low.Z);
            DVector3d origin = view.Rotation.Transposed().Apply(new DVector3d(r.Low.X, r.Low.Y, r.Low.Z));
            view.Origin = new DPoint3d(origin.X, origin.Y, origin.Z);
            view.RootModel = file.ActiveModel;
            Console.WriteLine("host: view fitted");
        }
    }
}
