/*
 * Carries the shared rendering state that adapters receive: page info, the current cell, a
 * first-page-row flag and whether to write sizes. The copy constructors swap in a new cell or page
 * and keep the other values. Every constructor sets ShowCanvasAttributes to false.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    internal class Context
    {
        internal Context(Context context, CellInfo cellInfo)
        {
            this.PageInfo = context.PageInfo;
            this.CellInfo = cellInfo;
            this.IsFirstPageRow = context.IsFirstPageRow;
            this.WriteSize = context.WriteSize;
            this.ShowCanvasAttributes = false;
        } 

        internal Context(Context context, PageInfo pageInfo)
        {
            this.PageInfo = pageInfo;
            this.CellInfo = context.CellInfo;
            this.IsFirstPageRow = context.IsFirstPageRow;
            this.WriteSize = context.WriteSize;
            this.ShowCanvasAttributes = false;
        }

        /// <summary>
        /// IsFirstPageRow keeps its default of false here, and WriteSize starts as true.
        /// </summary>
        internal Context(PageInfo pageInfo, CellInfo cellInfo)
        {
            this.PageInfo = pageInfo;
            this.CellInfo = cellInfo;
            this.WriteSize = true;
            this.ShowCanvasAttributes = false;
        }

        internal CellInfo CellInfo { get; private set; }
        internal bool IsFirstPageRow { get; set;  }
        internal PageInfo PageInfo { get; private set; }
        internal bool WriteSize { get; set; }
        internal bool ShowCanvasAttributes { get; set; }
    }
}
