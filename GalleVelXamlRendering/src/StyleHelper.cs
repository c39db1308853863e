/*
 * Writes style values onto the element being written: as attributes while the element takes
 * them, else as a child element laid behind or over its content.
 */
using System.Xml;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering
{
    internal static class StyleHelper
    {
        internal static void WriteBackground(XamlWriter writer, ReportItem item)
        {
            // Both overloads reduce to a colour string, and an unset background gives "", which
            // writes nothing.
            WriteBackground(writer, item.Style.GetBackgroundColor());
        }

        internal static void WriteBackground(XamlWriter writer, Page page)
        {
            WriteBackground(writer, page.Style.GetBackgroundColor());
        }

        internal static void WriteBorders(XamlWriter writer, ReportItem item)
        {
            // Each visible side becomes a Line; sides with style None or no width are left out.
            new BorderDefinition(item).WriteBorders(writer);
        }

        /// <summary>
        /// The page's borders go round the header, body and footer rows.
        /// </summary>
        internal static void WriteBorders(XamlWriter writer, Page page)
        {
            BorderDefinition borders = new BorderDefinition(page.Style);
            // Without any visible side, the wrapping Grid is not written either.
            if (!borders.HasVisibleBorder)
                return;
            writer.WriteStartElement("Grid");
            // RowSpan 3 lets the Grid cover all three page rows, with the side lines stretched
            // along its edges.
            writer.WriteAttributeString("Grid.RowSpan", "3");
            borders.WriteBorders(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The item's paddings as its margin.
        /// </summary>
        internal static void SetMargins(ReportItem item, XamlWriter writer)
        {
            System.Collections.Generic.List<int> paddings = item.Style.GetPaddings();
            // Paddings of 4, 0, 4, 0 pixels are written as Margin "4,0,4,0". All zeros writes no
            // Margin.
            if (paddings.IsSetPaddings())
                writer.WriteAttributeString("Margin", string.Join(",", paddings));
        }

        internal static void WriteTopLeftAlignment(XamlWriter writer)
        {
            writer.WriteAttributeString("VerticalAlignment", "Top");
            writer.WriteAttributeString("HorizontalAlignment", "Left");
        }

        internal static void WriteTextWrapping(XamlWriter writer, string wrapping)
        {
            writer.WriteAttributeString("TextWrapping", wrapping);
        }

        internal static void WriteTextAlignment(XamlWriter writer, TextAlignments textAlign)
        {
            // Only Center and Right pass through; any other value writes Left.
            writer.WriteAttributeString("TextAlignment", textAlign == TextAlignments.Center ? "Center" : textAlign == TextAlignments.Right ? "Right" : "Left");
        }

        /// <summary>
        /// A run's font: the first of the styles that sets a value, else the text box's font.
        /// </summary>
        internal static void WriteFontStyle(XamlWriter writer, StyleInstance style, FontDefinition font, StyleInstance paragraphStyle, StyleInstance textBoxStyle)
        {
            // Each property comes from the run, then the paragraph, then the text box instance,
            // and last from the FontDefinition, whose values are never null. So FontFamily,
            // FontSize and Foreground are always written.
            writer.WriteAttributeString("FontFamily", style.FontFamily ?? paragraphStyle.FontFamily ?? textBoxStyle.FontFamily ?? font.FontFamily);
            writer.WriteAttributeString("FontSize", XamlWriter.SizeToString(style.FontSize ?? paragraphStyle.FontSize ?? textBoxStyle.FontSize ?? font.FontSize));
            // ReportColor and the font's colour string differ in type, so the fallback to the
            // font's colour is taken outside the ?? chain.
            ReportColor color = style.Color ?? paragraphStyle.Color ?? textBoxStyle.Color;
            writer.WriteAttributeString("Foreground", color == null ? font.Color : color.ToString());

            FontWeights weight = style.FontWeight ?? paragraphStyle.FontWeight ?? textBoxStyle.FontWeight ?? font.FontWeight;
            // Normal and Default write no FontWeight. Heavy is written as Black, the XAML name for
            // that weight, and other weights by their enum name.
            if (weight != FontWeights.Normal && weight != FontWeights.Default)
                writer.WriteAttributeString("FontWeight", weight == FontWeights.Heavy ? "Black" : weight.ToString());
            // Only Italic and Underline carry over; any other style or decoration writes no
            // attribute.
            if ((style.FontStyle ?? paragraphStyle.FontStyle ?? textBoxStyle.FontStyle ?? font.FontStyle) == FontStyles.Italic)
                writer.WriteAttributeString("FontStyle", "Italic");
            if ((style.TextDecoration ?? paragraphStyle.TextDecoration ?? textBoxStyle.TextDecoration ?? font.TextDecoration) == TextDecorations.Underline)
                writer.WriteAttributeString("TextDecorations", "Underline");
        }

        internal static void ApplyElementStyle(XamlWriter writer, string elementName, Style style)
        {
            // The element name picks the adapter, as LineDefinition does with "LINE".
            ElementStyleAdapter.CreateStyle(elementName).ApplyStyle(writer, style);
        }

        private static void WriteBackground(XamlWriter writer, string color)
        {
            if (string.IsNullOrEmpty(color))
                return;
            // WriteState.Element means the start tag is still open, so Background can be written
            // as an attribute. Once content has been written it can't be, and a child Grid is used
            // instead.
            if (writer.Writer.WriteState == WriteState.Element)
            {
                writer.WriteAttributeString("Background", color);
                return;
            }
            writer.WriteStartElement("Grid");
            writer.WriteAttributeString("Background", color);
            writer.WriteAttributeString("Grid.RowSpan", "3");
            // ZIndex -1 puts this Grid behind siblings at the default 0, and RowSpan 3 covers the
            // three page rows.
            writer.WriteAttributeString("Canvas.ZIndex", "-1");
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Style that the text block of a text box takes from the text box: the text's colour and
    /// line height; its runs write their fonts themselves.
    /// </summary>
    internal class TextRunStyleAdapter : ElementStyleAdapter
    {
        internal override void ApplyStyle(XamlWriter writer, Style style)
        {
            // Each attribute is written only when the text box sets a value for it.
            if (style.Color != null && style.Color.Value != null)
                writer.WriteAttributeString("Foreground", style.Color.Value.ToString());
            if (style.LineHeight != null && style.LineHeight.Value != null)
                writer.WriteAttributeSize("LineHeight", style.LineHeight.Value);
        }
    }

    /// <summary>
    /// Style of a text block that holds no runs: its text alignment, colour and font.
    /// </summary>
    internal class TextBlockStyleAdapter : TextRunStyleAdapter
    {
        internal override void ApplyStyle(XamlWriter writer, Style style)
        {
            // An unset alignment (None) writes no TextAlignment; Left, Center and Right are
            // written by their enum name.
            TextAlignmentEnum textAlign = style.GetTextAlign();
            if (textAlign != TextAlignmentEnum.None)
                writer.WriteAttributeString("TextAlignment", textAlign.ToString());
            if (style.FontFamily != null && !string.IsNullOrEmpty(style.FontFamily.Value))
                writer.WriteAttributeString("FontFamily", style.FontFamily.Value);
            if (style.FontSize != null && style.FontSize.Value != null)
                writer.WriteAttributeSize("FontSize", style.FontSize.Value);
            // The base call adds Foreground and LineHeight after the alignment and font
            // attributes.
            base.ApplyStyle(writer, style);
        }
    }
}
