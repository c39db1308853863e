/*
 * Writes a report line as a XAML Line spanning the item's width and height. It is placed either
 * absolutely on a canvas, with its cell position recorded in the document's CanvasItems, or in a
 * grid cell. A bookmark is added when the item has a document map label, and LineDefinition
 * supplies the stroke styles.
 */
using GalleVel.XamlRendering.Adapters;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    class LineAdapter : ReportItemAdapter
    {
        private Line _line;
        private LineInstance _lineInstance;

        protected override void WriteInternal(XamlWriter writer, Context context)
        {
            _line = this.ReportItem as Line;
            _lineInstance = this.ReportItem.Instance as LineInstance;

            writer.WriteStartElement("Line");
            if (ReportItem.Visibility != null && ReportItem.Visibility.Hidden.Value)
            {
                writer.WriteAttributeString("Visibility", "Collapsed");
            }
            string resourceName = System.Guid.NewGuid().ToString();
            writer.WriteAttributeString("x:Name", "i" + resourceName.Replace("-", ""));
            if (context.CellInfo.UsePadding)
            {
                // Keyed by "c" plus the same dashless GUID used in the element name; the value is
                // "left|top|width|height", with the sizes in whole pixels.
                writer.Document.CanvasItems.Add("c" + resourceName.Replace("-", ""), context.CellInfo.Left.ToString() + "|" + context.CellInfo.Top.ToString()+"|"+
                                        XamlWriter.ToRoundPixels(ReportItem.Width).ToString() + "|" + XamlWriter.ToRoundPixels(ReportItem.Height).ToString());
                context.CellInfo.WriteCanvasAttributes(writer);
            }
            else
            {
                context.CellInfo.WriteGridAttributes(writer, ReportItem.ZIndex);
            }

            if (!string.IsNullOrEmpty(DocumentMapLabel) && !writer.Document.Bookmarks.ContainsKey(DocumentMapLabel))
            {
                // Only the first item with a given label records a bookmark; the entry holds an
                // empty string, "0" and the page number.
                writer.Document.Bookmarks.Add(DocumentMapLabel, new string[3] { "", "0", context.PageInfo.PageNumber.ToString() });
            }

            writer.WriteAttributeString("X1", "0");
            // Slant swaps the Y ends. Without it the line runs from top-left (0,0) to bottom-right
            // (W,H); with it, from bottom-left (0,H) to top-right (W,0).
            if (!_line.Slant)
                writer.WriteAttributeString("Y1", "0");
            else
                writer.WriteAttributeString("Y2", "0");
            writer.WriteAttributeSize("X2", ReportItem.Width);
            if (_line.Slant)
                writer.WriteAttributeSize("Y1", ReportItem.Height);
            else
                writer.WriteAttributeSize("Y2", ReportItem.Height);

            LineDefinition lineDefinition = new LineDefinition(_line);
            lineDefinition.WriteStyles(writer);

            writer.WriteEndElement();
        }
    }
}
