/*
 * Turns a report TextBox into XAML markup and records data about it on the writer's document. The
 * markup is an outer Grid carrying the background, name, tag, tooltip and cell placement. For
 * vertical writing mode the outer Grid holds a LayoutTransformer. Inside sits an inner Grid with
 * optional toggle and sort images, an optional HyperlinkButton for hyperlink or drillthrough
 * actions, and a TextBlock with one Run per text run. WriteInternal drives the whole process and
 * stores the TextBox and its instance in fields, so the alignment, duplicate and style helpers
 * give meaningful results only while or after it runs. Alongside the markup it adds canvas
 * positions, bookmarks, image resources, toggle and sort states and drillthrough info to the
 * writer's document. A failure writes an Error element and closes elements back to the starting
 * depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.ReportingServices.OnDemandReportRendering;


using GalleVel.XamlRendering;
using GalleVel.XamlRendering.Adapters;
using TELVILIOFormat = GalleVel.XamlRendering.CustomFormating;
using GalleVel.XamlRendering.Extension;

namespace GalleVel.XamlRendering.Adapters
{
    /// <summary>
    /// Adapter whose WriteInternal override is the only entry point; every other member serves that
    /// one call.
    /// </summary>
    class TextBoxAdapter : ReportItemAdapter
    {
        /// <summary>
        /// Rebuilt from the current item on every WriteInternal call, so one item's borders never
        /// carry over to the next; the helpers that read it check for null first.
        /// </summary>
        private BorderDefinition _borderDefinition;
        private FontDefinition _fontDefinition;

        private bool _needActionInfoIntextRuns = true;

        /// <summary>
        /// Both fields are set at the start of WriteInternal and read by the helpers below, which
        /// would dereference them before any write.
        /// </summary>
        TextBox item;
        TextBoxInstance instance;

        /// <summary>
        /// In a XAML attribute a leading "{" starts a markup extension, so the "{}" escape is
        /// prefixed: "{0}" becomes "{}{0}". Null and empty input both give "", and anything else
        /// passes through unchanged.
        /// </summary>
        string EscapeChars(string p)
        {
            if (p != null && p.StartsWith("{"))
                return p.Insert(0, "{}");

            if (string.IsNullOrEmpty(p))
                return "";

            return (p);
        }

        /// <summary>
        /// Gives half the item width, after rounding the width to pixels, as text.
        /// </summary>
        string GetCenterXY()
        {
            return (XamlWriter.ToRoundPixels(item.Width) / 2).ToString();
        }

        /// <summary>
        /// Counts by walking the collection once; an empty collection gives 0.
        /// </summary>
        int GetParagraphCount(ParagraphInstanceCollection paragraphInstances)
        {
            int result = 0;
            foreach (ParagraphInstance p in paragraphInstances)
            {
                result++;
            }
            return result;
        }

        /// <summary>
        /// For General alignment, numeric and DateTime values align right, so an Int32 value gives
        /// Right. Other types keep General, so a String returns General unchanged. Default becomes
        /// Left, and every other value is returned as given.
        /// </summary>
        TextAlignments GetParagraphTextAlign(TextAlignments textAlign)
        {
            if (textAlign == TextAlignments.General)
            {
                switch (instance.TypeCode)
                {
                    case System.TypeCode.Double:
                    case System.TypeCode.Int16:
                    case System.TypeCode.Int32:
                    case System.TypeCode.Int64:
                    case System.TypeCode.Single:
                    case System.TypeCode.UInt16:
                    case System.TypeCode.UInt32:
                    case System.TypeCode.UInt64:
                    case System.TypeCode.SByte:
                    case System.TypeCode.Byte:
                    case System.TypeCode.Decimal:
                    case System.TypeCode.DateTime:
                        return TextAlignments.Right;
                    default:
                        break;
                }
            }
            else if (textAlign == TextAlignments.Default)
            {
                return TextAlignments.Left;
            }
            return textAlign;
        }

        /// <summary>
        /// Only when defaultAlignment is true does the value type matter: numeric and DateTime
        /// values get Middle. In every other case vAlign comes back unchanged.
        /// </summary>
        VerticalAlignments GetParagraphVerticalAlign(bool defaultAlignment, VerticalAlignments vAlign)
        {
            if (defaultAlignment)
            {
                switch (instance.TypeCode)
                {
                    case System.TypeCode.Double:
                    case System.TypeCode.Int16:
                    case System.TypeCode.Int32:
                    case System.TypeCode.Int64:
                    case System.TypeCode.Single:
                    case System.TypeCode.UInt16:
                    case System.TypeCode.UInt32:
                    case System.TypeCode.UInt64:
                    case System.TypeCode.SByte:
                    case System.TypeCode.Byte:
                    case System.TypeCode.Decimal:
                    case System.TypeCode.DateTime:
                        return VerticalAlignments.Middle;
                    default:
                        break;
                }
            }
            return vAlign;
        }

        /// <summary>
        /// Tells whether a simple textbox's content is right-aligned; a non-simple textbox or a
        /// non-TextBox always gives false. An explicit TextAlign style wins; if none is set,
        /// alignment stays General and the value type decides.
        /// </summary>
        bool GetAlignmentRight(Style style, StyleInstance styleInstance)
        {
            TextBox tb = item as TextBox;
            if (tb == null || !tb.IsSimple)
                return false;
            
            TELVILIOFormat.TextAlignments textAlign = TELVILIOFormat.TextAlignments.General;

            Paragraph firstParagraph = tb.Paragraphs[0];

            byte? al = Utility.GetNonCompiledEnumProp(25, StyleAttributeNames.TextAlign, style, styleInstance);
            if (al.HasValue)
                textAlign = (TELVILIOFormat.TextAlignments)al.Value;

            if (textAlign == TELVILIOFormat.TextAlignments.General)
            {
                // When the shared type code is Object the instance's own type code decides
                // instead, so a Double value with General alignment gives true and a String gives
                // false.
                switch (tb.SharedTypeCode == TypeCode.Object ?
                    tb.Instance.TypeCode : tb.SharedTypeCode)
                {
                    case System.TypeCode.Double:
                    case System.TypeCode.Int16:
                    case System.TypeCode.Int32:
                    case System.TypeCode.Int64:
                    case System.TypeCode.Single:
                    case System.TypeCode.UInt16:
                    case System.TypeCode.UInt32:
                    case System.TypeCode.UInt64:
                    case System.TypeCode.SByte:
                    case System.TypeCode.Byte:
                    case System.TypeCode.Decimal:
                    case System.TypeCode.DateTime:
                        return true;
                    default:
                        return false;
                }
            }
            else
            {
                return textAlign == TELVILIOFormat.TextAlignments.Right;
            }
        }

        /// <summary>
        /// Loads an embedded resource named under the "GalleVel.XamlRendering.Adapters." prefix,
        /// for example "Plus.png". It reads the stream's whole length into one array and wraps the
        /// bytes as an image/png resource; the using block disposes the stream.
        /// </summary>
        ResourceEx GetResourceImage(string name)
        {
            using (Stream map = this.GetType().Assembly.GetManifestResourceStream("GalleVel.XamlRendering.Adapters." + name))
            {
                byte[] img = new byte[map.Length];
                map.Read(img, 0, (int)map.Length);

                return new ResourceEx("image/png", img);
            }
        }

        /// <summary>
        /// True only when the item hides duplicates, this instance is a duplicate, it has at most
        /// one text run, and the row is not the first on the page, so the first row of each page
        /// still shows its value. A null context never hides.
        /// </summary>
        bool HideDuplicates(Context context)
        {
            if (context == null)
                return false;

            return (item.HideDuplicates && instance.Duplicate
                && IsOneTextRun() && !context.IsFirstPageRow);
        }

        /// <summary>
        /// Stops as soon as a second run is seen; zero runs or one run give true.
        /// </summary>
        bool IsOneTextRun()
        {
            int tr = 0;
            foreach (ParagraphInstance pi2 in instance.ParagraphInstances)
            {
                foreach (TextRunInstance tri2 in pi2.TextRunInstances)
                {
                    tr++;
                    if (tr > 1)
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Margin order is left, top, right, bottom, with "0" for sides whose style is None. For
        /// example, a 1-pixel left border and no other borders gives "1,0,0,0" if the thickness
        /// string is "1". Nothing is written unless some border is visible.
        /// </summary>
        void WriteBorderMargin(XamlWriter writer)
        {
            if (_borderDefinition != null && _borderDefinition.HasVisibleBorder)
            {
                writer.WriteAttributeString("Margin",
                    string.Format("{0},{1},{2},{3}",
                    _borderDefinition.LeftBorder.StyleEnum == BorderStyleEnum.None ? "0" : _borderDefinition.LeftBorder.GetThicknessString(),
                    _borderDefinition.TopBorder.StyleEnum == BorderStyleEnum.None ? "0" : _borderDefinition.TopBorder.GetThicknessString(),
                    _borderDefinition.RightBorder.StyleEnum == BorderStyleEnum.None ? "0" : _borderDefinition.RightBorder.GetThicknessString(),
                    _borderDefinition.BottomBorder.StyleEnum == BorderStyleEnum.None ? "0" : _borderDefinition.BottomBorder.GetThicknessString()));
            }
        }

        /// <summary>
        /// Does nothing when no border definition exists yet; WriteInternal calls it just before
        /// closing the outer Grid.
        /// </summary>
        void WriteBorders(XamlWriter writer)
        {
            if (_borderDefinition != null)
            {
                _borderDefinition.WriteBorders(writer);
            }
        }

        /// <summary>
        /// Does nothing without a border definition; it is used only for grid-based cells, not
        /// padded canvas cells.
        /// </summary>
        void AdjustMargins(XamlWriter writer)
        {
            if (_borderDefinition != null)
                _borderDefinition.AdjustMargins(writer);
        }

        /// <summary>
        /// step records how far the write got, so an error message can show it; depth records the
        /// writer's depth on entry, so the catch block can close exactly what this call opened.
        /// </summary>
        protected override void WriteInternal(XamlWriter writer, Context context)
        {
            // url stays "" unless an action yields a link; a non-empty url opens a HyperlinkButton
            // around the TextBlock and later closes it.
            String url = "";
            int step=0;
            int depth = writer.Depth;
            try
            {
                bool hasSortAction = true;

                // A report item that is not a TextBox produces no output at all.
                item = ReportItem as TextBox;
                if (item == null)
                    return;

                instance = item.Instance as TextBoxInstance;
                // The instance is registered with the current page before any markup is written.
                instance.AddToCurrentPage();

                _borderDefinition = new BorderDefinition(item);
                _fontDefinition = new FontDefinition(item);

                bool hidden = false;
                // hidden is worked out once; the inner Grid, the hyperlink and the TextBlock each
                // receive Visibility Collapsed from it instead of being left out.
                if (instance != null && instance.Visibility != null && instance.Visibility.CurrentlyHidden)
                {
                    hidden = true;
                }

                // The outer Grid is closed at the end of the try block, after borders and the
                // background image.
                writer.WriteStartElement("Grid");

                StyleHelper.WriteBackground(writer, item);

                // A GUID without dashes gives unique names: "i" plus 32 hex digits for the Grid,
                // and the same digits with "c" as the canvas key.
                string n = Guid.NewGuid().ToString();
                writer.WriteAttributeString("x:Name", "i" + n.Replace("-", ""));

                if (item != null && !String.IsNullOrEmpty(item.Name))
                    writer.WriteAttributeString("Tag", item.Name);

                // Write ToolTip
                string toolTip = ReportItem.ToolTip.IsExpression ? ReportItem.Instance.ToolTip : ReportItem.ToolTip.Value;
                if (!String.IsNullOrEmpty(toolTip))
                    writer.WriteAttributeString("ToolTipService.ToolTip", toolTip);

                // Vertical writing mode swaps width and height throughout: canvas entries, minimum
                // sizes and the size attributes.
                bool isvertical = item.Style.WritingMode.Value == WritingModes.Vertical;
                if (context != null && context.CellInfo != null)
                {
                    if (context.CellInfo.UsePadding)
                    {
                        // The canvas entry is "left|top|width|height" with sizes rounded to
                        // pixels. A horizontal item 100 by 30 pixels ends in "|100|30", and the
                        // same item written vertically ends in "|30|100".
                        writer.Document.CanvasItems.Add("c" + n.Replace("-", ""),
                            context.CellInfo.Left.ToString() + "|" + context.CellInfo.Top.ToString()
                            + "|" + XamlWriter.ToRoundPixels(isvertical ? ReportItem.Height : ReportItem.Width).ToString() + "|"
                            + XamlWriter.ToRoundPixels(isvertical ? ReportItem.Width : ReportItem.Height).ToString());

                        context.CellInfo.WriteCanvasAttributes(writer);
                    }
                    else
                    {
                        context.CellInfo.WriteGridAttributes(writer, ReportItem.ZIndex);
                    }

                    // Each document-map label is bookmarked once, so the first occurrence's page
                    // number is kept and later duplicates are ignored.
                    if (!string.IsNullOrEmpty(DocumentMapLabel)
                        && !writer.Document.Bookmarks.ContainsKey(DocumentMapLabel))
                        writer.Document.Bookmarks.Add(DocumentMapLabel,
                            new string[] { "", "0", context.PageInfo.PageNumber.ToString() });
                }

                // Padded canvas cells are pinned to the top left, while grid cells stretch; an
                // explicit Width is written only for horizontal text.
                if (context != null && context.WriteSize)
                {
                    if (context.CellInfo.UsePadding)
                    {
                        writer.WriteAttributeString("VerticalAlignment", "Top");
                        writer.WriteAttributeString("HorizontalAlignment", "Left");
                    }
                    else
                    {
                        writer.WriteAttributeString("VerticalAlignment", "Stretch");
                        writer.WriteAttributeString("HorizontalAlignment", "Stretch");
                    }

                    if (!isvertical)
                        writer.WriteAttributeSize("Width", item.Width);
                }

                if (context != null && context.CellInfo != null && !context.CellInfo.UsePadding)
                    AdjustMargins(writer);

                step = 1;
                // Begin LayoutTransformer
                if (isvertical)
                    writer.WriteStartElement("telvilio:LayoutTransformer");

                //Check styles for some properties (no matter is text simple or not)
                string verticalAlign = "";
                // The vertical alignment lookup runs from the first text run to the paragraph to
                // the textbox, where "" means unset. With several paragraphs the run level is
                // skipped, because only the first paragraph is consulted.
                if (item.Paragraphs != null
                    && item.Paragraphs.Count == 1 && item.Paragraphs[0].TextRuns.Count > 0)
                {
                    verticalAlign = item.Paragraphs[0].TextRuns[0].Style.GetVerticalAlign();
                    if (verticalAlign == "")
                        verticalAlign = item.Paragraphs[0].Style.GetVerticalAlign();
                    if (verticalAlign == "")
                        verticalAlign = item.Style.GetVerticalAlign();
                }
                else if (item.Paragraphs.Count > 0)
                {
                    verticalAlign = item.Paragraphs[0].Style.GetVerticalAlign();
                    if (verticalAlign == "")
                        verticalAlign = item.Style.GetVerticalAlign();
                }

                // Build Output ----------------------------
                writer.WriteStartElement("Grid");
                // An item that cannot shrink keeps its design size as a minimum, with axes swapped
                // when vertical; toggle parents skip this. An item that can shrink but not grow is
                // capped at the cell width when that is known and positive, otherwise at the item
                // width.
                if (!item.CanShrink)
                {
                    if (!instance.IsToggleParent)
                    {
                        writer.WriteAttributeString(isvertical ? "MinWidth" : "MinHeight",
                            XamlWriter.ToRoundPixels(item.Height).ToString());
                        writer.WriteAttributeString(isvertical ? "MinHeight" : "MinWidth",
                            XamlWriter.ToRoundPixels(item.Width).ToString());
                    }
                }
                else if (!item.CanGrow)
                {
                    writer.WriteAttributeSize(isvertical ? "MinHeight" : "MaxWidth",
                        context != null && context.CellInfo != null && context.CellInfo.Width.ToMillimeters() > 0d ? context.CellInfo.Width : item.Width);
                }

                // A toggle parent gets a 26-pixel image column, a star-sized text column and, if
                // sortable, an Auto column for the sort icon. Clearing hasSortAction signals that
                // the column layout already exists, which moves the sort icon to column 2 and the
                // text to column 1.
                if (instance != null && instance.IsToggleParent)
                {
                    instance.RegisterToggleSender();
                    writer.WriteStartElement("Grid.ColumnDefinitions");
                    writer.WriteStartElement("ColumnDefinition");
                    writer.WriteAttributeString("Width", "26");
                    writer.WriteEndElement();
                    writer.WriteStartElement("ColumnDefinition");
                    writer.WriteAttributeString("Width", "*");
                    writer.WriteEndElement();
                    if (item.CanSort)
                    {
                        writer.WriteStartElement("ColumnDefinition");
                        writer.WriteAttributeString("Width", "Auto");
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    hasSortAction = false;

                    writer.WriteStartElement("Image");
                    if (verticalAlign != "")
                        writer.WriteAttributeString("VerticalAlignment", verticalAlign);
                    else
                        writer.WriteAttributeString("VerticalAlignment", "Center");
                    writer.WriteAttributeString("Grid.Row", "0");
                    writer.WriteAttributeString("Grid.Column", "0");
                    writer.WriteAttributeString("Margin", "2,0,0,0");

                    // Minus.png when ToggleState is true, Plus.png otherwise.
                    string imageName = instance.ToggleState ? "Minus.png" : "Plus.png";

                    string imageId = Guid.NewGuid().ToString();
                    writer.WriteAttributeString("x:Name", "i" + imageId.Replace("-", ""));

                    writer.WriteAttributeString("Stretch", "None");
                    if (!writer.Document.Resources.ContainsKey(imageName))
                        writer.Document.Resources.Add(imageId, GetResourceImage(imageName));

                    // write toggleState
                    writer.Document.Toggles.Add(imageId.Replace("-", ""),
                        (instance.ToggleState ? "1" : "0"));

                    // The Tag carries the instance's unique name, which links the image to the
                    // ToggleParentState and ToggleParents entries.
                    writer.WriteAttributeString("Tag", instance.UniqueName);

                    toolTip = instance.ToolTip;
                    if (!String.IsNullOrEmpty(toolTip))
                        writer.WriteAttributeString("ToolTipService.ToolTip", toolTip);

                    // write a new bool
                    if (!writer.ToggleParentState.ContainsKey(instance.UniqueName))
                        writer.ToggleParentState.Add(instance.UniqueName, instance.ToggleState);
                    if (!writer.ToggleParents.ContainsKey(instance.UniqueName))
                        writer.ToggleParents.Add(instance.UniqueName, new List<string>());

                    writer.WriteEndElement();
                }

                // Without a toggle, a sortable item gets only two columns: star-sized text in
                // column 0 and a 26-pixel sort column 1.
                if (item.CanSort)
                {
                    if (hasSortAction)
                    {
                        writer.WriteStartElement("Grid.ColumnDefinitions");
                        writer.WriteStartElement("ColumnDefinition");
                        writer.WriteAttributeString("Width", "*");
                        writer.WriteEndElement();
                        writer.WriteStartElement("ColumnDefinition");
                        writer.WriteAttributeString("Width", "26");
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }

                    // A Transparent background makes the whole sort cell hit-testable in XAML, not
                    // only the image.
                    writer.WriteStartElement("Grid");
                    writer.WriteAttributeString("Background", "Transparent");
                    writer.WriteAttributeString("Grid.Row", "0");
                    writer.WriteAttributeString("Grid.Column", hasSortAction ? "1" : "2");

                    writer.WriteStartElement("Image");
                    if (verticalAlign != "")
                        writer.WriteAttributeString("VerticalAlignment", verticalAlign);
                    else
                        writer.WriteAttributeString("VerticalAlignment", "Center");
                    writer.WriteAttributeString("Margin", "5,5,5,5");

                    string imageName = "UnSorted";

                    string imageId = Guid.NewGuid().ToString();
                    writer.WriteAttributeString("x:Name", "i" + imageId.Replace("-", ""));

                    if (instance != null)
                    {
                        // Ascending maps to SortAsc.png and Descending to SortDesc.png; any other
                        // state keeps UnSorted.png.
                        switch (instance.SortState)
                        {
                            case SortOptions.Ascending:
                                imageName = "SortAsc";
                                break;
                            case SortOptions.Descending:
                                imageName = "SortDesc";
                                break;
                            default:
                                break;
                        }
                        imageName = imageName + ".png";

                        // Only items taller than 27 pixels pin the icon to its natural size;
                        // shorter items let the Image's default stretching fit it.
                        if (XamlWriter.ToRoundPixels(item.Height) > 27)
                            writer.WriteAttributeString("Stretch", "None");

                        if (!writer.Document.Resources.ContainsKey(imageId))
                            writer.Document.Resources.Add(imageId, GetResourceImage(imageName));

                        // write sortState
                        writer.Document.Sorts.Add(imageId.Replace("-", ""), ((int)instance.SortState).ToString());

                        writer.WriteAttributeString("Tag", instance.UniqueName);

                        toolTip = instance.ToolTip;
                        if (!String.IsNullOrEmpty(toolTip))
                            writer.WriteAttributeString("ToolTipService.ToolTip", toolTip);
                    }

                    // Closes the sort Image and then its Grid.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                step = 2;
                // Text goes in column 0 normally, or in column 1 when a toggle image occupies
                // column 0.
                string col = hasSortAction ? "0" : "1";
                // A fresh GUID shared by the hyperlink ("l"), the TextBlock ("b"), the
                // drillthrough key and WriteTextBox, so these parts can be matched to one another.
                n = Guid.NewGuid().ToString();
                if (hidden)
                    writer.WriteAttributeString("Visibility", "Collapsed");

                // Write Actions ---------------------------
                step = 7;
                // Every action is visited, and a later hyperlink or drillthrough overwrites url,
                // so the last one wins. A link that does not start with "http" in any letter case
                // (which also covers https) is prefixed with the report host.
                if (item.ActionInfo != null && item.ActionInfo.Actions != null)
                {
                    step = 8;
                    foreach (Microsoft.ReportingServices.OnDemandReportRendering.Action action in item.ActionInfo.Actions)
                    {
                        if (action != null)
                        {
                            if (action.Hyperlink != null)
                            {
                                url = action.Hyperlink.Value == null ? "" : action.Hyperlink.Value.ToString();
                                if (!url.ToLower().StartsWith("http"))
                                    url = XamlWriter.ReportHost + url;
                            }
                            else if (action.Drillthrough != null && action.Drillthrough.Instance != null
                                && !String.IsNullOrEmpty(action.Drillthrough.Instance.DrillthroughUrl))
                            {
                                url = action.Drillthrough.Instance.DrillthroughUrl;
                                if (!url.ToLower().StartsWith("http"))
                                    url = XamlWriter.ReportHost + url;

                                // The drillthrough record is the drillthrough URL, then the report
                                // name, each followed by "-|||-", then the parameters; it is
                                // stored XML-encoded once per key.
                                StringBuilder actionInfo = new StringBuilder(100);
                                actionInfo.Append(action.Drillthrough.Instance.DrillthroughUrl + "-|||-"
                                    + writer.ReportName + "-|||-");

                                if (action.Drillthrough.Parameters != null)
                                {
                                    step = 4;
                                    Utility.AddDrillthroughParameters(actionInfo, action.Drillthrough.Parameters);
                                }

                                if (!writer.Document.Drillthrus.ContainsKey(n))
                                    writer.Document.Drillthrus.Add(n, Utils.EncodeXML(actionInfo.ToString()));
                            }
                        }
                    }

                    // special case - add hyperlink and link text runs
                    step = 5;
                    // The HyperlinkButton becomes the parent of the TextBlock and takes the grid
                    // placement; its vertical alignment uses the same run, paragraph and textbox
                    // lookup.
                    if (url != "" && item.Paragraphs != null && item.Paragraphs.Count > 0)
                    {
                        writer.WriteStartElement("HyperlinkButton");
                        verticalAlign = item.Paragraphs[0].TextRuns[0].Style.GetVerticalAlign();
                        if (verticalAlign == "")
                            verticalAlign = item.Paragraphs[0].Style.GetVerticalAlign();
                        if (verticalAlign == "")
                            verticalAlign = item.Style.GetVerticalAlign();
                        if (verticalAlign != "")
                            writer.WriteAttributeString("VerticalAlignment", verticalAlign);

                        step = 6;
                        writer.WriteAttributeString("x:Name", "l" + n.Replace("-", ""));
                        // A URL ending in "ParameterLanguage=" gets the current locale id appended
                        // so the parameter has a value.
                        writer.WriteAttributeString("NavigateUri",
                            url.EndsWith("ParameterLanguage=") ? url + Utils.GetCurrentLocaleId() : url);
                        writer.WriteAttributeString("TargetName", "_blank");
                        writer.WriteAttributeString("Grid.Row", "0");
                        writer.WriteAttributeString("Grid.Column", col);

                        toolTip = item.ToolTip.IsExpression ? item.Instance.ToolTip : item.ToolTip.Value;
                        if (!String.IsNullOrEmpty(toolTip))
                            writer.WriteAttributeString("ToolTipService.ToolTip", toolTip);

                        if (hidden)
                            writer.WriteAttributeString("Visibility", "Collapsed");
                    }
                }
                step = 3;

                // Begin Catch a specific Textbox problem
                if (context == null || !HideDuplicates(context))
                {
                    // Begin TextBlock
                    writer.WriteStartElement("TextBlock");
                    // Name, page-number Tag, tooltip and the WriteTextBox registration are added
                    // only for a non-empty, visible value.
                    if (!string.IsNullOrEmpty(instance.Value) && !hidden)
                    {
                        writer.WriteAttributeString("x:Name", "b" + n.Replace("-", ""));
                        if (context != null)
                            writer.WriteAttributeString("Tag", context.PageInfo.PageNumber.ToString());

                        toolTip = instance.ToolTip;
                        if (!String.IsNullOrEmpty(toolTip))
                            writer.WriteAttributeString("ToolTipService.ToolTip", toolTip);

                        writer.WriteTextBox(n, instance.Value);
                    }

                    // When a link exists the HyperlinkButton already holds row, column and
                    // visibility, so the TextBlock gets none.
                    if (url == "")     // Link is appended to parent
                    {
                        writer.WriteAttributeString("Grid.Row", "0");
                        writer.WriteAttributeString("Grid.Column", col);
                        if (hidden)
                            writer.WriteAttributeString("Visibility", "Collapsed");
                    }

                    // Write TextBlock Style
                    CheckChildrenStyles(writer);

                    // Toggle parents skip MinWidth because the image column already takes 26
                    // pixels of the width.
                    if (item.Width != null && !instance.IsToggleParent)
                        writer.WriteAttributeSize("MinWidth", ReportItem.Width);

                    StyleHelper.WriteTextWrapping(writer, "Wrap");

                    // Write simple paragraph style
                    if (item.Paragraphs.Count > 0)
                    {
                        List<int> paddings = item.Paragraphs[0].Instance.Style.GetPaddings();
                        paddings[0] = paddings[0] + XamlWriter.ToRoundPixels(item.Paragraphs[0].Instance.LeftIndent);
                        paddings[1] = paddings[1] + XamlWriter.ToRoundPixels(item.Paragraphs[0].Instance.SpaceBefore);
                        paddings[2] = paddings[2] + XamlWriter.ToRoundPixels(item.Paragraphs[0].Instance.RightIndent);
                        paddings[3] = paddings[3] + XamlWriter.ToRoundPixels(item.Paragraphs[0].Instance.SpaceAfter);
                        // Alignment comes from the first paragraph only and applies to the whole
                        // TextBlock, with General and Default resolved by GetParagraphTextAlign.
                        StyleHelper.WriteTextAlignment(writer, GetParagraphTextAlign(item.Paragraphs[0].Instance.Style.TextAlign));
                    }

                    // Paragraphs are separated by LineBreak elements, with none before the first.
                    // Each run takes its evaluated value if present, otherwise the definition's
                    // static value, and is written without Text if neither exists.
                    for (int p = 0; p < item.Paragraphs.Count; p++)
                    {
                        if (p > 0)
                        {
                            writer.WriteStartElement("LineBreak");
                            writer.WriteEndElement();
                        }

                        for (int tr = 0; tr < item.Paragraphs[p].TextRuns.Count; tr++)
                        {
                            TextRun textRun = item.Paragraphs[p].TextRuns[tr];

                            writer.WriteStartElement("Run");
                            if (textRun.Instance.Value != null)
                                writer.WriteAttributeString("Text", EscapeChars(textRun.Instance.Value));
                            else if (textRun.Value != null && textRun.Value.Value != null)
                                writer.WriteAttributeString("Text", EscapeChars(textRun.Value.Value));

                            // The run instance's style supplies the font settings, with the
                            // textbox font definition passed alongside.
                            StyleHelper.WriteFontStyle(writer, textRun.Instance.Style, _fontDefinition, textRun.Instance.Style, textRun.Instance.Style);
                            writer.WriteEndElement();
                        }
                    }

                    writer.WriteEndElement();
                    // End TextBlock
                }

                // Closes the HyperlinkButton opened for a link.
                if (url != "")
                    writer.WriteEndElement();

                if (isvertical)
                    writer.WriteEndElement();

                // End Backgroud Grid
                writer.WriteEndElement();

                // Borders and the background image come after the content inside the outer Grid,
                // sized to the item in pixels with zero offsets.
                WriteBorders(writer);
                XamlWriter.WriteBackgroundImage(writer,
                    XamlWriter.ToPixels(ReportItem.Width), XamlWriter.ToPixels(ReportItem.Height),
                    ReportItem.Style, 0, 0, 0, 0);
                writer.WriteEndElement();
            }
            catch (Exception e)
            {
                try
                {
                    // The message records the step reached and the stack trace; any exception
                    // while writing the error is swallowed so rendering of the page goes on.
                    writer.WriteStartElement("Error");

                    writer.WriteString(XamlRenderer.EncodeXML(e.Message + " " + step.ToString() + " " + (String.IsNullOrEmpty(e.StackTrace) ? "" : e.StackTrace)));
                    writer.WriteEndElement();

                    // Whatever was opened inside the background Grid is closed, then the Grid
                    // itself after its borders; when it never opened, nothing is closed.
                    while (writer.Depth > depth + 1)
                        writer.WriteEndElement();

                    if (writer.Depth > depth)
                    {
                        WriteBorders(writer);
                        writer.WriteEndElement();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds VerticalAlignment, Padding and the element style to the open TextBlock. A single
        /// paragraph with runs looks values up from run to paragraph to textbox, several paragraphs
        /// from the first paragraph to the textbox, and no paragraphs only applies the TEXTBLOCK
        /// style.
        /// </summary>
        private void CheckChildrenStyles(XamlWriter writer)
        {
            string verticalAlign;
            List<int> paddings;
            BorderStyle borderStyle;

            if (item.Paragraphs.Count == 1 && item.Paragraphs[0].TextRuns.Count > 0)
            {
                verticalAlign = item.Paragraphs[0].TextRuns[0].Style.GetVerticalAlign();
                if (verticalAlign == "")
                    verticalAlign = item.Paragraphs[0].Style.GetVerticalAlign();
                if (verticalAlign == "")
                    verticalAlign = item.Style.GetVerticalAlign();
                if (verticalAlign != "")
                    writer.WriteAttributeString("VerticalAlignment", verticalAlign);

                // Get paddings
                paddings = item.Paragraphs[0].TextRuns[0].Style.GetPaddings();
                // Paddings fall back to the next level only while the current level reports none
                // set.
                if (!paddings.IsSetPaddings())
                    paddings = item.Paragraphs[0].Style.GetPaddings();
                if (!paddings.IsSetPaddings())
                    paddings = item.Style.GetPaddings();

                // Get borders
                borderStyle = item.Paragraphs[0].TextRuns[0].Style.GetBorderStyle();
                // Border lookup stops at the first level with a custom border or a style other
                // than None.
                if (!borderStyle.IsCustomBorder && borderStyle.BorderStyleEnum == BorderStyleEnum.None)
                    borderStyle = item.Paragraphs[0].Style.GetBorderStyle();
                if (!borderStyle.IsCustomBorder && borderStyle.BorderStyleEnum == BorderStyleEnum.None)
                    borderStyle = item.Style.GetBorderStyle();

                // Apply
                if (paddings.IsSetPaddings())
                {
                    // Top padding grows by 2 when already positive, and a simple textbox gets it
                    // even from zero: a top of 3 becomes 5, and 0 becomes 2 for simple text.
                    if (paddings[1] > 0) paddings[1] += 2;
                    // Else if only text 
                    else if (item.IsSimple)
                    {
                        paddings[1] += 2;
                    }

                    // Border widths are added so text sits inside the borders rather than under
                    // them.
                    if (borderStyle.IsCustomBorder || borderStyle.BorderStyleEnum != BorderStyleEnum.None)
                        ApplyBorderPadding(paddings, borderStyle);

                    if (paddings.IsSetPaddings())
                    {
                        string paddingsVal = null;
                        // Joins the values as " 2, 5, 2, 0" for [2,5,2,0]: the first pass formats
                        // the null accumulator as empty with no comma, and later passes add ", "
                        // before each value.
                        paddings.ForEach(val => paddingsVal =
                            String.Format("{0}{1} {2}", paddingsVal, (paddingsVal == null ? "" : ","), val));
                        writer.WriteAttributeString("Padding", paddingsVal);
                    }
                }

                // Write TextRun Style
                StyleHelper.ApplyElementStyle(writer, "TEXTRUN", item.Style);
            }
            else if (item.Paragraphs.Count > 0)
            {
                verticalAlign = item.Paragraphs[0].Style.GetVerticalAlign();
                if (verticalAlign == "")
                    verticalAlign = item.Style.GetVerticalAlign();
                if (verticalAlign != "")
                    writer.WriteAttributeString("VerticalAlignment", verticalAlign);

                // Get paddings
                paddings = item.Paragraphs[0].Style.GetPaddings();
                if (!paddings.IsSetPaddings())
                    paddings = item.Style.GetPaddings();

                // Get borders
                borderStyle = item.Paragraphs[0].Style.GetBorderStyle();
                if (!borderStyle.IsCustomBorder && borderStyle.BorderStyleEnum == BorderStyleEnum.None)
                    borderStyle = item.Style.GetBorderStyle();

                // Apply
                if (paddings.IsSetPaddings())
                {
                    if (borderStyle.IsCustomBorder || borderStyle.BorderStyleEnum != BorderStyleEnum.None)
                        ApplyBorderPadding(paddings, borderStyle);
                    
                    if (paddings.IsSetPaddings())
                    {
                        string paddingsVal = null;
                        paddings.ForEach(val => paddingsVal =
                            String.Format("{0}{1} {2}", paddingsVal, (paddingsVal == null ? "" : ","), val));
                        writer.WriteAttributeString("Padding", paddingsVal);
                    }
                }

                // Write TextRun Style
                StyleHelper.ApplyElementStyle(writer, "TEXTRUN", item.Style);
            }
            else
                StyleHelper.ApplyElementStyle(writer, "TEXTBLOCK", item.Style);
        }

        /// <summary>
        /// Adds border widths to the paddings in place, in the order left, top, right, bottom. A
        /// uniform border adds its single width to all four sides, so width 1 turns [2,5,2,0] into
        /// [3,6,3,1]. A custom border uses each side's own width, and a missing side adds 0.
        /// </summary>
        private void ApplyBorderPadding(List<int> paddings, BorderStyle style)
        {
            int[] borderPadding = new int[4];

            if (!style.IsCustomBorder)
                for (int i = 0; i < 4; i++)
                    borderPadding[i] += style.BorderWidth;
            else
            {
                if (style.Left != null) borderPadding[0] = style.Left.BorderWidth;
                if (style.Top != null) borderPadding[1] = style.Top.BorderWidth;
                if (style.Right != null) borderPadding[2] = style.Right.BorderWidth;
                if (style.Bottom != null) borderPadding[3] = style.Bottom.BorderWidth;
            }

            for (int i = 0; i < 4; i++) paddings[i] = paddings[i] + borderPadding[i];
        }
    }
}
