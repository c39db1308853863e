/*
 * Adapts a report body for XAML output by handing its child items to a
 * ReportItemCollectionAdapter. Write first emits the body's background image, sized from the
 * caller-supplied width and the body's own height in pixels, and then writes the items. Whether
 * the body can be written depends only on its items.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    internal class BodyAdapter : IAdapter
    {
        ReportItemCollectionAdapter itemsAdapter;

        #region Properties
        /// <summary>
        /// Width is supplied by the caller, while Height is always read from the body.
        /// </summary>
        internal ReportSize Width { get; set; }
        internal ReportSize Height { get { return this.Body.Height; } }
        internal Body Body { get; private set; }
        #endregion

        #region Constructors
        internal BodyAdapter(Body body, ReportSize width)
        {
            this.Width = width;
            this.Body = body;
            this.itemsAdapter = new ReportItemCollectionAdapter(body, body.ReportItemCollection);
        }
        #endregion

        #region IAdapter Implementation
        public bool CanWrite(Context context)
        {
            return this.itemsAdapter.CanWrite(context);
        }

        public PageBreakLocation GetPageBreak()
        {
            // The body itself never requests a page break.
            return PageBreakLocation.None;
        }

        public void Write(XamlWriter writer, Context context, bool isMainElement)
        {
            // The background image is written before the children.
            XamlWriter.WriteBackgroundImage(writer, XamlWriter.ToPixels(this.Width), XamlWriter.ToPixels(this.Height), this.Body.Style, -1, -1, -1, -1);
            this.itemsAdapter.Write(writer, context, isMainElement);
        }
        #endregion
    }
}
