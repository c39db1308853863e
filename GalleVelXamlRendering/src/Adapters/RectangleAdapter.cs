using System;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    internal class RectangleAdapter : ReportItemAdapter
    {
        ReportItemCollectionAdapter itemsAdapter;

        #region ReportItem Implementation
        public override PageBreakLocation GetPageBreak()
        {
            Rectangle rect = (Rectangle)ReportItem;
            if (rect.PageBreak == null)
                return PageBreakLocation.None;

            return rect.PageBreak.BreakLocation;
        }

        protected override void WriteInternal(XamlWriter writer, Context context)
        {
            // Ensure ItemsAdapter is initialised
            if (this.itemsAdapter == null)
                this.itemsAdapter = new ReportItemCollectionAdapter(this.ReportItem, ((Rectangle)this.ReportItem).ReportItemCollection);

            // Write the Grid starting element tag and set the width and height
            writer.WriteStartElement("Grid");
            writer.WriteAttributeSize("Width", this.ReportItem.Width);
            writer.WriteAttributeSize("Height", this.ReportItem.Height);
            string guid = System.Guid.NewGuid().ToString();
            if (context.CellInfo.UsePadding)
            {
                writer.WriteAttributeString("x:Name", "i" + guid.Replace("-", ""));
                writer.Document.CanvasItems.Add("c" + guid.Replace("-", ""), context.CellInfo.Left.ToString() + "|" + context.CellInfo.Top.ToString() + "|" + XamlWriter.ToRoundPixels(ReportItem.Width) + "|" + XamlWriter.ToRoundPixels(ReportItem.Height));
                context.CellInfo.WriteCanvasAttributes(writer);
            }
            else
            {
                context.CellInfo.WriteGridAttributes(writer, this.ReportItem.ZIndex);
                writer.WriteAttributeString("x:Name", "i" + guid.Replace("-", ""));
            }

            // Copy the report name as a Tag
            if (this.ReportItem != null && !string.IsNullOrEmpty(this.ReportItem.Name))
                writer.WriteAttributeString("Tag", this.ReportItem.Name);

            // Write the bookmark
            // we cannot have duplicate keys in the document map; obviously, this can lead to incorrect paging
            if (!string.IsNullOrEmpty(DocumentMapLabel) && !writer.Document.Bookmarks.ContainsKey(DocumentMapLabel))
                writer.Document.Bookmarks.Add(DocumentMapLabel, new string[] { "", "0", context.PageInfo.PageNumber.ToString() });

            // Write the ToolTip
            string toolTip = this.ReportItem.ToolTip.IsExpression ? this.ReportItem.Instance.ToolTip : this.ReportItem.ToolTip.Value;
            if (!string.IsNullOrEmpty(toolTip))
                writer.WriteAttributeString("ToolTipService.ToolTip", toolTip);

            // Write the Margin            
            StyleHelper.SetMargins(this.ReportItem, writer);

            // Write the background color
            string bgColor = this.ReportItem.Style.GetBackgroundColor();
            if (!string.IsNullOrEmpty(bgColor))
                writer.WriteAttributeString("Background", bgColor);

            // Write the background image
            XamlWriter.WriteBackgroundImage(writer,
                                      XamlWriter.ToPixels(this.ReportItem.Width),
                                      XamlWriter.ToPixels(this.ReportItem.Height),
                                      this.ReportItem.Style,
                                      0, 0, 0, 0);

            // Write the borders
            BorderDefinition borderDefinition = new BorderDefinition(this.ReportItem);
            borderDefinition.WriteBorders(writer);

            // Write the ReportItem's children
            bool hasItems = this.itemsAdapter.Items.Count > 0;
            if (hasItems)
            {
                Context itemsContext = new Context(context, new PageInfo(context.PageInfo, context.PageInfo.FreeHeight, context.PageInfo.Width, false));
                this.itemsAdapter.Write(writer, itemsContext, true);

                // Now that we are done (all children have been written out) ensure
                // that we store the FreeSpace value we found
                context.PageInfo.FreeHeight = itemsContext.PageInfo.FreeHeight;
            }

            // Write the ending Grid tag
            writer.WriteEndElement();
        }
        #endregion
    }
}
