/*
 * Sizes and draws one page section. The constructor wraps the section's report items in a
 * collection adapter. Height is worked out from those items each time it is read. Write first
 * draws the section background at Width by Height pixels and then hands the items to the
 * collection adapter. CanWrite and Write both depend on that adapter, which exists only when a
 * non-null section was given. GetPageBreak always reports no break.
 */
using System;
using System.IO;
using Microsoft.ReportingServices.OnDemandReportRendering;


namespace GalleVel.XamlRendering.Adapters
{
    /// <summary>
    /// Adapter between XAML page section and PageSection.
    /// </summary>
    internal class PageSectionAdapter : IAdapter
    {
        /// <summary>
        /// PageSection to be adapted.
        /// </summary>
        internal PageSection PageSection
        {
            get;
            private set;
        }

        /// <summary>
        /// Width to be used by XAML.
        /// </summary>
        internal ReportSize Width
        {
            get;
            set;
        }

        /// <summary>
        /// Height to be used by XAML.
        /// </summary>
        internal ReportSize Height
        {
            get
            {
                // When item data exists, the height is the lowest bottom edge, Top plus Height in
                // millimeters, among qualifying items, starting from zero. For example, an item at
                // top 5 mm with height 10 mm and one at top 20 mm with height 4 mm give 24 mm.
                if (this.itemsAdapter != null && this.itemsAdapter.Items != null)
                {
                    ReportSize result = ReportSize.FromMillimeters(0);
                    foreach (ReportItem item in this.itemsAdapter.Items)
                    {
                        // An item raises the running maximum only when it has both Top and Height,
                        // is neither hidden nor currently hidden, and its bottom edge is strictly
                        // greater than the current result.
                        if ((item != null)
                            && (item.Height != null)
                            && (item.Top != null)
                            && ((item.Visibility == null) || !item.Visibility.Hidden.Value)
                            && ((item.Instance.Visibility == null) || !item.Instance.Visibility.CurrentlyHidden)
                            && (item.Top.ToMillimeters() + item.Height.ToMillimeters() > result.ToMillimeters()))
                        {
                            result = ReportSize.FromMillimeters(item.Top.ToMillimeters() + item.Height.ToMillimeters());
                        }
                    }
                    // This value is returned even when no item qualified, which gives zero instead
                    // of the section's declared height.
                    return result;
                }
                // This is reached only when there is no items adapter or no item list; the
                // section's own declared height is then used, or zero if it has none.
                if ((this.PageSection != null) && (this.PageSection.Height != null))
                {
                    return this.PageSection.Height;
                }
                return ReportSize.FromMillimeters(0);
            }
        }

        /// <summary>
        /// Adapter for embedded report items.
        /// </summary>
        private ReportItemCollectionAdapter itemsAdapter;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pageSection">PageSection to be adapted.</param>
        /// <param name="width">Section width.</param>
        internal PageSectionAdapter(PageSection pageSection, ReportSize width)
        {
            // Width is stored as given, while Height has no setter and is always derived.
            this.Width = width;
            this.PageSection = pageSection;

            if (pageSection != null)
            {
                // The adapter is created only for a non-null section; CanWrite, Height and Write
                // each check for it before use.
                this.itemsAdapter = new ReportItemCollectionAdapter(pageSection, pageSection.ReportItemCollection);
            }
        }

        /// <summary>
        /// Checks if the report item can be writtent on the current page.
        /// If the report item can be split, it can be written into several pages.
        /// But the greater restriction must be done in the method Write. 
        /// </summary>
        /// <param name="context">The Rendering context.</param>
        /// <returns>True if it is possible to write the item.</returns>
        public bool CanWrite(Context context)
        {
            // A section without an items adapter reports that nothing can be written; otherwise
            // the items adapter decides.
            return this.itemsAdapter != null && this.itemsAdapter.CanWrite(context);
        }

        /// <summary>
        /// Gets pageBreakLocation.
        /// </summary>
        /// <returns>Attribute to control behavior.</returns>
        public PageBreakLocation GetPageBreak()
        {
            // Page sections never request a page break of their own.
            return PageBreakLocation.None;
        }

        /// <summary>
        /// Writes XAML content.
        /// </summary>
        /// <param name="writer">Stream to be used for XAML content.</param>
        /// <param name="context">Drawing context.</param>
        /// <param name="isMainElement">Flag to indicate if the call is main call from XamlWriter(true) or
        /// is recursive call (false).</param>
        public void Write(XamlWriter writer, Context context, bool isMainElement)
        {
            // Write reads the section's Style without a null check, so it expects an adapter that
            // was built with a section.
            PageSection pageSection = this.PageSection;
            // The background is written before the items. The size is converted to pixels, and
            // Height is recomputed from the items at this call.
            XamlWriter.WriteBackgroundImage(
                    writer,
                    XamlWriter.ToPixels(this.Width),
                    XamlWriter.ToPixels(this.Height),
                    pageSection.Style,
                    -1,
                    -1,
                    -1,
                    -1);
            
            if (this.itemsAdapter != null)
            {
                // Write report items
                this.itemsAdapter.Write(writer, context, true);
            }
        }
    }
}
