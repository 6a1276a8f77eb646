/*
 * Plain stand-in for the CAD host: the design file, model, level, named view, named group and
 * attachment types of its API (Bentley.DgnPlatformNET) that the add-in calls, written from those
 * calls. Each works on the in-memory state of State.cs. Handles (models, elements, levels,
 * attachments, groups) are live: they read and change the stored state, and every change to a
 * stored object first marks an undo step through DgnFile.Touch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using CadHost;

namespace Bentley.DgnPlatformNET
{
    public enum StatusInt { Success = 0, Error = 32768 }
    public enum DgnModelType { Normal, Sheet, Drawing, DgnComponentDefinition }
    public enum DgnModelStatus { Success, InvalidModelName, DuplicateModelName }
    public enum DgnSaveReason { None, UserRequestedSave }
    public enum DgnFileFormatType { V8 }
    public enum TextStyleProperty { Height, Width }
    public enum StandardView { NotStandard, Top, Bottom, Left, Right, Front, Back, Iso, RightIso }
    public enum NamedViewStatus { Success, DuplicateName, InvalidName }
    public enum NamedGroupStatus { Success, DuplicateName, BadElement, NotFound }

    public struct ElementId
    {
        internal ulong Value;
        public ElementId(ref ulong value) { Value = value; }
        internal static ElementId Of(ulong value) { return new ElementId(ref value); }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    public struct LevelId
    {
        internal int Value;
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    public struct ModelId
    {
        internal int Value;
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    public sealed class DgnFile
    {
        internal FileData Data;
        internal string Path;
        internal int ActiveModel;
        internal int ActiveLevel = FileData.DefaultLevel;
        internal bool FenceDefined;
        internal readonly Dictionary<int, List<ulong>> Selection = new Dictionary<int, List<ulong>>();
        internal readonly Stack<byte[]> UndoSteps = new Stack<byte[]>();
        internal readonly Stack<byte[]> RedoSteps = new Stack<byte[]>();
        internal bool StepOpen;
        private FileLevelCache m_levels;

        internal DgnFile(string path, FileData data)
        {
            Path = path;
            Data = data;
            ActiveModel = data.Models[0].Id;
        }

        /// <summary>Reads a design; an empty or missing file is a new design.</summary>
        internal static DgnFile Open(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0) return new DgnFile(path, FileData.NewDesign());
            return new DgnFile(path, Serial.Read<FileData>(File.ReadAllBytes(path)));
        }

        /// <summary>Called before any change to the stored state (or after it, with the state before): the first change of a step snapshots the state for undo.</summary>
        internal void Touch(byte[] before = null)
        {
            if (StepOpen) return;
            UndoSteps.Push(before ?? Serial.Bytes(Data));
            RedoSteps.Clear();
            StepOpen = true;
        }

        /// <summary>Replaces the state by an undo or redo snapshot, pushing the current one on the other stack.</summary>
        internal bool Restore(Stack<byte[]> from, Stack<byte[]> to)
        {
            StepOpen = false;
            if (from.Count == 0) return false;
            to.Push(Serial.Bytes(Data));
            FileData restored = Serial.Read<FileData>(from.Pop());
            // Views are not part of an undo step.
            restored.Views = Data.Views;
            Data = restored;
            if (Data.Model(ActiveModel) == null) ActiveModel = Data.Models[0].Id;
            if (!Data.Levels.Any(l => l.Id == ActiveLevel)) ActiveLevel = FileData.DefaultLevel;
            m_levels = null;
            return true;
        }

        internal ulong NewId() { return Data.NextId++; }
        internal DgnModel Model(int id) { return Data.Model(id) == null ? null : new DgnModel(this, id); }
        internal DgnModel ModelByName(string name)
        {
            ModelData m = Data.Model(name);
            return m == null ? null : new DgnModel(this, m.Id);
        }

        public string GetFileName() { return Path; }

        /// <summary>
        /// The reason is ignored, and both this and DoSaveTo write the stub's own serialized state;
        /// DoSaveTo ignores the format, so the result is not a design file in the host's format, as
        /// the host would write.
        /// </summary>
        public StatusInt ProcessChanges(DgnSaveReason reason) { return DoSaveTo(Path, DgnFileFormatType.V8); }

        public StatusInt DoSaveTo(string path, DgnFileFormatType format)
        {
            try
            {
                File.WriteAllBytes(path, Serial.Bytes(Data));
                return StatusInt.Success;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("host: save failed: " + ex.Message);
                return StatusInt.Error;
            }
        }

        public FileLevelCache GetLevelCache() { return m_levels ?? (m_levels = new FileLevelCache(this)); }

        public IEnumerable<DgnModel> GetLoadedModelsCollection()
        {
            return Data.Models.Select(m => new DgnModel(this, m.Id)).ToList();
        }

        public DgnModel CreateNewModel(out DgnModelStatus status, string name, DgnModelType type, bool is3d, DgnModel seedModel)
        {
            if (string.IsNullOrWhiteSpace(name) || !name.All(ModelInfo.IsNameCharValid)) { status = DgnModelStatus.InvalidModelName; return null; }
            if (ModelByName(name) != null) { status = DgnModelStatus.DuplicateModelName; return null; }
            Touch();
            var data = new ModelData { Id = Data.NextModel++, Name = name, Type = type, Is3d = is3d };
            if (type == DgnModelType.Sheet) data.Sheet = new SheetData();
            Data.Models.Add(data);
            status = DgnModelStatus.Success;
            return new DgnModel(this, data.Id);
        }

        /// <summary>An unknown name gives an invalid id (-2).</summary>
        public ModelId FindModelIdByName(string name)
        {
            DgnModel model = ModelByName(name ?? "");
            return new ModelId { Value = model == null ? -2 : model.Id };
        }

        public DgnModel LoadRootModelById(out StatusInt status, ModelId modelId)
        {
            DgnModel model = Model(modelId.Value);
            status = model == null ? StatusInt.Error : StatusInt.Success;
            return model;
        }

        public NamedViewCollection GetNamedViews() { return new NamedViewCollection(this); }

        public DgnDocument GetDocument() { return new DgnDocument(Path); }
    }

    public sealed class DgnDocument
    {
        private readonly string m_path;
        internal DgnDocument(string path) { m_path = path; }
        public DgnDocumentMoniker GetMoniker() { return new DgnDocumentMoniker(m_path); }
    }

    public sealed class DgnDocumentMoniker
    {
        internal readonly string FileName;
        internal DgnDocumentMoniker(string fileName) { FileName = fileName; }
    }

    public sealed class DgnModel
    {
        internal readonly DgnFile File;
        internal readonly int Id;

        internal DgnModel(DgnFile file, int id) { File = file; Id = id; }

        internal ModelData Data
        {
            get
            {
                ModelData data = File.Data.Model(Id);
                if (data == null) throw new InvalidOperationException("model no longer exists");
                return data;
            }
        }

        public string ModelName { get { return Data.Name; } }
        public bool Is3d { get { return Data.Is3d; } }
        public bool IsReadOnly { get { return Data.ReadOnly; } }
        public void SetReadOnly(bool value) { Data.ReadOnly = value; }
        public ModelId GetModelId() { return new ModelId { Value = Id }; }
        public DgnFile GetDgnFile() { return File; }
        public ModelInfo GetModelInfo() { return new ModelInfo(Data); }

        public StatusInt SetModelInfo(ModelInfo info)
        {
            File.Touch();
            if (info.Sheet != null) Data.Sheet = Serial.Clone(info.Sheet.Data);
            return StatusInt.Success;
        }

        public Element FindElementById(ElementId id)
        {
            ElementRecord rec = Data.Elements.Find(e => e.Id == id.Value);
            return rec == null ? null : Element.Wrap(this, rec);
        }

        public IEnumerable<Element> GetElements()
        {
            return Data.Elements.Select(e => Element.Wrap(this, e)).ToList();
        }

        public DgnAttachment CreateDgnAttachment(DgnDocumentMoniker moniker, string modelName)
        {
            return new DgnAttachment(this, new AttachmentData { FileName = moniker.FileName, ModelName = modelName });
        }

        public IEnumerable<DgnAttachment> GetDgnAttachments()
        {
            return Data.Attachments.Select(a => new DgnAttachment(this, a)).ToList();
        }
    }

    /// <summary>A copy of a model's settings; SetModelInfo stores its sheet definition.</summary>
    public sealed class ModelInfo
    {
        internal readonly SheetDefinition Sheet;

        internal ModelInfo(ModelData model)
        {
            ModelType = model.Type;
            Is3d = model.Is3d;
            if (model.Sheet != null) Sheet = new SheetDefinition(Serial.Clone(model.Sheet));
        }

        public DgnModelType ModelType { get; private set; }
        public bool Is3d { get; private set; }
        /// <summary>
        /// Both unit ratios are fixed constants from FileData, the same for every model, while the
        /// host reads them from the model's own unit settings.
        /// </summary>
        public double UorPerMeter { get { return FileData.UorPerMeter; } }
        public double UorPerMaster { get { return FileData.UorPerMaster; } }
        /// <summary>
        /// Every model reports a master unit labelled "mm", whatever it holds, unlike the host,
        /// which returns the model's actual master unit.
        /// </summary>
        public UnitDefinition GetMasterUnit() { return new UnitDefinition("mm"); }
        public SheetDefinition GetSheetDefinition() { return Sheet; }

        public static bool IsNameCharValid(char c)
        {
            return !char.IsControl(c) && "\\/:*?\"<>|".IndexOf(c) < 0;
        }
    }

    public sealed class UnitDefinition
    {
        internal UnitDefinition(string label) { Label = label; }
        public string Label { get; private set; }
    }

    /// <summary>Sizes and margins are in master units.</summary>
    public sealed class SheetDefinition
    {
        internal readonly SheetData Data;
        internal SheetDefinition(SheetData data) { Data = data; }

        public bool IsEnabled { get { return Data.Enabled; } set { Data.Enabled = value; } }
        public string SheetName { get { return Data.Name; } set { Data.Name = value; } }
        public uint SheetNumber { get { return Data.Number; } set { Data.Number = value; } }
        public string FormName { get { return Data.Form; } set { Data.Form = value; } }
        public DPoint2d Origin { get { return Data.Origin; } set { Data.Origin = value; } }
        public double PlotScaleFactor { get { return Data.PlotScale; } set { Data.PlotScale = value; } }
        /// <summary>
        /// The border attachment id is discarded here, while the host stores it on the sheet
        /// definition.
        /// </summary>
        public ElementId BorderAttachmentId { set { } }
        public void SetSize(double width, double height) { Data.Width = width; Data.Height = height; }
        public void GetSize(out double width, out double height) { width = Data.Width; height = Data.Height; }
        /// <summary>
        /// Units set here are discarded, so the sheet keeps no unit definition, unlike the host's
        /// sheet definition, which stores them.
        /// </summary>
        public void SetUnits(UnitDefinition units) { }
        /// <summary>
        /// The margins are discarded, and SheetData has nothing to hold them, while the host keeps
        /// them on the sheet definition.
        /// </summary>
        public void SetMargins(double top, double left, double bottom, double right) { }
    }

    /// <summary>The file's levels. Created levels wait in the cache until Write stores them.</summary>
    public sealed class FileLevelCache
    {
        private readonly DgnFile m_file;
        private readonly List<LevelData> m_pending = new List<LevelData>();

        internal FileLevelCache(DgnFile file) { m_file = file; }

        public LevelHandle GetLevelByName(string name) { return GetLevelByName(name, false); }

        public LevelHandle GetLevelByName(string name, bool caseSensitive)
        {
            StringComparison cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            LevelData level = m_file.Data.Levels.Find(l => string.Equals(l.Name, name, cmp));
            return level == null ? null : new LevelHandle(m_file, level);
        }

        public IEnumerable<LevelHandle> GetHandles()
        {
            return m_file.Data.Levels.Select(l => new LevelHandle(m_file, l)).ToList();
        }

        public LevelHandle CreateLevel(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || GetLevelByName(name) != null || m_pending.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                return null;
            int id = Math.Max(m_file.Data.Levels.Max(l => l.Id), m_pending.Count == 0 ? 0 : m_pending.Max(l => l.Id)) + 1;
            var level = new LevelData { Id = id, Name = name };
            m_pending.Add(level);
            return new LevelHandle(m_file, level);
        }

        public StatusInt Write()
        {
            if (m_pending.Count == 0) return StatusInt.Success;
            m_file.Touch();
            m_file.Data.Levels.AddRange(m_pending);
            m_pending.Clear();
            return StatusInt.Success;
        }
    }

    public sealed class LevelHandle
    {
        private readonly DgnFile m_file;
        internal readonly LevelData Data;

        internal LevelHandle(DgnFile file, LevelData data) { m_file = file; Data = data; }

        private void Change()
        {
            if (m_file.Data.Levels.Contains(Data)) m_file.Touch();
        }

        public string Name { get { return Data.Name; } }
        public LevelId LevelId { get { return new LevelId { Value = Data.Id }; } }
        // The stand-in has no way to hide, freeze or lock a level.
        public bool Display { get { return true; } }
        public bool Frozen { get { return false; } }
        public bool ReadOnly { get { return false; } }
        public uint ByLevelWeight { get { return Data.Weight; } set { Change(); Data.Weight = value; } }
        public LevelDefinitionColor GetByLevelColor() { return new LevelDefinitionColor(Data.Color, m_file); }
        public void SetByLevelColor(LevelDefinitionColor color) { Change(); Data.Color = color.Color; }
    }

    public sealed class LevelDefinitionColor
    {
        /// <summary>
        /// The file argument is ignored; only the raw color value is kept, with no lookup in the
        /// file's color table as the host can do.
        /// </summary>
        public LevelDefinitionColor(uint color, DgnFile file) { Color = color; }
        public uint Color { get; private set; }
    }

    public sealed class DgnTextStyle
    {
        internal double Height, Width;
        /// <summary>
        /// The name and file are ignored, so the style is not looked up or stored in the file as in
        /// the host; only height and width are kept, and SetProperty treats any property other than
        /// Height as Width.
        /// </summary>
        public DgnTextStyle(string name, DgnFile file) { }
        public void SetProperty(TextStyleProperty property, double value)
        {
            if (property == TextStyleProperty.Height) Height = value; else Width = value;
        }
    }

    public sealed class TextBlockProperties
    {
        internal readonly DgnTextStyle Style;
        public TextBlockProperties(DgnTextStyle style, DgnModel model) { Style = style; }
    }

    public sealed class ParagraphProperties
    {
        /// <summary>
        /// Paragraph and run properties keep nothing in this stub, so TextBlock uses only the style
        /// passed through TextBlockProperties.
        /// </summary>
        public ParagraphProperties(DgnTextStyle style, DgnModel model) { }
    }

    public sealed class RunProperties
    {
        public RunProperties(DgnTextStyle style, DgnModel model) { }
    }

    public sealed class TextBlock
    {
        internal readonly DgnModel Model;
        internal readonly DgnTextStyle Style;
        internal DPoint3d Origin;
        internal string Text = "";

        public TextBlock(TextBlockProperties properties, ParagraphProperties paragraph, RunProperties run, DgnModel model)
        {
            Model = model;
            Style = properties.Style;
        }
        public void SetUserOrigin(DPoint3d origin) { Origin = origin; }
        public void AppendText(string text) { Text += text; }
    }

    public sealed class TransformInfo
    {
        internal readonly DTransform3d Transform;
        public TransformInfo(DTransform3d transform) { Transform = transform; }
    }

    public sealed class ElementPropertiesSetter
    {
        private uint? m_color, m_weight;
        private LevelId? m_level;

        public void SetColor(uint color) { m_color = color; }
        public void SetWeight(uint weight) { m_weight = weight; }
        public void SetLevel(LevelId level) { m_level = level; }
        /// <summary>
        /// Transparency is discarded and never reaches the element record, unlike the host, where
        /// Apply sets it.
        /// </summary>
        public void SetTransparency(double transparency) { }

        public bool Apply(Element element)
        {
            element.Detach();
            ElementRecord rec = element.Record;
            if (m_color.HasValue) rec.Color = m_color.Value;
            if (m_weight.HasValue) rec.Weight = m_weight.Value;
            if (m_level.HasValue) rec.Level = m_level.Value.Value;
            return true;
        }
    }

    /// <summary>Copies elements into a destination model: the copy is added there and returned.</summary>
    public sealed class ElementCopyContext : IDisposable
    {
        private readonly DgnModel m_destination;
        public ElementCopyContext(DgnModel destination) { m_destination = destination; }

        public Element DoCopy(Element source)
        {
            ElementRecord copy = Serial.Clone(source.Record);
            copy.Id = 0;
            Element element = Element.Wrap(m_destination, copy);
            return element.AddToModel() == StatusInt.Success ? element : null;
        }

        public void Dispose() { }
    }

    public sealed class ElementAgenda
    {
        internal readonly List<Element> Elements = new List<Element>();
        public void Insert(Element element, bool atHead)
        {
            if (atHead) Elements.Insert(0, element); else Elements.Add(element);
        }
    }

    public static class DraftingElementSchema
    {
        public static Element ToElement(DgnModel model, SolidPrimitive solid, Element template)
        {
            var rec = Element.NewRecord(model, ElementKind.Solid, template);
            rec.Geometry = Serial.Clone(solid.Shape);
            rec.SolidType = solid.PrimitiveType;
            return Element.Wrap(model, rec);
        }
    }

    /// <summary>The settings of one view, read from a viewport or a named view.</summary>
    public sealed class ViewInformation
    {
        internal readonly ViewData Data;
        internal ViewInformation(ViewData data) { Data = Serial.Clone(data); }
        public DPoint3d Origin { get { return Data.Origin; } }
        public DPoint3d Delta { get { return Data.Delta; } }
        public ModelId RootModelId { get { return new ModelId { Value = Data.RootModel }; } }
    }

    public sealed class NamedView
    {
        private readonly DgnFile m_file;
        internal readonly NamedViewData Data;

        public NamedView(DgnFile file, string name) : this(file, new NamedViewData { Name = name }) { }
        internal NamedView(DgnFile file, NamedViewData data) { m_file = file; Data = data; }

        public string Name { get { return Data.Name; } }
        public string Description { get { return Data.Description; } }
        public ElementId GetElementId() { return ElementId.Of(Data.Id); }
        public ViewInformation GetViewInfo() { return Data.View == null ? null : new ViewInformation(Data.View); }
        public void SetViewInfo(ViewInformation info) { Data.View = Serial.Clone(info.Data); }

        public NamedViewStatus WriteToFile()
        {
            if (string.IsNullOrWhiteSpace(Data.Name)) return NamedViewStatus.InvalidName;
            if (m_file.Data.NamedViews.Contains(Data)) return NamedViewStatus.Success;
            if (m_file.GetNamedViews().FindByName(Data.Name, true) != null) return NamedViewStatus.DuplicateName;
            m_file.Touch();
            Data.Id = m_file.NewId();
            m_file.Data.NamedViews.Add(Data);
            return NamedViewStatus.Success;
        }
    }

    public sealed class NamedViewCollection : IEnumerable<NamedView>
    {
        private readonly DgnFile m_file;
        internal NamedViewCollection(DgnFile file) { m_file = file; }

        public NamedView FindByName(string name, bool caseSensitive)
        {
            StringComparison cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            NamedViewData data = m_file.Data.NamedViews.Find(v => string.Equals(v.Name, name, cmp));
            return data == null ? null : new NamedView(m_file, data);
        }

        public IEnumerator<NamedView> GetEnumerator()
        {
            return m_file.Data.NamedViews.Select(v => new NamedView(m_file, v)).ToList().GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class NamedGroupFlags { }
    public sealed class NamedGroupMemberFlags { }

    /// <summary>A named set of element ids in one model.</summary>
    public sealed class NamedGroup
    {
        private readonly DgnModel m_model;
        private readonly NamedGroupData m_data;

        public NamedGroup(string name, string description, NamedGroupFlags flags, DgnModel model)
            : this(model, new NamedGroupData { Name = name }) { }
        internal NamedGroup(DgnModel model, NamedGroupData data) { m_model = model; m_data = data; }

        private bool Stored { get { return m_model.Data.Groups.Contains(m_data); } }
        private void Change() { if (Stored) m_model.File.Touch(); }

        public NamedGroupStatus AddMember(ElementId id, DgnModel model, NamedGroupMemberFlags flags)
        {
            if (model.FindElementById(id) == null) return NamedGroupStatus.BadElement;
            Change();
            if (!m_data.Members.Contains(id.Value)) m_data.Members.Add(id.Value);
            return NamedGroupStatus.Success;
        }

        public NamedGroupStatus RemoveAllMembers()
        {
            Change();
            m_data.Members.Clear();
            return NamedGroupStatus.Success;
        }

        public NamedGroupStatus WriteToFile(bool updateExisting)
        {
            if (Stored) return NamedGroupStatus.Success;
            if (new NamedGroupCollection(m_model).FindByName(m_data.Name) != null) return NamedGroupStatus.DuplicateName;
            m_model.File.Touch();
            m_model.Data.Groups.Add(m_data);
            return NamedGroupStatus.Success;
        }

        public NamedGroupStatus DeleteFromFile()
        {
            if (!Stored) return NamedGroupStatus.NotFound;
            m_model.File.Touch();
            m_model.Data.Groups.Remove(m_data);
            return NamedGroupStatus.Success;
        }
    }

    public sealed class NamedGroupCollection
    {
        private readonly DgnModel m_model;
        public NamedGroupCollection(DgnModel model) { m_model = model; }

        public NamedGroup FindByName(string name)
        {
            NamedGroupData data = m_model.Data.Groups.Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            return data == null ? null : new NamedGroup(m_model, data);
        }
    }

    public sealed class ApplyViewClipOptions
    {
        internal bool ClipBoundary;
        public void SetClipBoundary(bool value) { ClipBoundary = value; }
        /// <summary>
        /// Front and back clipping is ignored here; only the boundary clip flag reaches the
        /// attachment through ApplyNamedView.
        /// </summary>
        public void SetApplyFrontBackClip(bool value) { }
    }

    /// <summary>
    /// A model of the same file shown in another model at an origin and scale. As in the host, a
    /// change to a written attachment alters the handle's own copy until Rewrite writes it back.
    /// </summary>
    public sealed class DgnAttachment
    {
        private readonly DgnModel m_parent;
        internal AttachmentData Data;

        internal DgnAttachment(DgnModel parent, AttachmentData data) { m_parent = parent; Data = data; }

        private int StoredIndex { get { return Data.Id == 0 ? -1 : m_parent.Data.Attachments.FindIndex(a => a.Id == Data.Id); } }
        private bool Stored { get { return StoredIndex >= 0; } }
        private void Change() { if (Stored) Data = Serial.Clone(Data); }

        public StatusInt ApplyNamedView(string name, double scale, double unused, ApplyViewClipOptions options, bool unused2, StandardView standard)
        {
            NamedView view = m_parent.File.GetNamedViews().FindByName(name, true);
            if (view == null || view.Data.View == null) return StatusInt.Error;
            Change();
            Data.NamedView = name;
            Data.Rotation = view.Data.View.Rotation;
            Data.RefOrigin = ViewCenter(view.Data.View);
            Data.Clipped = options != null && options.ClipBoundary;
            Data.StoredScale = scale;
            return StatusInt.Success;
        }

        public StatusInt ApplyStandardView(StandardView view, double scale, double unused)
        {
            Change();
            Data.NamedView = null;
            Data.Rotation = CadHost.Views.Rotation(view);
            Data.RefOrigin = new DPoint3d();
            Data.StoredScale = scale;
            return StatusInt.Success;
        }

        /// <summary>The world point at the middle of a view.</summary>
        internal static DPoint3d ViewCenter(ViewData view)
        {
            DVector3d half = view.Rotation.Transposed().Apply(Vec.Scale(new DVector3d(view.Delta.X, view.Delta.Y, view.Delta.Z), 0.5));
            return Vec.Plus(view.Origin, half);
        }

        /// <summary>
        /// The level is discarded, so an attachment has no level in this stub, unlike the host.
        /// </summary>
        public LevelId DgnAttachmentLevel { set { } }
        public int NestDepth { get { return Data.NestDepth; } set { Change(); Data.NestDepth = value; } }
        /// <summary>
        /// Locate and snap locks are ignored here and not stored, while the host keeps them on the
        /// attachment.
        /// </summary>
        public void SetLocateLock(bool value) { }
        public void SetSnapLock(bool value) { }
        public void SetIsDisplayed(bool value, bool unused, bool unused2) { Change(); Data.Displayed = value; }

        public StatusInt WriteToModel(bool unused)
        {
            if (Stored) return StatusInt.Success;
            ModelData parent = m_parent.Data;
            m_parent.File.Touch();
            Data.Id = m_parent.File.NewId();
            string name = Data.ModelName;
            for (int n = 2; parent.Attachments.Any(a => a.LogicalName == name); n++) name = Data.ModelName + "-" + n;
            Data.LogicalName = name;
            parent.Attachments.Add(Data);
            return StatusInt.Success;
        }

        public StatusInt Rewrite(bool unused, bool unused2)
        {
            int index = StoredIndex;
            if (index < 0) return StatusInt.Error;
            if (m_parent.Data.Attachments[index] != Data)
            {
                m_parent.File.Touch();
                m_parent.Data.Attachments[index] = Serial.Clone(Data);
            }
            return StatusInt.Success;
        }
        public DgnModel GetDgnModel() { return m_parent.File.ModelByName(Data.ModelName); }
        public ElementId GetElementId() { return ElementId.Of(Data.Id); }
        public void SetMasterOrigin(DPoint3d origin) { Change(); Data.MasterOrigin = origin; }
        public void GetMasterOrigin(ref DPoint3d origin) { origin = Data.MasterOrigin; }
        public DPoint3d GetRefOrigin() { return Data.RefOrigin; }
        public string LogicalName { get { return Data.LogicalName; } }
        public double StoredScale { get { return Data.StoredScale; } set { Change(); Data.StoredScale = value; } }
        /// <summary>
        /// The display scale is always the stored scale, with no further derivation as the host may
        /// apply.
        /// </summary>
        public double DisplayScale { get { return Data.StoredScale; } }
        public string AttachFileName { get { return Data.FileName; } }
        public string AttachModelName { get { return Data.ModelName; } }
        public DgnModelType ModelType { get { DgnModel m = GetDgnModel(); return m == null ? DgnModelType.Normal : m.Data.Type; } }
        public bool IsDisplayed { get { return Data.Displayed; } }
        public bool IsClipped { get { return Data.Clipped; } }
        /// <summary>
        /// Always false, since the stub never checks for the attached file, while the host reports
        /// a file it could not find.
        /// </summary>
        public bool IsMissingFile { get { return false; } }
        public bool IsMissingModel { get { return GetDgnModel() == null; } }
        /// <summary>
        /// Always false: the stub has no access rights, unlike the host, which reports an
        /// attachment whose rights are not granted.
        /// </summary>
        public bool IsRightNotGranted { get { return false; } }
        public bool SynchWithNamedView { get { return Data.NamedView != null; } }
    }
}
