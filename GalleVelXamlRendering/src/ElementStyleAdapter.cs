/*
 * Picks a styling helper for a XAML element by its name and lets the caller apply a report item's
 * style through it. A caller gets a helper from CreateStyle and then calls ApplyStyle with a
 * writer and the item's Style. Any name that is not recognized gets a helper whose ApplyStyle
 * writes nothing, so CreateStyle never returns null and callers need no null check.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;


namespace GalleVel.XamlRendering
{
    /// <summary>
    /// Adapter between XAML element style.
    /// </summary>
    internal abstract class ElementStyleAdapter
    {
        /// <summary>
        /// Creates an element style.
        /// </summary>
        /// <param name="elementName">Name of the XAML element.</param>
        /// <returns>Style adapter for the element.</returns>
        internal static ElementStyleAdapter CreateStyle(string elementName)
        {
            // Names are compared after upper-casing in the invariant culture, so "TextRun" and
            // "textrun" both select the text run helper whatever the thread's culture; a null name
            // throws here before any case is tried.
            switch (elementName.ToUpperInvariant())
            {
                case "TEXTRUN":
                    return new TextRunStyleAdapter();
                case "TEXTBLOCK":
                    return new TextBlockStyleAdapter();
                case "TEXTBLOCKGRID":
                    return new TextBlockGridStyleAdapter();
                case "LINE":
                    return new LineStyleAdapter();
                default:
                    // Unrecognized names, including an empty one, get a helper that does nothing
                    // rather than null.
                    return new EmptyStyleAdapter();
            }
        }

        /// <summary>
        /// Applies report item style elements.
        /// </summary>
        /// <param name="writer">XAML writer.</param>
        /// <param name="style">Report item style elements.</param>
        internal abstract void ApplyStyle(XamlWriter writer, Style style);
    }

    /// <summary>
    /// Empty XAML style adapter (do nothing).
    /// </summary>
    internal class EmptyStyleAdapter : ElementStyleAdapter
    {
        /// <summary>
        /// Applies report item style elements.
        /// </summary>
        /// <param name="writer">XAML writer.</param>
        /// <param name="style">Report item style elements.</param>
        internal override void ApplyStyle(XamlWriter writer, Style style)
        {
        }
    }
}
