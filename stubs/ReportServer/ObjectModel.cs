/*
 * STAND-IN for the report server's report object model, which no registry serves: the renderer
 * compiles against it and a host (the example, the tests) fills it in place of the server. Plain
 * settable objects with only the members the renderer calls; what is computation is done for
 * real: sizes convert between their units, colours are written as the text the report gave, and
 * chart, gauge and map images are the bytes the host gave (the server's own renderer draws them).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.ReportingServices.OnDemandReportRendering
{
    #region Enums
    public enum PageBreakLocation { None, Start, End, StartAndEnd, Between }
    public enum BorderStyles { Default, None, Dotted, Dashed, Solid, Double, DashDot, DashDotDot, Groove, Ridge, Inset, WindowInset, Outset }
    public enum BackgroundRepeatTypes { Default, Repeat, RepeatX, RepeatY, Fit, Clip }
    public enum Calendars { Default, Gregorian, GregorianArabic, GregorianMiddleEastFrench, GregorianTransliteratedEnglish, GregorianTransliteratedFrench, GregorianUSEnglish, Hebrew, Hijri, Japanese, Korean, Julian, Taiwan, ThaiBuddhist }
    public enum Directions { Default, LTR, RTL }
    public enum FontStyles { Default, Normal, Italic }
    public enum FontWeights { Default, Normal, Thin, ExtraLight, Light, Medium, SemiBold, Bold, ExtraBold, Heavy }
    public enum ListStyle { None, Numbered, Bulleted }
    public enum MarkupType { None, HTML }
    public enum TextAlignments { Default, General, Left, Center, Right }
    public enum TextDecorations { Default, None, Underline, Overline, LineThrough }
    public enum UnicodeBiDiTypes { Default, Normal, Embed, BiDiOverride }
    public enum VerticalAlignments { Default, Top, Middle, Bottom }
    public enum WritingModes { Default, Horizontal, Vertical, Rotate270 }
    public enum SortOptions { None, Ascending, Descending }
    public enum StyleAttributeNames
    {
        BackgroundColor, Color, FontStyle, FontFamily, FontSize, FontWeight, Format, TextDecoration,
        TextAlign, VerticalAlign, PaddingLeft, PaddingRight, PaddingTop, PaddingBottom, LineHeight, Direction, WritingMode,
        Language, UnicodeBiDi, Calendar, NumeralLanguage, NumeralVariant
    }
    #endregion

    #region Sizes and colours
    /// <summary>A size as the report writes it: a number and a unit (in, cm, mm, pt, pc).</summary>
    public class ReportSize
    {
        static readonly Dictionary<string, double> millimetersPerUnit = new Dictionary<string, double>
        {
            { "in", 25.4 }, { "cm", 10 }, { "mm", 1 }, { "pt", 25.4 / 72 }, { "pc", 25.4 / 6 }
        };
        readonly string text;
        readonly double millimeters;

        public ReportSize(string size)
        {
            Match m = Regex.Match(size.Trim(), @"^([-+]?[0-9]*\.?[0-9]+)\s*(in|cm|mm|pt|pc)$");
            if (!m.Success)
                throw new ArgumentException("Invalid size: " + size);
            text = size.Trim();
            millimeters = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * millimetersPerUnit[m.Groups[2].Value];
        }

        public static ReportSize FromMillimeters(double millimeters)
        {
            return new ReportSize(millimeters.ToString("0.#####", CultureInfo.InvariantCulture) + "mm");
        }

        public double ToMillimeters() { return millimeters; }
        public double ToPoints() { return millimeters * 72 / 25.4; }
        public override string ToString() { return text; }
    }

    /// <summary>A colour as the report gives it: a name such as Red or a code such as #FF0000.</summary>
    public class ReportColor
    {
        readonly string color;
        public ReportColor(string color) { this.color = color; }
        public override string ToString() { return color; }
    }
    #endregion

    #region Properties
    public abstract class ReportProperty
    {
        public bool IsExpression { get; set; }
        public string ExpressionString { get; set; }
    }
    public class ReportStringProperty : ReportProperty { public string Value { get; set; } }
    public class ReportSizeProperty : ReportProperty { public ReportSize Value { get; set; } }
    public class ReportColorProperty : ReportProperty { public ReportColor Value { get; set; } }
    public class ReportIntProperty : ReportProperty { public int Value { get; set; } }
    public class ReportBoolProperty : ReportProperty { public bool Value { get; set; } }
    public class ReportVariantProperty : ReportProperty { public object Value { get; set; } }
    public class ReportEnumProperty<T> : ReportProperty { public T Value { get; set; } }
    #endregion

    #region Styles
    public class Border
    {
        public ReportColorProperty Color { get; set; }
        public ReportEnumProperty<BorderStyles> Style { get; set; }
        public ReportSizeProperty Width { get; set; }
        public BorderInstance Instance { get; set; }
    }
    public class BorderInstance
    {
        public ReportColor Color { get; set; }
        public BorderStyles Style { get; set; }
        public ReportSize Width { get; set; }
    }
    public class BackgroundImage { public BackgroundImageInstance Instance { get; set; } }
    public class BackgroundImageInstance
    {
        public byte[] ImageData { get; set; }
        public string MIMEType { get; set; }
        public BackgroundRepeatTypes BackgroundRepeat { get; set; }
    }

    /// <summary>A report item's style definition; the indexer reads a property by its name.</summary>
    public class Style
    {
        /// <summary>The common border: black, none and 1pt unless the report says otherwise.</summary>
        public Border Border { get; set; } = new Border
        {
            Color = new ReportColorProperty { Value = new ReportColor("Black") },
            Style = new ReportEnumProperty<BorderStyles> { Value = BorderStyles.None },
            Width = new ReportSizeProperty { Value = new ReportSize("1pt") }
        };
        public Border TopBorder { get; set; } = new Border();
        public Border BottomBorder { get; set; } = new Border();
        public Border LeftBorder { get; set; } = new Border();
        public Border RightBorder { get; set; } = new Border();
        public BackgroundImage BackgroundImage { get; set; }
        public ReportColorProperty BackgroundColor { get; set; }
        public ReportColorProperty Color { get; set; }
        public ReportEnumProperty<FontStyles> FontStyle { get; set; }
        public ReportStringProperty FontFamily { get; set; }
        public ReportSizeProperty FontSize { get; set; }
        public ReportEnumProperty<FontWeights> FontWeight { get; set; }
        public ReportStringProperty Format { get; set; }
        public ReportEnumProperty<TextDecorations> TextDecoration { get; set; }
        public ReportEnumProperty<TextAlignments> TextAlign { get; set; }
        public ReportEnumProperty<VerticalAlignments> VerticalAlign { get; set; }
        public ReportSizeProperty PaddingLeft { get; set; }
        public ReportSizeProperty PaddingRight { get; set; }
        public ReportSizeProperty PaddingTop { get; set; }
        public ReportSizeProperty PaddingBottom { get; set; }
        public ReportSizeProperty LineHeight { get; set; }
        public ReportEnumProperty<Directions> Direction { get; set; }
        public ReportEnumProperty<WritingModes> WritingMode { get; set; } = new ReportEnumProperty<WritingModes>();
        public ReportStringProperty Language { get; set; }
        public ReportEnumProperty<UnicodeBiDiTypes> UnicodeBiDi { get; set; }
        public ReportEnumProperty<Calendars> Calendar { get; set; }
        public ReportStringProperty NumeralLanguage { get; set; }
        public ReportIntProperty NumeralVariant { get; set; }

        public object this[StyleAttributeNames name] { get { return GetType().GetProperty(name.ToString()).GetValue(this, null); } }
    }

    /// <summary>Style values evaluated for one instance; StyleAttributes names those set.</summary>
    public class StyleBaseInstance
    {
        public List<StyleAttributeNames> StyleAttributes
        {
            get
            {
                List<StyleAttributeNames> set = new List<StyleAttributeNames>();
                foreach (StyleAttributeNames name in Enum.GetValues(typeof(StyleAttributeNames)))
                    if (this[name] != null) set.Add(name);
                return set;
            }
        }

        public object this[StyleAttributeNames name] { get { return GetType().GetProperty(name.ToString()).GetValue(this, null); } }

        public ReportColor BackgroundColor { get; set; }
        public ReportColor Color { get; set; }
        public FontStyles? FontStyle { get; set; }
        public string FontFamily { get; set; }
        public ReportSize FontSize { get; set; }
        public FontWeights? FontWeight { get; set; }
        public string Format { get; set; }
        public TextDecorations? TextDecoration { get; set; }
        public TextAlignments TextAlign { get; set; }
        public VerticalAlignments? VerticalAlign { get; set; }
        public ReportSize PaddingLeft { get; set; }
        public ReportSize PaddingRight { get; set; }
        public ReportSize PaddingTop { get; set; }
        public ReportSize PaddingBottom { get; set; }
        public ReportSize LineHeight { get; set; }
        public Directions? Direction { get; set; }
        public WritingModes? WritingMode { get; set; }
        public string Language { get; set; }
        public UnicodeBiDiTypes? UnicodeBiDi { get; set; }
        public Calendars? Calendar { get; set; }
        public string NumeralLanguage { get; set; }
        public int? NumeralVariant { get; set; }
    }
    public class StyleInstance : StyleBaseInstance { }
    #endregion

    #region Report, page and sections
    public class Report
    {
        public string Name { get; set; }
        public Page Page { get; set; }
        public Body Body { get; set; }
        public int AutoRefresh { get; set; }
        public int PageNumber { get; private set; }
        public int TotalPages { get; private set; }

        /// <summary>Where the server serves the report's streams; the host sets it.</summary>
        public string StreamUrl { get; set; } = "";

        /// <summary>
        /// This stub ignores useSessionId and returns StreamUrl with the stream name appended, so
        /// the host decides the whole address. The server's version builds the stream URL itself
        /// from its own request context.
        /// </summary>
        public string GetStreamUrl(bool useSessionId, string streamName) { return StreamUrl + streamName; }

        public void SetPage(int pageNumber, int totalPages)
        {
            PageNumber = pageNumber;
            TotalPages = totalPages;
        }
    }
    public class Page
    {
        public ReportSize PageWidth { get; set; }
        public ReportSize PageHeight { get; set; }
        public ReportSize InteractiveWidth { get; set; }
        public ReportSize InteractiveHeight { get; set; }
        public ReportSize TopMargin { get; set; }
        public ReportSize BottomMargin { get; set; }
        public ReportSize LeftMargin { get; set; }
        public ReportSize RightMargin { get; set; }
        public PageSection PageHeader { get; set; }
        public PageSection PageFooter { get; set; }
        public Style Style { get; set; } = new Style();
    }
    public class PageSection
    {
        public ReportSize Height { get; set; }
        public bool PrintOnFirstPage { get; set; }
        public bool PrintOnLastPage { get; set; }
        public ReportItemCollection ReportItemCollection { get; set; } = new ReportItemCollection();
        public Style Style { get; set; } = new Style();
    }
    public class Body
    {
        public ReportSize Height { get; set; }
        public ReportItemCollection ReportItemCollection { get; set; } = new ReportItemCollection();
        public Style Style { get; set; } = new Style();
    }
    public class ReportItemCollection : List<ReportItem> { }
    public class PageBreak { public PageBreakLocation BreakLocation { get; set; } }
    #endregion

    #region Report items
    public class Visibility { public ReportBoolProperty Hidden { get; set; } = new ReportBoolProperty(); }
    public class VisibilityInstance { public bool CurrentlyHidden { get; set; } }

    public abstract class ReportItem
    {
        public string Name { get; set; }
        public ReportSize Top { get; set; }
        public ReportSize Left { get; set; }
        public ReportSize Width { get; set; }
        public ReportSize Height { get; set; }
        public int ZIndex { get; set; }
        public Style Style { get; set; } = new Style();
        public Visibility Visibility { get; set; }
        public ReportStringProperty ToolTip { get; set; } = new ReportStringProperty();
        public ReportStringProperty DocumentMapLabel { get; set; } = new ReportStringProperty();
        public ReportItemInstance Instance { get; set; }
    }
    public class ReportItemInstance
    {
        public VisibilityInstance Visibility { get; set; }
        public string ToolTip { get; set; }
        public string DocumentMapLabel { get; set; }
        public StyleInstance Style { get; set; } = new StyleInstance();
    }

    public class Line : ReportItem { public bool Slant { get; set; } }
    public class LineInstance : ReportItemInstance { }

    public class Rectangle : ReportItem
    {
        public ReportItemCollection ReportItemCollection { get; set; } = new ReportItemCollection();
        public PageBreak PageBreak { get; set; }
    }
    public class RectangleInstance : ReportItemInstance { }

    public class SubReport : ReportItem
    {
        public Report Report { get; set; }
        public string ReportName { get; set; }
        public ReportStringProperty NoRowsMessage { get; set; }
    }
    public class SubReportInstance : ReportItemInstance
    {
        public bool ProcessedWithError { get; set; }
        public int ErrorCode { get; set; }
    }

    public abstract class DataRegion : ReportItem { public PageBreak PageBreak { get; set; } }
    #endregion

    #region Images: a picture, or what the server's renderer draws
    public class Image : ReportItem
    {
        public enum Sizings { AutoSize, Fit, FitProportional, Clip }
        public Sizings Sizing { get; set; }
    }
    public class ImageInstance : ReportItemInstance
    {
        public byte[] ImageData { get; set; }
        public string MIMEType { get; set; }
    }

    /// <summary>Chart, gauge and map instances hand back the image the host gave them.</summary>
    public class DrawnItemInstance : ReportItemInstance
    {
        public byte[] ImageData { get; set; }
        public Stream GetImage() { return ImageData == null ? null : new MemoryStream(ImageData); }
    }
    public class Chart : DataRegion { }
    public class ChartInstance : DrawnItemInstance { }
    public class GaugePanel : DataRegion { }
    public class GaugePanelInstance : DrawnItemInstance { }
    public class Map : ReportItem { }
    public class MapInstance : DrawnItemInstance { }
    #endregion

    #region Text
    public class TextBox : ReportItem
    {
        public List<Paragraph> Paragraphs { get; set; } = new List<Paragraph>();
        public bool IsSimple { get; set; }
        public TypeCode SharedTypeCode { get; set; } = TypeCode.String;
        public bool CanGrow { get; set; }
        public bool CanShrink { get; set; }
        public bool CanSort { get; set; }
        public bool HideDuplicates { get; set; }
        public ActionInfo ActionInfo { get; set; }
        public new TextBoxInstance Instance { get { return (TextBoxInstance)base.Instance; } set { base.Instance = value; } }
    }
    public class TextBoxInstance : ReportItemInstance
    {
        public string Value { get; set; }
        public TypeCode TypeCode { get; set; } = TypeCode.String;
        public bool Duplicate { get; set; }
        public bool IsToggleParent { get; set; }
        public bool ToggleState { get; set; }
        public SortOptions SortState { get; set; }
        public string UniqueName { get; set; }
        public ParagraphInstanceCollection ParagraphInstances { get; set; } = new ParagraphInstanceCollection();
        public bool OnCurrentPage { get; private set; }
        public bool RegisteredAsToggleSender { get; private set; }

        /// <summary>
        /// In this stub, AddToCurrentPage and RegisterToggleSender only record that they were
        /// called, in OnCurrentPage and RegisteredAsToggleSender, so a host or test can check them.
        /// On the server, AddToCurrentPage makes the value available to page header and footer
        /// expressions, and RegisterToggleSender sets the text box up as the sender of a visibility
        /// toggle.
        /// </summary>
        public void AddToCurrentPage() { OnCurrentPage = true; }
        public void RegisterToggleSender() { RegisteredAsToggleSender = true; }
    }
    public class Paragraph
    {
        public List<TextRun> TextRuns { get; set; } = new List<TextRun>();
        public Style Style { get; set; } = new Style();
        public ParagraphInstance Instance { get; set; } = new ParagraphInstance();
    }
    public class ParagraphInstance
    {
        public StyleInstance Style { get; set; } = new StyleInstance();
        public ReportSize LeftIndent { get; set; }
        public ReportSize RightIndent { get; set; }
        public ReportSize SpaceBefore { get; set; }
        public ReportSize SpaceAfter { get; set; }
        public List<TextRunInstance> TextRunInstances { get; set; } = new List<TextRunInstance>();
    }
    public class ParagraphInstanceCollection : List<ParagraphInstance> { }
    public class TextRun
    {
        public ReportStringProperty Value { get; set; }
        public Style Style { get; set; } = new Style();
        public TextRunInstance Instance { get; set; } = new TextRunInstance();
    }
    public class TextRunInstance
    {
        public string Value { get; set; }
        public StyleInstance Style { get; set; } = new StyleInstance();
    }
    #endregion

    #region Actions
    public class ActionInfo { public List<Action> Actions { get; set; } = new List<Action>(); }
    public class Action
    {
        public ReportStringProperty Hyperlink { get; set; }
        public ActionDrillthrough Drillthrough { get; set; }
    }
    public class ActionDrillthrough
    {
        public ParameterCollection Parameters { get; set; }
        public ActionDrillthroughInstance Instance { get; set; }
    }
    public class ActionDrillthroughInstance { public string DrillthroughUrl { get; set; } }
    public class ParameterCollection : List<Parameter> { }
    public class Parameter
    {
        public string Name { get; set; }
        public ReportVariantProperty Value { get; set; }
        public ParameterInstance Instance { get; set; }
    }
    public class ParameterInstance { public object Value { get; set; } }
    #endregion

    /// <summary>What the server calls to render a report.</summary>
    public interface IRenderingExtension : Microsoft.ReportingServices.Interfaces.IExtension
    {
        bool Render(Report report, System.Collections.Specialized.NameValueCollection reportServerParameters, System.Collections.Specialized.NameValueCollection deviceInfo,
            System.Collections.Specialized.NameValueCollection clientCapabilities, ref System.Collections.Hashtable renderProperties, Microsoft.ReportingServices.Interfaces.CreateAndRegisterStream createAndRegisterStream);
        bool RenderStream(string streamName, Report report, System.Collections.Specialized.NameValueCollection reportServerParameters, System.Collections.Specialized.NameValueCollection deviceInfo,
            System.Collections.Specialized.NameValueCollection clientCapabilities, ref System.Collections.Hashtable renderProperties, Microsoft.ReportingServices.Interfaces.CreateAndRegisterStream createAndRegisterStream);
        void GetRenderingResource(Microsoft.ReportingServices.Interfaces.CreateAndRegisterStream createAndRegisterStreamCallback, System.Collections.Specialized.NameValueCollection deviceInfo);
    }
}

namespace Microsoft.ReportingServices.Interfaces
{
    public enum StreamOper { Create, CreateAndRegister, CreateForPersistedStreams, CreateOnly }

    public delegate Stream CreateAndRegisterStream(string name, string extension, System.Text.Encoding encoding, string mimeType, bool willSeek, StreamOper operation);

    public interface IExtension
    {
        string LocalizedName { get; }
        void SetConfiguration(string configuration);
    }
}

namespace Microsoft.ReportingServices.OnDemandReportRendering
{
    #region Tablix: tables, matrices and lists
    public class Tablix : DataRegion
    {
        public TablixCorner Corner { get; set; }
        public TablixHierarchy ColumnHierarchy { get; set; } = new TablixHierarchy();
        public TablixHierarchy RowHierarchy { get; set; } = new TablixHierarchy();
        public TablixBody Body { get; set; } = new TablixBody();
        public ReportStringProperty NoRowsMessage { get; set; }
    }
    public class TablixInstance : ReportItemInstance { }
    public class TablixCorner { public List<List<TablixCornerCell>> RowCollection { get; set; } = new List<List<TablixCornerCell>>(); }
    public class TablixCornerCell { public CellContents CellContents { get; set; } }
    public class TablixBody
    {
        public List<TablixColumn> ColumnCollection { get; set; } = new List<TablixColumn>();
        public List<TablixRow> RowCollection { get; set; } = new List<TablixRow>();
    }
    public class TablixColumn { public ReportSize Width { get; set; } }
    public class TablixRow
    {
        public ReportSize Height { get; set; }
        public List<TablixCell> Cells { get; set; } = new List<TablixCell>();
        public TablixCell this[int index] { get { return Cells[index]; } }
    }
    public class TablixCell { public CellContents CellContents { get; set; } }
    public class CellContents
    {
        public ReportItem ReportItem { get; set; }
        public int RowSpan { get; set; } = 1;
        public int ColSpan { get; set; } = 1;
    }
    public class TablixHierarchy { public List<TablixMember> MemberCollection { get; set; } = new List<TablixMember>(); }
    public class TablixHeader
    {
        public ReportSize Size { get; set; }
        public CellContents CellContents { get; set; }
    }
    public class TablixMember
    {
        /// <summary>
        /// Here a member counts as static unless its Instance is a TablixDynamicMemberInstance, so
        /// a member with a null Instance is static. The library instead decides from the member's
        /// definition: a member with a group is dynamic.
        /// </summary>
        public bool IsStatic { get { return !(Instance is TablixDynamicMemberInstance); } }
        public List<TablixMember> Children { get; set; } = new List<TablixMember>();
        public TablixHeader TablixHeader { get; set; }
        public TablixMemberInstance Instance { get; set; }
    }
    public class TablixMemberInstance { }

    /// <summary>
    /// A group's instances, as the host's plain data: for each instance, the value each of its
    /// text boxes shows. MoveNext moves to the next instance and sets those values.
    /// </summary>
    public class TablixDynamicMemberInstance : TablixMemberInstance
    {
        int current = -1;
        public List<Dictionary<TextBox, string>> Instances { get; set; } = new List<Dictionary<TextBox, string>>();

        public void ResetContext() { current = -1; }

        /// <summary>
        /// The server moves a dynamic member to the next group instance and evaluates each item
        /// against that data. This stub only copies the host's strings. Each text box keyed in the
        /// current dictionary gets the string as its instance Value and as the Value of every text
        /// run in its paragraphs. Other text boxes keep what they had. With two instances, the
        /// first two calls return true; every later call returns false and leaves current unchanged
        /// until ResetContext sets it back before the first instance.
        /// </summary>
        public bool MoveNext()
        {
            if (current + 1 >= Instances.Count)
                return false;
            current++;
            foreach (KeyValuePair<TextBox, string> value in Instances[current])
            {
                ((TextBoxInstance)value.Key.Instance).Value = value.Value;
                foreach (Paragraph paragraph in value.Key.Paragraphs)
                    foreach (TextRun run in paragraph.TextRuns)
                        run.Instance.Value = value.Value;
            }
            return true;
        }
    }
    #endregion
}
