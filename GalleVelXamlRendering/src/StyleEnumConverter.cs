/*
 * Maps the reporting engine's style enumerations to small byte codes that are written into the
 * output. Each overload is a switch that gives the listed members codes from 1 upward and sends
 * every unlisted member to 0. So 0 means only "not one of the listed values", and several
 * different settings can share it. BorderStyles alone returns a nullable byte and keeps null for
 * Default, so an unset border can be told apart from an unlisted one. The numbers are what gets
 * serialized, so changing or reordering any case changes the written output.
 */
using System;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering
{
    /// <summary>
    /// Convert SSRS enum values into custom values we use for serializing.
    /// We do this to keep the serialization values more efficient (potentially 
    /// not as much of an issue with a Zip output packager) and to avoid coupling 
    /// to SSRS enum types.
    /// </summary>
    internal static class StyleEnumConverter
    {
        /// <summary>
        /// Translates BorderStyles enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte? Translate(BorderStyles aValue)
        {
            // BorderStyles has three kinds of outcome: null for Default, 1 to 4 for the four
            // listed styles, and 0 for any other member.
            switch (aValue)
            {
                case BorderStyles.Default:
                    // Null rather than 0, so an unset border style stays distinct from a style
                    // that is simply not listed.
                    return null;
                case BorderStyles.Dotted:
                    return 1;
                case BorderStyles.Dashed:
                    return 2;
                case BorderStyles.Solid:
                    return 3;
                case BorderStyles.Double:
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates BackgroundRepeatTypes enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(BackgroundRepeatTypes aValue)
        {
            // Clip is 1, RepeatX 2 and RepeatY 3; every other repeat setting collapses to 0.
            switch (aValue)
            {
                case BackgroundRepeatTypes.Clip:
                    return 1;
                case BackgroundRepeatTypes.RepeatX:
                    return 2;
                case BackgroundRepeatTypes.RepeatY:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates Calendars enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(Calendars aValue)
        {
            // Twelve calendars get codes 1 to 12 in the order written here, not in the enum's own
            // order. For example, Korean is 9, Julian 10 and Taiwan 11. Any calendar not listed
            // maps to 0.
            switch (aValue)
            {
                case Calendars.GregorianArabic:
                    return 1;
                case Calendars.GregorianMiddleEastFrench:
                    return 2;
                case Calendars.GregorianTransliteratedEnglish:
                    return 3;
                case Calendars.GregorianTransliteratedFrench:
                    return 4;
                case Calendars.GregorianUSEnglish:
                    return 5;
                case Calendars.Hebrew:
                    return 6;
                case Calendars.Hijri:
                    return 7;
                case Calendars.Japanese:
                    return 8;
                case Calendars.Korean:
                    return 9;
                case Calendars.Julian:
                    return 10;
                case Calendars.Taiwan:
                    return 11;
                case Calendars.ThaiBuddhist:
                    return 12;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates Directions enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(Directions aValue)
        {
            // Only RTL is told apart; every other direction, default included, is written as 0.
            switch (aValue)
            {
                case Directions.RTL:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates FontStyles enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(FontStyles aValue)
        {
            // Only Italic gets a code of its own; every other font style shares 0.
            switch (aValue)
            {
                case FontStyles.Italic:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates FontWeights enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(FontWeights aValue)
        {
            // Codes 1 to 8 follow the listed weights from lightest to heaviest, so among listed
            // weights a larger code means a heavier font. For example, SemiBold is 5 and Bold is
            // 6. Unlisted weights give 0.
            switch (aValue)
            {
                case FontWeights.Thin:
                    return 1;
                case FontWeights.ExtraLight:
                    return 2;
                case FontWeights.Light:
                    return 3;
                case FontWeights.Medium:
                    return 4;
                case FontWeights.SemiBold:
                    return 5;
                case FontWeights.Bold:
                    return 6;
                case FontWeights.ExtraBold:
                    return 7;
                case FontWeights.Heavy:
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates ListStyle enum type into our custom byte value.
        /// </summary>
        /// <param name="listStyle">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(ListStyle listStyle)
        {
            // Numbered is 1 and Bulleted 2; any other list style is 0.
            switch (listStyle)
            {
                case ListStyle.Numbered:
                    return 1;
                case ListStyle.Bulleted:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates MarkupType enum type into our custom byte value.
        /// </summary>
        /// <param name="markupType">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(MarkupType markupType)
        {
            // Only HTML markup gets code 1; all other markup types share 0 and cannot be told
            // apart afterward.
            switch (markupType)
            {
                case MarkupType.HTML:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates TextAlignments enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(TextAlignments aValue)
        {
            // Left, Center and Right get 1 to 3 in that order; any other alignment is 0.
            switch (aValue)
            {
                case TextAlignments.Left:
                    return 1;
                case TextAlignments.Center:
                    return 2;
                case TextAlignments.Right:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates TextDecorations enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(TextDecorations aValue)
        {
            // Each decoration is a single value with its own code: Underline 1, Overline 2,
            // LineThrough 3, and anything else 0.
            switch (aValue)
            {
                case TextDecorations.Underline:
                    return 1;
                case TextDecorations.Overline:
                    return 2;
                case TextDecorations.LineThrough:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates UnicodeBiDiTypes enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(UnicodeBiDiTypes aValue)
        {
            // Embed is 1 and BiDiOverride 2; every other bidirectional setting is 0.
            switch (aValue)
            {
                case UnicodeBiDiTypes.Embed:
                    return 1;
                case UnicodeBiDiTypes.BiDiOverride:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates VerticalAlignments enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(VerticalAlignments aValue)
        {
            // Only Middle and Bottom are told apart, as 1 and 2; every other vertical alignment
            // shares 0.
            switch (aValue)
            {
                case VerticalAlignments.Middle:
                    return 1;
                case VerticalAlignments.Bottom:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Translates WritingModes enum type into our custom byte value.
        /// </summary>
        /// <param name="aValue">Value to translate.</param>
        /// <returns>Translated value.</returns>
        internal static byte Translate(WritingModes aValue)
        {
            // Vertical is the only writing mode with a code of its own; all others are 0.
            switch (aValue)
            {
                case WritingModes.Vertical:
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
