/*
 * Lays out the report items of a body, a page section or a rectangle on a Canvas, each where the
 * report puts it, and pages them: an item that does not fit the page's free height is left for
 * the next page and written there, moved up by what went before. An item that still has content
 * after it is written (a tablix that continues) stays for the next page too. A page section
 * writes all its items on every page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    internal class ReportItemCollectionAdapter
    {
        object parent;
        List<ReportItem> sorted;
        List<ReportItem> pending;
        Dictionary<ReportItem, IAdapter> adapters = new Dictionary<ReportItem, IAdapter>();
        double offset = 0;

        internal ReportItemCollectionAdapter(object parent, ReportItemCollection items)
        {
            this.parent = parent;
            this.Items = items;
            this.sorted = items.OrderBy(item => Millimeters(item.Top)).ToList();
            this.pending = new List<ReportItem>(sorted);
        }

        internal ReportItemCollection Items { get; private set; }

        internal bool CanWrite(Context context)
        {
            return pending.Count > 0;
        }

        internal void Write(XamlWriter writer, Context context, bool isMainElement)
        {
            // A page section prints all its items on every page.
            if (parent is PageSection)
            {
                pending = new List<ReportItem>(sorted);
                adapters.Clear();
            }
            double freeHeight = context.PageInfo.FreeHeight.ToMillimeters();
            List<ReportItem> onPage = new List<ReportItem>();
            foreach (ReportItem item in pending)
            {
                IAdapter adapter = GetAdapter(writer, item);
                PageBreakLocation pageBreak = adapter.GetPageBreak();
                bool breakBefore = pageBreak == PageBreakLocation.Start || pageBreak == PageBreakLocation.StartAndEnd;
                if (onPage.Count > 0 && context.PageInfo.AllowBreakPage
                    && (breakBefore || Millimeters(item.Top) - offset + Millimeters(item.Height) > freeHeight))
                    break;
                onPage.Add(item);
                if (context.PageInfo.AllowBreakPage && pageBreak != PageBreakLocation.None && !breakBefore)
                    break;
            }

            double usedHeight = onPage.Count == 0 ? 0 : onPage.Max(item => Millimeters(item.Top) - offset + Millimeters(item.Height));
            writer.WriteStartElement("Canvas");
            if (parent is Body || parent is PageSection)
                context.CellInfo.WriteGridAttributes(writer, 0);
            writer.WriteAttributeString("Width", XamlWriter.SizeToString(parent is ReportItem ? ((ReportItem)parent).Width : context.PageInfo.Width));
            writer.WriteAttributeString("Height", ((int)XamlWriter.MillimetersToPixels(usedHeight)).ToString());

            foreach (ReportItem item in onPage)
            {
                IAdapter adapter = GetAdapter(writer, item);
                if (adapter.CanWrite(context))
                {
                    double top = Millimeters(item.Top) - offset;
                    CellInfo cell = new CellInfo(-1, -1, 1, 1, (int)XamlWriter.MillimetersToPixels(top), (int)XamlWriter.MillimetersToPixels(Millimeters(item.Left)), item.ZIndex, true);
                    // The item has the page below its top.
                    PageInfo below = new PageInfo(context.PageInfo, ReportSize.FromMillimeters(Math.Max(0, freeHeight - top)), context.PageInfo.Width, context.PageInfo.AllowBreakPage);
                    adapter.Write(writer, new Context(new Context(context, below), cell), false);
                }
                if (!adapter.CanWrite(context))
                    pending.Remove(item);
            }
            writer.WriteEndElement();

            // What is left starts at the top of the next page.
            if (pending.Count > 0)
                offset = Math.Max(offset, pending.Min(item => Millimeters(item.Top)));
            context.PageInfo.FreeHeight = ReportSize.FromMillimeters(Math.Max(0, freeHeight - usedHeight));
        }

        private IAdapter GetAdapter(XamlWriter writer, ReportItem item)
        {
            IAdapter adapter;
            if (!adapters.TryGetValue(item, out adapter))
                adapters[item] = adapter = writer.CreateReportItemAdapter(item);
            return adapter;
        }

        private static double Millimeters(ReportSize size)
        {
            return size == null ? 0 : size.ToMillimeters();
        }
    }

    /// <summary>
    /// Writes nothing: the adapter for an item kind the writer doesn't know.
    /// </summary>
    internal class EmptyAdapter : ReportItemAdapter
    {
        protected override void WriteInternal(XamlWriter writer, Context context)
        {
        }
    }

    /// <summary>
    /// Writes the body into markup of its own first, so that what the header and footer show is
    /// evaluated, then writes that markup in the body's place.
    /// </summary>
    internal class Buffer
    {
        BodyAdapter body;
        string markup = "";

        internal Buffer(BodyAdapter body)
        {
            this.body = body;
        }

        internal void Write(XamlWriter writer, Context context, bool isMainElement)
        {
            XamlWriter buffered = new XamlWriter(writer) { Report = writer.Report, ReportName = writer.ReportName };
            System.IO.StringWriter text = new System.IO.StringWriter();
            buffered.Writer = new System.Xml.XmlTextWriter(text);
            buffered.WriteStartElement("Buffer");
            body.Write(buffered, context, isMainElement);
            buffered.WriteString("");
            buffered.WriteEndElement();
            buffered.Flush();
            string written = text.ToString();
            markup = written.Substring("<Buffer>".Length, written.Length - "<Buffer></Buffer>".Length);
        }

        internal void ReWrite(XamlWriter writer)
        {
            writer.WriteRaw(markup);
        }
    }
}
