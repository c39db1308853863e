/*
 * Resolves one side of a report item's border into a color, a style and a whole-pixel width, and
 * formats them as strings for XAML output. Two constructors read a Border from the report object
 * model, either on its own or laid over an existing BorderSide that supplies every value the
 * Border leaves null; both fill the private fields behind Color, Style, Width and the string
 * helpers. A third constructor picks the Border for one side out of an element Style and falls
 * back per value to a BorderStyle, filling only BorderColor, BorderStyleEnum and BorderWidth. No
 * constructor fills both groups of state.
 */
using System.Globalization;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering
{
    /********************************************************************
     ***************************** BorderSide.cs ****************************
     ********************************************************************/

    #region BorderSide
    internal class BorderSide
    {
        /// <summary>
        /// Set by the first two constructors and by the setters below; GetColorString, the
        /// thickness strings and StyleEnum all read these fields.
        /// </summary>
        private ReportColor _color;
        private BorderStyles _style;
        int _width;

        /// <summary>
        /// Constructor that reads all values from the border item.
        /// </summary>
        internal BorderSide(Border border)
        {
            // The fallback passed to GetColor is the literal value itself, so a null literal color
            // stays null.
            _color = GetColor(border, border.Color.Value);
            _style = GetStyle(border);
            _width = GetWidth(border);
        }

        /// <summary>
        /// Constructor that uses a default border side to fill in any blank values.
        /// </summary>
        internal BorderSide(BorderSide defaultBorder, Border border)
        {
            // Start from the default side so that each property the Border leaves null keeps the
            // default's value; a Border with only Width set keeps the default color and style and
            // takes the new rounded width.
            _color = defaultBorder.Color;
            _style = defaultBorder.Style;
            _width = defaultBorder.Width;

            // The default color is also the fallback inside GetColor, so a color property that is
            // present but holds a null literal still keeps the default.
            if (null != border.Color)
                _color = GetColor(border, _color);

            if (null != border.Style)
                _style = GetStyle(border);

            if (null != border.Width)
                _width = GetWidth(border);
        }

        /// <summary>
        /// An expression color comes from the evaluated instance; otherwise the literal is used, or
        /// the supplied fallback when the literal is null.
        /// </summary>
        private ReportColor GetColor(Border value, ReportColor color)
        {
            if (value.Color.IsExpression)
                return value.Instance.Color;
            else
                return value.Color.Value != null ? value.Color.Value : color;
        }

        internal string GetColorString()
        {
            return _color.ToString();
        }

        /// <summary>
        /// Expression styles come from the evaluated instance and literal ones from the definition;
        /// unlike GetColor there is no fallback.
        /// </summary>
        private BorderStyles GetStyle(Border value)
        {
            if (value.Style.IsExpression)
                return value.Instance.Style;
            else
                return value.Style.Value;
        }

        /// <summary>
        /// None and Default draw nothing, Dotted stays dotted, the three dash variants become
        /// Dashed, and every other value falls to Solid.
        /// </summary>
        private BorderStyleEnum GetStyleEnum(BorderStyles style)
        {
            switch (style)
            {
                case BorderStyles.None:
                case BorderStyles.Default:
                    return BorderStyleEnum.None;
                case BorderStyles.Dotted:
                    return BorderStyleEnum.Dotted;
                case BorderStyles.Dashed:
                case BorderStyles.DashDot:
                case BorderStyles.DashDotDot:
                    return BorderStyleEnum.Dashed;
                default:
                    return BorderStyleEnum.Solid;
            }
        }

        internal string GetThicknessString()
        {
            // Half the pixel width: 1 gives "0.5", 3 gives "1.5", 4 gives "2". The invariant
            // culture keeps a period as the decimal separator whatever the thread culture is.
            return (_width == 1 ? 0.5 : _width / 2.0).ToString(CultureInfo.InvariantCulture);
        }

        internal string GetIncreasedThicknessString()
        {
            // Four times the pixel width as a whole-number string, so a width of 2 gives "8".
            return (_width * 4).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Both branches round through XamlWriter.ToRoundPixels, so fractional sizes are lost
        /// before the thickness strings halve or multiply them.
        /// </summary>
        private int GetWidth(Border value)
        {
            if (value.Width.IsExpression)
                return XamlWriter.ToRoundPixels(value.Instance.Width);
            else
                return XamlWriter.ToRoundPixels(value.Width.Value);
        }

        internal ReportColor Color
        {
            get { return _color; }
            set { _color = value; }
        }

        internal BorderStyles Style
        {
            get { return _style; }
            set { _style = value; }
        }

        internal BorderStyleEnum StyleEnum
        {
            // Mapped on every read, so a style changed through the Style setter shows up here at
            // once.
            get { return GetStyleEnum(_style); }
        }

        internal int Width
        {
            get { return _width; }
            set { _width = value; }
        }

        /// <summary>
        /// Default reads the shared Border and each other case reads its own side's Border. Width,
        /// color and style are resolved independently: a value comes from the element only when the
        /// side's Border, the property and its value are all non-null, otherwise from borderStyle.
        /// A Top border with a color but no width takes borderStyle.BorderWidth and the element's
        /// color string. IsExpression is never checked here, so only definition values are read. A
        /// sideEnum matching no case leaves all three properties at their defaults.
        /// </summary>
        internal BorderSide(BorderStyle borderStyle, BorderSideEnum sideEnum, Style elementStyle)
        {
            switch (sideEnum)
            {
                case BorderSideEnum.Default:                
                    // Switch sections share one scope in C#, so the later cases assign sizeProp
                    // without redeclaring it; each case assigns it before use.
                    ReportSizeProperty sizeProp = elementStyle.Border == null ? null : elementStyle.Border.Width;
                    // An element width is rounded to whole pixels, while the fallback from
                    // borderStyle is used as it is.
                    BorderWidth = (sizeProp == null || sizeProp.Value == null) ? borderStyle.BorderWidth : XamlWriter.ToRoundPixels(sizeProp.Value);                    
                    if (elementStyle.Border == null || elementStyle.Border.Color == null)                    
                        BorderColor = borderStyle.BorderColor;
                    else
                    {
                        ReportColorProperty colorProp = elementStyle.Border.Color;
                        // The color is kept as its string form here, not as a ReportColor as in
                        // the other constructors.
                        BorderColor = (colorProp == null || colorProp.Value == null) ? borderStyle.BorderColor : colorProp.Value.ToString();
                    }
                    if (elementStyle.Border == null || elementStyle.Border.Style == null)
                        BorderStyleEnum = borderStyle.BorderStyleEnum;
                    else
                    {
                        object styleProp = elementStyle.Border.Style.Value;
                        // Matched by its string form through StyleExtensions.GetBorderStyleEnum,
                        // not through GetStyleEnum.
                        BorderStyleEnum = (styleProp == null) ? borderStyle.BorderStyleEnum : StyleExtensions.GetBorderStyleEnum(styleProp.ToString());
                    }
                    break;
                case BorderSideEnum.Bottom:
                    sizeProp = elementStyle.BottomBorder == null ? null : elementStyle.BottomBorder.Width;
                    BorderWidth = (sizeProp == null || sizeProp.Value == null) ? borderStyle.BorderWidth : XamlWriter.ToRoundPixels(sizeProp.Value);
                    if (elementStyle.BottomBorder == null || elementStyle.BottomBorder.Color == null)
                        BorderColor = borderStyle.BorderColor;
                    else
                    {
                        ReportColorProperty colorProp = elementStyle.BottomBorder.Color;
                        BorderColor = (colorProp == null || colorProp.Value == null) ? borderStyle.BorderColor : colorProp.Value.ToString();
                    }
                    if (elementStyle.BottomBorder == null || elementStyle.BottomBorder.Style == null)
                        BorderStyleEnum = borderStyle.BorderStyleEnum;
                    else
                    {
                        object styleProp = elementStyle.BottomBorder.Style.Value;
                        BorderStyleEnum = (styleProp == null) ? borderStyle.BorderStyleEnum : StyleExtensions.GetBorderStyleEnum(styleProp.ToString());
                    }
                    break;
                case BorderSideEnum.Left:
                    sizeProp = elementStyle.LeftBorder == null ? null : elementStyle.LeftBorder.Width;
                    BorderWidth = (sizeProp == null || sizeProp.Value == null) ? borderStyle.BorderWidth : XamlWriter.ToRoundPixels(sizeProp.Value);
                    if (elementStyle.LeftBorder == null || elementStyle.LeftBorder.Color == null)
                        BorderColor = borderStyle.BorderColor;
                    else
                    {
                        ReportColorProperty colorProp = elementStyle.LeftBorder.Color;
                        BorderColor = (colorProp == null || colorProp.Value == null) ? borderStyle.BorderColor : colorProp.Value.ToString();
                    }
                    if (elementStyle.LeftBorder == null || elementStyle.LeftBorder.Style == null)
                        BorderStyleEnum = borderStyle.BorderStyleEnum;
                    else
                    {
                        object styleProp = elementStyle.LeftBorder.Style.Value;
                        BorderStyleEnum = (styleProp == null) ? borderStyle.BorderStyleEnum : StyleExtensions.GetBorderStyleEnum(styleProp.ToString());
                    }
                    break;
                case BorderSideEnum.Right:
                    sizeProp = elementStyle.RightBorder == null ? null : elementStyle.RightBorder.Width;
                    BorderWidth = (sizeProp == null || sizeProp.Value == null) ? borderStyle.BorderWidth : XamlWriter.ToRoundPixels(sizeProp.Value);
                    if (elementStyle.RightBorder == null || elementStyle.RightBorder.Color == null)
                        BorderColor = borderStyle.BorderColor;
                    else
                    {
                        ReportColorProperty colorProp = elementStyle.RightBorder.Color;
                        BorderColor = (colorProp == null || colorProp.Value == null) ? borderStyle.BorderColor : colorProp.Value.ToString();
                    }
                    if (elementStyle.RightBorder == null || elementStyle.RightBorder.Style == null)
                        BorderStyleEnum = borderStyle.BorderStyleEnum;
                    else
                    {
                        object styleProp = elementStyle.RightBorder.Style.Value;
                        BorderStyleEnum = (styleProp == null) ? borderStyle.BorderStyleEnum : StyleExtensions.GetBorderStyleEnum(styleProp.ToString());
                    }
    				break;
                case BorderSideEnum.Top:
                    sizeProp = elementStyle.TopBorder == null ? null : elementStyle.TopBorder.Width;
                    BorderWidth = (sizeProp == null || sizeProp.Value == null) ? borderStyle.BorderWidth : XamlWriter.ToRoundPixels(sizeProp.Value);
                    if (elementStyle.TopBorder == null || elementStyle.TopBorder.Color == null)
                        BorderColor = borderStyle.BorderColor;
                    else
                    {
                        ReportColorProperty colorProp = elementStyle.TopBorder.Color;
                        BorderColor = (colorProp == null || colorProp.Value == null) ? borderStyle.BorderColor : colorProp.Value.ToString();
                    }
                    if (elementStyle.TopBorder == null || elementStyle.TopBorder.Style == null)
                        BorderStyleEnum = borderStyle.BorderStyleEnum;
                    else
                    {
                        object styleProp = elementStyle.TopBorder.Style.Value;
                        BorderStyleEnum = (styleProp == null) ? borderStyle.BorderStyleEnum : StyleExtensions.GetBorderStyleEnum(styleProp.ToString());
                    }
                    break;
            }
        }

        /// <summary>
        /// Only the side-based constructor sets these; the other constructors leave them at their
        /// default values.
        /// </summary>
        internal string BorderColor { get; private set; }
        internal BorderStyleEnum BorderStyleEnum { get; private set; }
        internal int BorderWidth { get; private set; }
    }
    #endregion
}
