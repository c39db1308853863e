/*
 * Holds the state of the page being laid out: its number, the free height left, the available
 * width and whether a break is allowed. Nested adapters can pass this state down. The copying
 * constructor keeps only the page number from its source and takes new free height, width and
 * break values, so a child can get its own view of the same page. FreeHeight and Width can change
 * after construction; the page number and the break flag cannot.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    /// <summary>
    /// Used to store information about the currently being processed page.
    /// Useful when XAML adapters are processed recursively.
    /// </summary>
    internal class PageInfo
    {
        /// <summary>
        /// Flag to indicate if page break is allowed.
        /// </summary>
        internal bool AllowBreakPage
        {
            get;
            private set;
        }

        /// <summary>
        /// Free available height on the page.
        /// </summary>
        internal ReportSize FreeHeight
        {
            get;
            set;
        }

        /// <summary>
        /// Available width on the page.
        /// </summary>
        internal ReportSize Width
        {
            get;
            set;
        }

        /// <summary>
        /// Number of the current page.
        /// </summary>
        internal int PageNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructor of the PageInfo.
        /// </summary>
        /// <param name="pageInfo">PageInfo to be shallow copied.</param>
        /// <param name="freeHeight"> Free available height on the page.</param>
        /// <param name="width">Available width on the page.</param>
        /// <param name="isBreakPage">Flag to indicate if page break is allowed.</param>
        internal PageInfo(PageInfo pageInfo, ReportSize freeHeight, ReportSize width, bool isBreakPage)
        {
            // Only the page number comes from the source, and its other values are replaced by the
            // arguments; a null source throws here.
            this.PageNumber = pageInfo.PageNumber;
            this.FreeHeight = freeHeight;
            this.Width = width;
            this.AllowBreakPage = isBreakPage;
        }

        /// <summary>
        /// Constructor of the PageInfo.
        /// </summary>
        /// <param name="pageNumber">Page number.</param>
        /// <param name="freeHeight"> Free available height on the page.</param>
        /// <param name="width">Available width on the page.</param>
        /// <param name="isBreakPage">Flag to indicate if page break is allowed.</param>
        internal PageInfo(int pageNumber, ReportSize freeHeight, ReportSize width, bool isBreakPage)
        {
            // The page number is stored as given, with no range check.
            this.PageNumber = pageNumber;
            this.FreeHeight = freeHeight;
            this.Width = width;
            this.AllowBreakPage = isBreakPage;
        }
    }
}
