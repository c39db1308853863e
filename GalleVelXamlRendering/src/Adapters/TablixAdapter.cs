/*
 * Writes a tablix through a TablixRenderer that is created lazily once and kept for the adapter's
 * lifetime, so each call continues from where the previous page stopped.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    internal class TablixAdapter : ReportItemAdapter
    {
        TablixRenderer tr;
        

        public override bool CanWrite(Context context)
        {
            TryCreateRenderer();

            // Unlike the base class, writing is allowed again as long as the renderer reports more
            // content, which lets one tablix span several pages.
            if (!this.tr.CanNext)
                return false;

            if (ReportItem.Instance != null && ReportItem.Instance.Visibility != null && ReportItem.Instance.Visibility.CurrentlyHidden)
                return false;

            return true;
        }

        public override PageBreakLocation GetPageBreak()
        {
            DataRegion dr = (DataRegion)this.ReportItem;

            return dr.PageBreak == null ? PageBreakLocation.None : dr.PageBreak.BreakLocation;
        }

        internal void TryCreateRenderer()
        {
            if (this.tr == null)
                this.tr = new TablixRenderer((Tablix)ReportItem);
        }

        protected override void WriteInternal(XamlWriter writer, Context context)
        {
            context.ShowCanvasAttributes = true;

            TryCreateRenderer();

            // NeedsAdjustment is raised only for the duration of RenderPage and cleared
            // afterwards.
            writer.NeedsAdjustment = true;
            this.tr.RenderPage(writer, context);
            writer.NeedsAdjustment = false;
        }
    }
}
