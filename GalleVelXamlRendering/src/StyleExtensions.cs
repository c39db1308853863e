/*
 * Reads a report item's style as the XAML writer needs it: alignments, line and border styles,
 * colours, widths and paddings, with the report's defaults where a value is unset.
 */
using System.Collections.Generic;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering
{
    internal static class StyleExtensions
    {
        internal static TextAlignmentEnum GetTextAlign(this Style style)
        {
            // An unset TextAlign is read as Default. Default, and any value other than Left,
            // Center or Right, becomes None, which TextBlockStyleAdapter treats as writing no
            // alignment.
            switch (style.TextAlign == null ? TextAlignments.Default : style.TextAlign.Value)
            {
                case TextAlignments.Left: return TextAlignmentEnum.Left;
                case TextAlignments.Center: return TextAlignmentEnum.Center;
                case TextAlignments.Right: return TextAlignmentEnum.Right;
                default: return TextAlignmentEnum.None;
            }
        }

        /// <summary>
        /// The XAML VerticalAlignment value, "" when unset.
        /// </summary>
        internal static string GetVerticalAlign(this Style style)
        {
            // Middle maps to XAML's Center. An unset or Default value gives "", which
            // TextBlockGridStyleAdapter replaces with Center.
            switch (style.VerticalAlign == null ? VerticalAlignments.Default : style.VerticalAlign.Value)
            {
                case VerticalAlignments.Top: return "Top";
                case VerticalAlignments.Middle: return "Center";
                case VerticalAlignments.Bottom: return "Bottom";
                default: return "";
            }
        }

        /// <summary>
        /// A line is drawn solid unless its style says otherwise.
        /// </summary>
        internal static BorderStyleEnum GetLineStyle(this Style style)
        {
            // Any other value goes by its enum name through GetBorderStyleEnum, so an explicit
            // None yields None and DashDot yields Dashed.
            if (style.Border.Style == null || style.Border.Style.Value == BorderStyles.Default)
                return BorderStyleEnum.Solid;
            return GetBorderStyleEnum(style.Border.Style.Value.ToString());
        }

        internal static string GetBorderColor(this Style style)
        {
            // Black when no colour is set; otherwise the colour's string form is written as the
            // brush value.
            return style.Border.Color == null || style.Border.Color.Value == null ? "Black" : style.Border.Color.Value.ToString();
        }

        internal static ReportSize GetBorderWidth(this Style style)
        {
            // Gives 1pt when no width is set; callers convert it to pixels themselves.
            return style.Border.Width == null || style.Border.Width.Value == null ? new ReportSize("1pt") : style.Border.Width.Value;
        }

        internal static string GetBackgroundColor(this Style style)
        {
            // Gives an empty string when unset, which StyleHelper.WriteBackground takes as no
            // background.
            return style.BackgroundColor == null || style.BackgroundColor.Value == null ? "" : style.BackgroundColor.Value.ToString();
        }

        /// <summary>
        /// Left, top, right and bottom paddings in pixels.
        /// </summary>
        internal static List<int> GetPaddings(this Style style)
        {
            // Each unset padding counts as 0. The order matches XAML's Thickness order, so
            // StyleHelper.SetMargins can join the list with commas.
            return new List<int> { ToPixels(style.PaddingLeft), ToPixels(style.PaddingTop), ToPixels(style.PaddingRight), ToPixels(style.PaddingBottom) };
        }

        internal static List<int> GetPaddings(this StyleInstance style)
        {
            // Same order as the Style overload, but read from the evaluated values of a style
            // instance.
            return new List<int> { XamlWriter.ToRoundPixels(style.PaddingLeft), XamlWriter.ToRoundPixels(style.PaddingTop), XamlWriter.ToRoundPixels(style.PaddingRight), XamlWriter.ToRoundPixels(style.PaddingBottom) };
        }

        internal static bool IsSetPaddings(this List<int> paddings)
        {
            // True when at least one side is non-zero; an all-zero list means no Margin needs
            // writing.
            return paddings.Exists(padding => padding != 0);
        }

        internal static BorderStyle GetBorderStyle(this Style style)
        {
            return new BorderStyle(style);
        }

        /// <summary>
        /// Matches on the enum's name. None and Default draw nothing, Dotted stays dotted, and the
        /// dash-dot kinds become Dashed. Every other name becomes Solid.
        /// </summary>
        internal static BorderStyleEnum GetBorderStyleEnum(string style)
        {
            switch (style)
            {
                case "None":
                case "Default":
                    return BorderStyleEnum.None;
                case "Dotted":
                    return BorderStyleEnum.Dotted;
                case "Dashed":
                case "DashDot":
                case "DashDotDot":
                    return BorderStyleEnum.Dashed;
                default:
                    return BorderStyleEnum.Solid;
            }
        }

        private static int ToPixels(ReportSizeProperty size)
        {
            // A null property counts as 0 pixels.
            return size == null ? 0 : XamlWriter.ToRoundPixels(size.Value);
        }
    }

    /// <summary>
    /// The border of a style: the common border, and each side where the style sets one.
    /// </summary>
    internal class BorderStyle
    {
        internal BorderStyle(Style style)
        {
            BorderWidth = XamlWriter.ToRoundPixels(style.GetBorderWidth());
            BorderColor = style.GetBorderColor();
            // Unlike GetLineStyle, an unset common style counts as None here, so the border draws
            // nothing unless a style is set. The width still defaults to 1pt before rounding.
            BorderStyleEnum = style.Border.Style == null ? BorderStyleEnum.None : StyleExtensions.GetBorderStyleEnum(style.Border.Style.Value.ToString());
            IsCustomBorder = IsSet(style.LeftBorder) || IsSet(style.TopBorder) || IsSet(style.RightBorder) || IsSet(style.BottomBorder);
            // Per-side objects are built only when some side sets a style, width or colour;
            // otherwise Left, Top, Right and Bottom stay null.
            if (IsCustomBorder)
            {
                Left = new BorderSide(this, BorderSideEnum.Left, style);
                Top = new BorderSide(this, BorderSideEnum.Top, style);
                Right = new BorderSide(this, BorderSideEnum.Right, style);
                Bottom = new BorderSide(this, BorderSideEnum.Bottom, style);
            }
        }

        private static bool IsSet(Border border)
        {
            // A side counts as set when it exists and has at least one of style, width or colour.
            return border != null && (border.Style != null || border.Width != null || border.Color != null);
        }

        internal int BorderWidth { get; private set; }
        internal string BorderColor { get; private set; }
        internal BorderStyleEnum BorderStyleEnum { get; private set; }
        internal bool IsCustomBorder { get; private set; }
        internal BorderSide Left { get; private set; }
        internal BorderSide Top { get; private set; }
        internal BorderSide Right { get; private set; }
        internal BorderSide Bottom { get; private set; }
    }
}
