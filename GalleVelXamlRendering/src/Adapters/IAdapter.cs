/*
 * Contract for elements that check whether they can render, report their page break, and write
 * themselves as XAML.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    internal interface IAdapter
	{
		bool CanWrite(Context context);
        PageBreakLocation GetPageBreak();
        void Write(XamlWriter writer, Context context, bool isMainElement);
    }

}
