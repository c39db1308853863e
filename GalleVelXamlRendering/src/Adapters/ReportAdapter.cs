/*
 * Lays out one report page as an outer Grid whose margin columns and rows surround a central Grid
 * that holds the page header, body and page footer in rows 0, 1 and 2. The constructor derives the
 * usable body size from the interactive page size minus the margins and, for height, minus the
 * header and footer. Write is called once per page; the body adapter keeps its progress between
 * calls, CanWrite reports whether more body remains, and isFirstPage is cleared after the first
 * call. The body is written into a Buffer before the header, then replayed, so that the header
 * knows whether the page is the last one and the values its expressions use.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;
using System;

namespace GalleVel.XamlRendering.Adapters
{
    // Adapter for a Report
    internal class ReportAdapter : IAdapter
    {
        BodyAdapter body;
        PageSectionAdapter footer;
        PageSectionAdapter header;
        ReportSize adjustedWidth;
        ReportSize adjustedHeight;
        /// <summary>
        /// True until the first Write finishes; it decides first-page printing of the header and
        /// footer.
        /// </summary>
        bool isFirstPage = true;

        internal ReportAdapter(Report report)
        {
            this.Report = report;

            // Example: an interactive height of 279.4 mm, margins of 25.4 mm each, a 20 mm header
            // and a 15 mm footer leave 279.4 - 50.8 - 15 - 20 = 193.6 mm for the body.
            this.adjustedHeight = ReportSize.FromMillimeters
            (
                (this.Report.Page.InteractiveHeight.ToMillimeters() - this.Report.Page.TopMargin.ToMillimeters() - this.Report.Page.BottomMargin.ToMillimeters()) - (Report.Page.PageFooter == null ? 0f : this.Report.Page.PageFooter.Height.ToMillimeters()) - (Report.Page.PageHeader == null ? 0f : this.Report.Page.PageHeader.Height.ToMillimeters())
            );

            // Likewise, 215.9 mm minus two 25.4 mm margins gives 165.1 mm.
            this.adjustedWidth = ReportSize.FromMillimeters(this.Report.Page.InteractiveWidth.ToMillimeters() - this.Report.Page.RightMargin.ToMillimeters() - this.Report.Page.LeftMargin.ToMillimeters());

            this.header = new PageSectionAdapter(report.Page.PageHeader, this.adjustedWidth);

            this.body = new BodyAdapter(this.Report.Body, this.adjustedWidth);

            this.footer = new PageSectionAdapter(report.Page.PageFooter, this.adjustedWidth);
        }

        // Determines if there is still content to write
        public bool CanWrite(Context context)
        {
            return this.body.CanWrite(context);
        }

        public PageBreakLocation GetPageBreak()
        {
            return PageBreakLocation.None;
        }

        /// <summary>
        /// A missing section never renders, and on a middle page a section always renders. On a
        /// first page that is not also the last, only PrintOnFirstPage shows it; on the last page,
        /// PrintOnLastPage decides unless a first page already matched. For example, a one-page
        /// report with PrintOnFirstPage false and PrintOnLastPage true renders the section.
        /// </summary>
        private bool IsRender(PageSectionAdapter psa, bool isFirstPage, bool isLastPage)
        {
            if (psa.PageSection != null)
            {
                if (isFirstPage || isLastPage)
                {

                    if (psa.PageSection.PrintOnFirstPage && isFirstPage)
                        return true;
                    if (psa.PageSection.PrintOnLastPage)
                        return isLastPage;
                    else
                        return false;
                }
                return true;
            }
            return false;
        }

        public void Write(XamlWriter writer, Context context, bool isMainElement)
        {
            writer.WriteStartElement("Grid");
            writer.WriteAttributeString("x:Name", "Page" + context.PageInfo.PageNumber.ToString());
            writer.WriteAttributeString("Background", "White");

            // The page grid passes -1 as its z-index argument.
            context.CellInfo.WriteGridAttributes(writer, -1);
            writer.WriteStartElement("Border");
            writer.WriteAttributeString("BorderBrush", "Black");
            writer.WriteAttributeString("BorderThickness", "1");

            writer.WriteStartElement("Grid");//Корневой грид
            writer.WriteStartElement("Grid.ColumnDefinitions");//Дефинит гридов горизонтально
            writer.WriteStartElement("ColumnDefinition");//бордер левый
            writer.WriteAttributeSize("Width", writer.Report.Page.LeftMargin);
            writer.WriteEndElement();
            writer.WriteStartElement("ColumnDefinition");//центральный грид
            writer.WriteAttributeString("Width", "Auto");
            writer.WriteEndElement();
            writer.WriteStartElement("ColumnDefinition");//бордер правый
            writer.WriteAttributeSize("Width", writer.Report.Page.RightMargin);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("Grid.RowDefinitions");//Дефинит грида вертикально
            writer.WriteStartElement("RowDefinition");//бордер верхний
            writer.WriteAttributeSize("Height", writer.Report.Page.TopMargin);
            writer.WriteEndElement();
            writer.WriteStartElement("RowDefinition");//центральный грид
            writer.WriteAttributeString("Height", "Auto");
            writer.WriteEndElement();
            writer.WriteStartElement("RowDefinition");//бордер нижний
            writer.WriteAttributeSize("Height", writer.Report.Page.BottomMargin);
            writer.WriteEndElement();
            writer.WriteEndElement();

            // The central grid sits in row 1, column 1 of the margin grid, the Auto-sized cell
            // between the margins.
            writer.WriteStartElement("Grid");//Начало центрального грида
            writer.WriteAttributeString("x:Name", "MainReport" + context.PageInfo.PageNumber.ToString());
            writer.WriteAttributeString("Grid.Row", "1");
            writer.WriteAttributeString("Grid.Column", "1");

            XamlWriter.WriteBackgroundImage(writer, XamlWriter.ToPixels(this.Report.Page.PageWidth), XamlWriter.ToPixels(this.Report.Page.PageHeight), Report.Page.Style, 0, 0, 4, 0);

            StyleHelper.WriteBackground(writer, this.Report.Page);

            // Set up the page header & footer context with adjusted height/widths
            // The body context uses the adjusted size and keeps the caller's break permission;
            // CellInfo(1, 0) places the body in the middle row.
            Context pageContext = new Context(new PageInfo(context.PageInfo, adjustedHeight, adjustedWidth, context.PageInfo.AllowBreakPage), new CellInfo(1, 0));
            // The body is written through the Buffer first, so that whether this is the last page,
            // and the report values used by header and footer expressions, are known before the
            // header is drawn; ReWrite is then called in the body's place instead of writing the
            // body a second time.
            Buffer buffer = new Buffer(body);
            buffer.Write(writer, pageContext, true);

            ReportSize[] heights = new ReportSize[] { this.header.Height, body.Height, footer.Height };

            // The page counts as last when the body has nothing left to write after this page.
            bool isLastPage = !CanWrite(context);
            // Render the page header
            if (IsRender(this.header, isFirstPage, isLastPage))
            {
                this.header.Write(writer, new Context(new PageInfo(context.PageInfo, this.header.Height, adjustedWidth, false), new CellInfo(0, 0)), true);
                // The collected heights become the MinHeight of the three rows; a skipped section
                // gets a zero-height row so row indices stay 0, 1 and 2.
                heights[0] = this.header.Height;
            }
            else
            {
                heights[0] = ReportSize.FromMillimeters(0d);
            }
            // Now render the report during the normal fashion
            buffer.ReWrite(writer);

            // Render the page footer
            if (IsRender(this.footer, isFirstPage, isLastPage))
            {
                this.footer.Write(writer, new Context(new PageInfo(context.PageInfo, this.footer.Height, adjustedWidth, false), new CellInfo(2, 0)), true);
                heights[2] = this.footer.Height;
            }
            else
            {
                heights[2] = ReportSize.FromMillimeters(0d);
            }

            StyleHelper.WriteBorders(writer, this.Report.Page);
            // The heights array is ordered header, body, footer to match the rows used by each
            // section's CellInfo.
            WriteRowDefinitions(writer, heights);
            WriteColDefinitions(writer);
            // These three ends close the central grid, the margin grid and the Border, in that
            // order.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            isFirstPage = false;
        }

        private void WriteColDefinitions(XamlWriter writer)
        {
            writer.WriteStartElement("Grid.ColumnDefinitions");
            writer.WriteStartElement("ColumnDefinition");
            // The minimum width equals the printable width (165.1 mm in the example above), while
            // Auto lets wider content grow the column.
            writer.WriteAttributeSize("MinWidth", ReportSize.FromMillimeters(Report.Page.InteractiveWidth.ToMillimeters() - Report.Page.LeftMargin.ToMillimeters() - Report.Page.RightMargin.ToMillimeters()));
            writer.WriteAttributeString("Width", "Auto");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one Auto row per height, each with that height as its minimum; an empty array
        /// writes no row definitions at all.
        /// </summary>
        private void WriteRowDefinitions(XamlWriter writer, params ReportSize[] heights)
        {
            if (heights.Length > 0)
            {
                writer.WriteStartElement("Grid.RowDefinitions");
                foreach (ReportSize rs in heights)
                {
                    writer.WriteStartElement("RowDefinition");
                    writer.WriteAttributeSize("MinHeight", rs);
                    writer.WriteAttributeString("Height", "Auto");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        // Returns the underlying Report representation
        internal Report Report { get; private set; }
    }
}
