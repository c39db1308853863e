/*
 * Base class for adapters that write one report item as XAML; subclasses supply WriteInternal and
 * this class decides whether the item still needs writing. Write sets a one-shot flag before
 * delegating, so after the first call CanWrite returns false and the item is emitted only once.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    internal abstract class ReportItemAdapter : IAdapter
    {
        bool isWrite = false;

        protected abstract void WriteInternal(XamlWriter writer, Context context);

        public virtual bool CanWrite(Context context)
        {
            if (isWrite)
                return false;

            // Items hidden by their current visibility are skipped entirely.
            if (ReportItem.Instance != null && ReportItem.Instance.Visibility != null && ReportItem.Instance.Visibility.CurrentlyHidden)
                return false;

            return true;
        }

        public virtual PageBreakLocation GetPageBreak()
        {
            return PageBreakLocation.None;
        }

        public void Write(XamlWriter writer, Context context, bool isMainElement)
        {
            isWrite = true;
            WriteInternal(writer, context);
        }

        public virtual ReportSize Height
        {
            get { return ReportItem.Height; }
        }

        internal ReportItem ReportItem
        {
            get;
            set;
        }

        public virtual string DocumentMapLabel
        {
            get
            {
                // The instance label, evaluated for this run, takes precedence over the
                // definition's label value.
                if (this.ReportItem.Instance != null)
                    return this.ReportItem.Instance.DocumentMapLabel;
                return ReportItem.DocumentMapLabel.Value;
            }
        }
    }
}
