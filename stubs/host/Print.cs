/*
 * Plain stand-in for the CAD host: the print types of its API (Bentley.MstnPlatformNET.Print) that
 * the add-in calls, written from those calls, and a PDF printer behind them. A printer reads its
 * forms from a plot configuration file (Default/pltcfg/pdf.pltcfg: lines "form=name;width;height"
 * in millimetres). Publishing writes one real PDF page per definition, sized from its form and
 * orientation, that draws the master model's elements and its attached models into the form's
 * printable area: a sheet's area is printed at full size, any other model is fitted to the area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using CadHost;

namespace Bentley.MstnPlatformNET.Print
{
    public enum Units { Millimeters, Inches }
    public enum Orientation { Portrait, Landscape }
    public enum ColorMode { Both }
    public enum DesignAreaMode { View, Sheet }

    public sealed class FileSpec
    {
        internal readonly string Path;
        public FileSpec(string path) : this(path, false) { }
        public FileSpec(string path, bool unused) { Path = path; }
    }

    public sealed class PublishingParams
    {
        public bool UseSeparateJobs { get; set; }
        public int TimeoutSec { get; set; }
        public FileSpec OutputFspec { get; set; }
    }

    public interface IPrintManager
    {
        IPrinter CreatePrinter();
        IPrintSet CreatePrintSet();
    }

    public interface IPrinterForm
    {
        string Name { get; }
        Units Units { set; }
        Orientation Orientation { set; }
        void SetTotalSize(DPoint2d size, Units units);
        void SetPrintableSize(DPoint2d size, Units units);
        void SetPrintableOffset(DPoint2d offset, Units units);
    }

    public interface IPrinter
    {
        bool InitializeFromPltcfgFile(FileSpec file);
        IPrinterForm FindFormByName(string name);
        IEnumerable<IPrinterForm> Forms { get; }
        void Release();
    }

    public interface IPrintDefinition { }

    public interface ICadPrintDefinition : IPrintDefinition
    {
        string MasterModelName { get; set; }
        bool PrintBorder { set; }
        ColorMode ColorMode { set; }
        IPrinterForm PrinterForm { set; }
        DesignAreaMode DesignAreaMode { get; set; }
        void SetFenceFromFitRange(bool fit);
        bool PrintText { set; }
        bool PrintRaster { set; }
        bool PrintFill { set; }
        bool PrintLineWeights { set; }
        bool DgnStateStoreLevels { set; }
        bool DgnStateStoreReferences { set; }
        bool DgnStateStoreNamedViews { set; }
        int ViewIndex { get; }
        bool IsSheetDefined { get; }
        double ScaleMU { get; }
        double ScalePU { get; }
        bool IsFenceDefined { get; }
        DPoint2d FormTotalSize { get; }
        DPoint2d FormPrintableSize { get; }
    }

    public interface IPdfPrintDefinition
    {
        bool IsFullSheet { set; }
        bool AutoCenter { set; }
        bool AutoPaperSize { set; }
        string FormName { set; }
    }

    public interface IFolder
    {
        List<IPrintDefinition> Items { get; }
    }

    public interface IPrintSet
    {
        bool UseWorkerMicroStation { set; }
        bool EnableUserMessageEvent { set; }
        bool EnableQueryPrintDefinitions { set; }
        bool InitializeFromPrinter(IPrinter printer);
        IPrintDefinition[] CreatePrintDefinitions(FileSpec file, string[] modelNames);
        IFolder CreateFolder(string name);
        List<IFolder> Items { get; }
        bool Publish(PublishingParams publishing);
        void Close();
    }

    public static class PrintManagerProxy
    {
        public static IPrintManager GetLocalPrintManager() { return new PrintManager(); }
    }

    internal sealed class PrintManager : IPrintManager
    {
        public IPrinter CreatePrinter() { return new Printer(); }
        public IPrintSet CreatePrintSet() { return new PrintSet(); }
    }

    internal sealed class PrinterForm : IPrinterForm
    {
        internal double Width, Height, PrintableWidth, PrintableHeight;
        internal DPoint2d Offset;
        internal Orientation Turn = Orientation.Portrait;

        public string Name { get; internal set; }
        public Units Units { set { } }
        public Orientation Orientation { set { Turn = value; } }
        private static double Mm(double v, Units u) { return u == Units.Inches ? v * 25.4 : v; }
        public void SetTotalSize(DPoint2d size, Units units) { Width = Mm(size.X, units); Height = Mm(size.Y, units); }
        public void SetPrintableSize(DPoint2d size, Units units) { PrintableWidth = Mm(size.X, units); PrintableHeight = Mm(size.Y, units); }
        public void SetPrintableOffset(DPoint2d offset, Units units) { Offset = new DPoint2d(Mm(offset.X, units), Mm(offset.Y, units)); }

        /// <summary>The page in millimetres, long side across for landscape.</summary>
        internal DPoint2d Page { get { return Turned(Width, Height); } }

        /// <summary>The printable area in millimetres, turned as the page; the whole page until one is set.</summary>
        internal DPoint2d Printable { get { return PrintableWidth > 0 && PrintableHeight > 0 ? Turned(PrintableWidth, PrintableHeight) : Page; } }

        private DPoint2d Turned(double width, double height)
        {
            double lo = Math.Min(width, height), hi = Math.Max(width, height);
            return Turn == Orientation.Landscape ? new DPoint2d(hi, lo) : new DPoint2d(lo, hi);
        }
    }

    internal sealed class Printer : IPrinter
    {
        internal readonly List<PrinterForm> FormList = new List<PrinterForm>();

        public bool InitializeFromPltcfgFile(FileSpec file)
        {
            if (!File.Exists(file.Path)) return false;
            foreach (string line in File.ReadAllLines(file.Path))
            {
                string text = line.Trim();
                if (!text.StartsWith("form=", StringComparison.OrdinalIgnoreCase)) continue;
                string[] parts = text.Substring(5).Split(';');
                double w, h;
                if (parts.Length == 3 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                    && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                    FormList.Add(new PrinterForm { Name = parts[0].Trim(), Width = w, Height = h, Turn = w > h ? Orientation.Landscape : Orientation.Portrait });
            }
            return FormList.Count > 0;
        }

        public IPrinterForm FindFormByName(string name)
        {
            return FormList.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<IPrinterForm> Forms { get { return FormList.Cast<IPrinterForm>(); } }
        public void Release() { }
    }

    internal sealed class Folder : IFolder
    {
        private readonly List<IPrintDefinition> m_items = new List<IPrintDefinition>();
        public List<IPrintDefinition> Items { get { return m_items; } }
    }

    internal sealed class CadPrintDefinition : ICadPrintDefinition, IPdfPrintDefinition
    {
        internal string FileName;
        internal PrinterForm Form;
        internal bool FitRange;
        /// <summary>Paper millimetres per master unit on the last published page.</summary>
        internal double MmPerMaster;

        public string MasterModelName { get; set; }
        /// <summary>
        /// The print border, color mode and the print and store flags below all discard their
        /// values in this stub. Every page is drawn in black with one fixed line width, while the
        /// host applies these settings to its printed output.
        /// </summary>
        public bool PrintBorder { set { } }
        public ColorMode ColorMode { set { } }
        public IPrinterForm PrinterForm { set { Form = (PrinterForm)value; } }
        public DesignAreaMode DesignAreaMode { get; set; }
        public void SetFenceFromFitRange(bool fit) { FitRange = fit; }
        public bool PrintText { set { } }
        public bool PrintRaster { set { } }
        public bool PrintFill { set { } }
        public bool PrintLineWeights { set { } }
        public bool DgnStateStoreLevels { set { } }
        public bool DgnStateStoreReferences { set { } }
        public bool DgnStateStoreNamedViews { set { } }
        /// <summary>
        /// ViewIndex is fixed at 0 and ScaleMU at 1 in this stub, whereas the host reports the view
        /// and scale of the actual definition.
        /// </summary>
        public int ViewIndex { get { return 0; } }
        public double ScaleMU { get { return 1; } }
        public double ScalePU { get { return MmPerMaster; } }
        public bool IsFenceDefined { get { return FitRange; } }
        public DPoint2d FormTotalSize { get { return Form == null ? new DPoint2d() : Form.Page; } }
        public DPoint2d FormPrintableSize { get { return Form == null ? new DPoint2d() : Form.Printable; } }
        public bool IsFullSheet { set { } }
        public bool AutoCenter { set { } }
        public bool AutoPaperSize { set { } }
        public string FormName { set { } }

        internal ModelData Model
        {
            get
            {
                DgnPlatformNET.DgnFile file = Session.Instance.ActiveFile;
                if (file == null || !string.Equals(Path.GetFullPath(file.Path), Path.GetFullPath(FileName), StringComparison.Ordinal)) return null;
                return file.Data.Model(MasterModelName);
            }
        }

        public bool IsSheetDefined { get { ModelData m = Model; return m != null && m.Sheet != null && m.Sheet.Width > 0; } }
    }

    internal sealed class PrintSet : IPrintSet
    {
        private readonly List<IFolder> m_items = new List<IFolder>();
        private Printer m_printer;

        /// <summary>
        /// These three switches are ignored, so publishing always runs in this process. In the
        /// host, they choose a worker process and turn on message and query events.
        /// </summary>
        public bool UseWorkerMicroStation { set { } }
        public bool EnableUserMessageEvent { set { } }
        public bool EnableQueryPrintDefinitions { set { } }
        public List<IFolder> Items { get { return m_items; } }
        public void Close() { }

        public bool InitializeFromPrinter(IPrinter printer)
        {
            m_printer = printer as Printer;
            return m_printer != null && m_printer.FormList.Count > 0;
        }

        /// <summary>One definition for the file's active model, on the printer's first form.</summary>
        public IPrintDefinition[] CreatePrintDefinitions(FileSpec file, string[] modelNames)
        {
            // modelNames is ignored in this stub: it makes one definition, for the active model
            // only, on the printer's first form. The host makes definitions for the named models
            // of the given file.
            DgnPlatformNET.DgnFile active = Session.Instance.ActiveFile;
            if (active == null || m_printer == null) return new IPrintDefinition[0];
            return new IPrintDefinition[]
            {
                new CadPrintDefinition { FileName = file.Path, MasterModelName = active.Data.Model(active.ActiveModel).Name, Form = m_printer.FormList[0] }
            };
        }

        /// <summary>
        /// The folder's name is not kept by this stub, while the host creates a folder with that
        /// name in the print set.
        /// </summary>
        public IFolder CreateFolder(string name) { return new Folder(); }

        public bool Publish(PublishingParams publishing)
        {
            List<CadPrintDefinition> definitions = m_items.SelectMany(f => f.Items).OfType<CadPrintDefinition>().ToList();
            if (definitions.Count == 0 || publishing.OutputFspec == null) return false;
            var pages = new List<PdfPage>();
            foreach (CadPrintDefinition d in definitions)
            {
                ModelData model = d.Model;
                if (model == null || d.Form == null) return false;
                PdfPage page = PdfPage.Of(Session.Instance.ActiveFile.Data, model, d.Form);
                d.MmPerMaster = page.MmPerMaster;
                pages.Add(page);
            }
            try
            {
                PdfPage.Write(publishing.OutputFspec.Path, pages);
                Console.WriteLine("host: printed " + publishing.OutputFspec.Path);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("host: print failed: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>One PDF page: a content stream in points on a page of the given size.</summary>
    internal sealed class PdfPage
    {
        private const double PointsPerMm = 72 / 25.4;
        internal double WidthPt, HeightPt, MmPerMaster;
        internal readonly StringBuilder Content = new StringBuilder();

        private static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>The model drawn into the form's printable area, which starts at its offset from the page's corner.</summary>
        internal static PdfPage Of(FileData file, ModelData model, PrinterForm form)
        {
            DPoint2d pageMm = form.Page, areaMm = form.Printable;
            var page = new PdfPage { WidthPt = pageMm.X * PointsPerMm, HeightPt = pageMm.Y * PointsPerMm };
            double areaW = areaMm.X * PointsPerMm, areaH = areaMm.Y * PointsPerMm;
            List<ElementRecord> records = Scene.Placed(file, model, 1);
            // A sheet prints its area from its origin at full size; anything else is fitted with a margin.
            double scale, x0, y0;
            if (model.Sheet != null && model.Sheet.Width > 0 && model.Sheet.Height > 0)
            {
                double w = model.Sheet.Width * FileData.UorPerMaster, h = model.Sheet.Height * FileData.UorPerMaster;
                scale = Math.Min(areaW / w, areaH / h);
                x0 = model.Sheet.Origin.X * FileData.UorPerMaster;
                y0 = model.Sheet.Origin.Y * FileData.UorPerMaster;
            }
            else
            {
                var points = new List<DPoint3d>();
                foreach (ElementRecord r in records) r.Geometry.Extremes(points);
                DRange3d range = points.Count == 0 ? new DRange3d() : Vec.Range(points);
                double w = Math.Max(range.High.X - range.Low.X, 1e-9), h = Math.Max(range.High.Y - range.Low.Y, 1e-9);
                scale = 0.9 * Math.Min(areaW / w, areaH / h);
                x0 = (range.Low.X + range.High.X) / 2 - areaW / 2 / scale;
                y0 = (range.Low.Y + range.High.Y) / 2 - areaH / 2 / scale;
            }
            x0 -= form.Offset.X * PointsPerMm / scale;
            y0 -= form.Offset.Y * PointsPerMm / scale;
            page.MmPerMaster = scale / PointsPerMm * FileData.UorPerMaster;
            page.Content.Append("0 0 0 RG 0 0 0 rg 0.5 w 1 J 1 j\n");
            foreach (ElementRecord r in records)
            {
                var text = r.Geometry as TextShape;
                if (text != null)
                {
                    double size = Vec.Length(text.YAxis) * scale;
                    DVector3d dir = Vec.Unit(text.XAxis);
                    page.Content.Append("BT /F1 1 Tf " + N(dir.X * size) + " " + N(dir.Y * size) + " " + N(-dir.Y * size) + " " + N(dir.X * size) + " "
                        + N((text.Origin.X - x0) * scale) + " " + N((text.Origin.Y - y0) * scale) + " Tm ("
                        + text.Text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET\n");
                    continue;
                }
                var edges = new List<DPoint3d[]>();
                r.Geometry.Draw(edges, new List<DPoint3d[]>());
                foreach (DPoint3d[] edge in edges.Where(e => e.Length >= 2))
                {
                    for (int i = 0; i < edge.Length; i++)
                        page.Content.Append(N((edge[i].X - x0) * scale) + " " + N((edge[i].Y - y0) * scale) + (i == 0 ? " m " : " l "));
                    page.Content.Append("S\n");
                }
            }
            return page;
        }

        internal static void Write(string path, List<PdfPage> pages)
        {
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            for (int i = 0; i < pages.Count; i++)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(pages[i].WidthPt) + " " + N(pages[i].HeightPt) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                string content = pages[i].Content.ToString();
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
        }
    }
}
