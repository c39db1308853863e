/*
 * The four border sides of a report item or page: each side takes the common border's values
 * where it sets none of its own. Borders are drawn as one line per visible side, laid over the
 * element they belong to.
 */
using System.Globalization;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering
{
    internal class BorderDefinition
    {
        internal BorderDefinition(ReportItem item) : this(item.Style)
        {
        }

        internal BorderDefinition(Style style)
        {
            BorderSide defaultBorder = new BorderSide(style.Border);
            LeftBorder = style.LeftBorder == null ? defaultBorder : new BorderSide(defaultBorder, style.LeftBorder);
            TopBorder = style.TopBorder == null ? defaultBorder : new BorderSide(defaultBorder, style.TopBorder);
            RightBorder = style.RightBorder == null ? defaultBorder : new BorderSide(defaultBorder, style.RightBorder);
            BottomBorder = style.BottomBorder == null ? defaultBorder : new BorderSide(defaultBorder, style.BottomBorder);
        }

        internal BorderSide LeftBorder { get; private set; }
        internal BorderSide TopBorder { get; private set; }
        internal BorderSide RightBorder { get; private set; }
        internal BorderSide BottomBorder { get; private set; }

        internal bool HasVisibleBorder
        {
            get { return IsVisible(LeftBorder) || IsVisible(TopBorder) || IsVisible(RightBorder) || IsVisible(BottomBorder); }
        }

        internal void WriteBorders(XamlWriter writer)
        {
            WriteSide(writer, LeftBorder, "Left", null);
            WriteSide(writer, TopBorder, null, "Top");
            WriteSide(writer, RightBorder, "Right", null);
            WriteSide(writer, BottomBorder, null, "Bottom");
        }

        /// <summary>
        /// Keeps the content inside the borders.
        /// </summary>
        internal void AdjustMargins(XamlWriter writer)
        {
            if (HasVisibleBorder)
                writer.WriteAttributeString("Margin", string.Format("{0},{1},{2},{3}", Thickness(LeftBorder), Thickness(TopBorder), Thickness(RightBorder), Thickness(BottomBorder)));
        }

        /// <summary>
        /// Lets the content run under the borders.
        /// </summary>
        internal void ReverseMargins(XamlWriter writer)
        {
            if (HasVisibleBorder)
                writer.WriteAttributeString("Margin", string.Format("-{0},-{1},-{2},-{3}", Thickness(LeftBorder), Thickness(TopBorder), Thickness(RightBorder), Thickness(BottomBorder)));
        }

        private static bool IsVisible(BorderSide side)
        {
            return side.StyleEnum != BorderStyleEnum.None && side.Width > 0;
        }

        private static string Thickness(BorderSide side)
        {
            return IsVisible(side) ? side.GetThicknessString() : "0";
        }

        /// <summary>
        /// One side as a Line stretched along that edge of the element.
        /// </summary>
        private static void WriteSide(XamlWriter writer, BorderSide side, string horizontal, string vertical)
        {
            if (!IsVisible(side))
                return;

            writer.WriteStartElement("Line");
            writer.WriteAttributeString("Stretch", "Fill");
            writer.WriteAttributeString(horizontal == null ? "X2" : "Y2", "1");
            writer.WriteAttributeString(horizontal == null ? "VerticalAlignment" : "HorizontalAlignment", horizontal ?? vertical);
            writer.WriteAttributeString("Stroke", side.GetColorString());
            writer.WriteAttributeString("StrokeThickness", side.Width.ToString(CultureInfo.InvariantCulture));
            if (side.StyleEnum == BorderStyleEnum.Dotted)
                writer.WriteAttributeString("StrokeDashArray", "1 2");
            else if (side.StyleEnum == BorderStyleEnum.Dashed)
                writer.WriteAttributeString("StrokeDashArray", "3 4");
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Writes a report line's stroke.
    /// </summary>
    internal class LineDefinition
    {
        Line line;

        internal LineDefinition(Line line)
        {
            this.line = line;
        }

        internal void WriteStyles(XamlWriter writer)
        {
            StyleHelper.ApplyElementStyle(writer, "LINE", line.Style);
        }
    }

    /// <summary>
    /// A text box's font, which its runs fall back on: the text box's style where it sets one,
    /// else the report's default, Arial 10pt black.
    /// </summary>
    internal class FontDefinition
    {
        internal FontDefinition(TextBox textBox)
        {
            Style style = textBox.Style;
            FontFamily = style.FontFamily == null || string.IsNullOrEmpty(style.FontFamily.Value) ? "Arial" : style.FontFamily.Value;
            FontSize = style.FontSize == null || style.FontSize.Value == null ? new ReportSize("10pt") : style.FontSize.Value;
            Color = style.Color == null || style.Color.Value == null ? "Black" : style.Color.Value.ToString();
            FontWeight = style.FontWeight == null ? FontWeights.Normal : style.FontWeight.Value;
            FontStyle = style.FontStyle == null ? FontStyles.Normal : style.FontStyle.Value;
            TextDecoration = style.TextDecoration == null ? TextDecorations.None : style.TextDecoration.Value;
        }

        internal string FontFamily { get; private set; }
        internal ReportSize FontSize { get; private set; }
        internal string Color { get; private set; }
        internal FontWeights FontWeight { get; private set; }
        internal FontStyles FontStyle { get; private set; }
        internal TextDecorations TextDecoration { get; private set; }
    }
}
