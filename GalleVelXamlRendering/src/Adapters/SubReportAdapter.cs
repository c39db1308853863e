/*
 * Draws an embedded sub-report inside its own named Grid by handing the sub-report's body to a
 * BodyAdapter with a fresh context, then records how much page height that body used. When the
 * sub-report has no processed Report, it writes a red error box at the cell's canvas position, or
 * a plain text block with the no-rows message. Any exception during writing becomes the same red
 * box showing the exception message, so one failing sub-report does not abort the page.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;
using System;
using System.Security;

namespace GalleVel.XamlRendering.Adapters
{
    // Adapter for a SubReport
    internal class SubReportAdapter : ReportItemAdapter
    {
        protected override void WriteInternal(XamlWriter writer, Context context)
        {
            int depth = writer.Depth;
            try
            {
                if (this.SubReport.Report == null)
                {
                    string header = "Subreport Processing Error";

                    // When the instance is a SubReportInstance, a box is written only if it was
                    // processed with an error; otherwise this branch writes nothing.
                    if (((this.ReportItem.Instance != null && this.ReportItem.Instance is SubReportInstance subReportInstance)))
                    {
                        if (subReportInstance != null && subReportInstance.ProcessedWithError)
                        {
                            header = "Error: " + subReportInstance.ErrorCode.ToString() + " for Report Name:" + (this.SubReport.ReportName == null ? "" : this.SubReport.ReportName);
                            // The text is placed into an attribute by string formatting, so
                            // SecurityElement.Escape is needed to keep quotes and angle brackets
                            // from breaking the markup.
                            writer.WriteRaw(string.Format("<Border Background=\"Red\" Canvas.Left=\"{0}\" Canvas.Top=\"{1}\"><TextBlock Text=\"{2}\"/></Border>", context.CellInfo.Left.ToString(), context.CellInfo.Top.ToString(), SecurityElement.Escape(header)));
                        }
                    }
                    else if (this.SubReport.NoRowsMessage != null && !string.IsNullOrEmpty(this.SubReport.NoRowsMessage.Value))
                    {
                        header = this.SubReport.NoRowsMessage.Value;
                        writer.WriteRaw(string.Format("<TextBlock Text=\"{2}\" Canvas.Left=\"{0}\" Canvas.Top=\"{1}\" />", context.CellInfo.Left.ToString(), context.CellInfo.Top.ToString(), SecurityElement.Escape(header)));
                    }
                    else
                        writer.WriteRaw(string.Format("<Border Background=\"Red\" Canvas.Left=\"{0}\" Canvas.Top=\"{1}\"><TextBlock Text=\"{2}\"/></Border>", context.CellInfo.Left.ToString(), context.CellInfo.Top.ToString(), SecurityElement.Escape(header)));

                    // Returning here keeps the body path from running when there is no report.
                    return;
                }

                BodyAdapter ba = new BodyAdapter(this.SubReport.Report.Body, this.SubReport.Report.Page.PageWidth);

                writer.WriteStartElement("Grid");

                // One GUID with dashes stripped feeds both the element name, prefixed i, and the
                // CanvasItems key, prefixed c.
                var guid = Guid.NewGuid().ToString();
                writer.WriteAttributeString("x:Name", "i" + guid.Replace("-", ""));
                if (context.CellInfo.UsePadding)
                {
                    // The stored value is left|top|width|height, with width and height rounded to
                    // pixels.
                    writer.Document.CanvasItems.Add("c" + guid.Replace("-", ""), context.CellInfo.Left.ToString() + "|" + context.CellInfo.Top.ToString() + "|" + XamlWriter.ToRoundPixels(this.ReportItem.Width).ToString() + "|" + XamlWriter.ToRoundPixels(this.ReportItem.Height).ToString());
                    context.CellInfo.WriteCanvasAttributes(writer);
                }
                else
                {
                    context.CellInfo.WriteGridAttributes(writer, this.ReportItem.ZIndex);
                }

                if (!string.IsNullOrEmpty(this.DocumentMapLabel))
                {
                    // The first sub-report carrying a label claims it; later duplicates are
                    // ignored, which also avoids an exception from Dictionary.Add.
                    if (!writer.Document.Bookmarks.ContainsKey(this.DocumentMapLabel))
                        writer.Document.Bookmarks.Add(this.DocumentMapLabel, new string[] { "", "0", context.PageInfo.PageNumber.ToString() });
                }
                if (context.WriteSize) { StyleHelper.WriteTopLeftAlignment(writer); }
                StyleHelper.WriteBackground(writer, ReportItem);

                // The child context starts at cell 0,0 with the parent's free height and page
                // breaking disabled, so the body writes relative to this Grid.
                Context c = new Context(new PageInfo(context.PageInfo, context.PageInfo.FreeHeight, context.PageInfo.Width, false), new CellInfo(0, 0));
                ba.Write(writer, c, true);
                // The change in free height across the body write is the height it consumed; for
                // example, 200 mm free before and 150 mm after gives 50 mm, converted to pixels.
                context.CellInfo.HeightCorrection = (int)XamlWriter.MillimetersToPixels(Math.Abs(context.PageInfo.FreeHeight.ToMillimeters() - c.PageInfo.FreeHeight.ToMillimeters()));
                if (context.CellInfo.HeightCorrection < 0)
                    context.CellInfo.HeightCorrection = 0;
                StyleHelper.WriteBorders(writer, ReportItem);
                writer.WriteEndElement();

            }
            catch (Exception e)
            {
                // The Grid and whatever the body left open in it are closed first, so the red box
                // takes the sub-report's place. The exception message goes through the same
                // escaping and the same red box layout as the error path.
                while (writer.Depth > depth)
                    writer.WriteEndElement();
                writer.WriteRaw(string.Format("<Border Background=\"Red\" Canvas.Left=\"{0}\" Canvas.Top=\"{1}\"><TextBlock Text=\"{2}\"/></Border>", context.CellInfo.Left.ToString(), context.CellInfo.Top.ToString(), SecurityElement.Escape(e.Message)));
            }
        }

        internal SubReport SubReport
        {
            get
            {
                return (SubReport)ReportItem;
            }
        }
    }
}
