/*
 * The example host: does the report server's part and no more. It builds a small report through
 * the server's object model (the stand-in in stubs/ReportServer), creates the renderer and calls
 * Render with a stream that writes to a file, and prints what came back.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using Microsoft.ReportingServices.Interfaces;
using Microsoft.ReportingServices.OnDemandReportRendering;
using GalleVel.XamlRendering;

public static class ExampleHost
{
    /// <summary>
    /// The optional first argument is the output path, which defaults to example.xaml in the
    /// current directory. The exit code is 1 only when Render throws; otherwise it is 0, whatever
    /// Render returned.
    /// </summary>
    static int Main(string[] args)
    {
        string output = args.Length > 0 ? args[0] : "example.xaml";
        Report report = BuildReport();
        try
        {
            Hashtable properties = new Hashtable();
            // The three collections are passed empty. The callback ignores all its arguments and
            // creates or truncates the same file on every call, so if several streams are
            // requested, each one overwrites the last.
            bool rendered = new XamlRenderer().Render(report, new NameValueCollection(), new NameValueCollection(), new NameValueCollection(), ref properties,
                (name, extension, encoding, mimeType, willSeek, operation) => File.Create(output));
            Console.WriteLine("Render returned " + rendered + "; the renderer wrote " + output + ":");
        }
        catch (Exception e)
        {
            Console.WriteLine("The renderer refused to start: " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
        // The file is read back only after Render has returned.
        Console.WriteLine(File.ReadAllText(output));
        return 0;
    }

    /// <summary>A letter-sized report: header, footer and a body with one of each kind of item.</summary>
    public static Report BuildReport()
    {
        // Every size is an inch string parsed by ReportSize. The body is 5in tall.
        Report report = new Report { Name = "Example", Body = new Body { Height = new ReportSize("5in") } };
        // A letter page of 8.5 by 11in with 1in margins leaves 6.5 by 9in inside. The interactive
        // size equals the page size.
        report.Page = new Page
        {
            PageWidth = new ReportSize("8.5in"), PageHeight = new ReportSize("11in"),
            InteractiveWidth = new ReportSize("8.5in"), InteractiveHeight = new ReportSize("11in"),
            TopMargin = new ReportSize("1in"), BottomMargin = new ReportSize("1in"), LeftMargin = new ReportSize("1in"), RightMargin = new ReportSize("1in"),
            PageHeader = Section(TextBox("Title", "Sales report", "0in", "0in", "3in", "0.3in")),
            PageFooter = Section(TextBox("PageNumber", "Page 1", "0in", "0in", "2in", "0.25in")),
        };
        // Item returns its argument as its own type, so rectangle stays a Rectangle and its
        // ReportItemCollection can take the inner text box.
        Rectangle rectangle = Item(new Rectangle(), "Panel", "0.5in", "0in", "4in", "1in", new RectangleInstance());
        rectangle.ReportItemCollection.Add(TextBox("Note", "Inside the panel", "0.1in", "0.1in", "2in", "0.25in"));

        // The detail text boxes start with empty text. The values for each row come from the
        // Instances list set below, which is keyed by these same TextBox objects.
        TextBox product = TextBox("Product", "", "0in", "0in", "2in", "0.25in");
        TextBox amount = TextBox("Amount", "", "0in", "0in", "1in", "0.25in");
        // Table adds two row members: the static header at index 0 and the details member at index
        // 1. Only the one at index 1 carries a TablixDynamicMemberInstance, which is why the cast
        // uses [1].
        Tablix table = Table("Sales", "2in", new[] { "Product", "Amount" }, new[] { product, amount });
        ((TablixDynamicMemberInstance)table.RowHierarchy.MemberCollection[1].Instance).Instances = new List<Dictionary<TextBox, string>>
        {
            new Dictionary<TextBox, string> { { product, "Apples" }, { amount, "12" } },
            new Dictionary<TextBox, string> { { product, "Pears" }, { amount, "7" } },
        };

        // The items go into the body at these tops: Greeting at 0in, Panel at 0.5in, Rule and Logo
        // at 1.6in, and Sales at 2in. The Rule line has zero height.
        report.Body.ReportItemCollection.AddRange(new ReportItem[]
        {
            TextBox("Greeting", "Hello", "0in", "0in", "3in", "0.3in"),
            rectangle,
            Item(new Line(), "Rule", "1.6in", "0in", "4in", "0in", new LineInstance()),
            Item(new Image { Sizing = Image.Sizings.Fit }, "Logo", "1.6in", "4.5in", "0.5in", "0.5in", new ImageInstance { ImageData = Png(), MIMEType = "image/png" }),
            table,
        });
        return report;
    }

    public static PageSection Section(params ReportItem[] items)
    {
        // Every section is 0.5in tall and prints on both the first and the last page.
        PageSection section = new PageSection { Height = new ReportSize("0.5in"), PrintOnFirstPage = true, PrintOnLastPage = true };
        section.ReportItemCollection.AddRange(items);
        return section;
    }

    /// <summary>
    /// Sets the placement and instance shared by every kind of item. Because it is generic, the
    /// caller gets back the concrete type without a cast.
    /// </summary>
    public static T Item<T>(T item, string name, string top, string left, string width, string height, ReportItemInstance instance) where T : ReportItem
    {
        item.Name = name;
        item.Top = new ReportSize(top);
        item.Left = new ReportSize(left);
        item.Width = new ReportSize(width);
        item.Height = new ReportSize(height);
        item.Instance = instance;
        return item;
    }

    /// <summary>A text box of one paragraph with one run.</summary>
    public static TextBox TextBox(string name, string text, string top, string left, string width, string height)
    {
        // The same text goes into the instance Value and into the single run. UniqueName is simply
        // the item name.
        TextBox textBox = Item(new TextBox { IsSimple = true, CanGrow = true }, name, top, left, width, height, new TextBoxInstance { Value = text, UniqueName = name });
        Paragraph paragraph = new Paragraph();
        paragraph.TextRuns.Add(new TextRun { Instance = new TextRunInstance { Value = text } });
        textBox.Paragraphs.Add(paragraph);
        return textBox;
    }

    /// <summary>A table: a header row of the given texts over a details group of the given cells.</summary>
    public static Tablix Table(string name, string top, string[] headers, TextBox[] details)
    {
        // The width is 1.5in per column: the two headers here give "3in". The height is two rows
        // of 0.25in.
        Tablix table = Item(new Tablix(), name, top, "0in", (headers.Length * 1.5) + "in", "0.5in", new TablixInstance());
        TablixRow headerRow = new TablixRow { Height = new ReportSize("0.25in") };
        TablixRow detailRow = new TablixRow { Height = new ReportSize("0.25in") };
        // details must have at least as many entries as headers, or details[i] throws.
        for (int i = 0; i < headers.Length; i++)
        {
            table.Body.ColumnCollection.Add(new TablixColumn { Width = new ReportSize("1.5in") });
            table.ColumnHierarchy.MemberCollection.Add(new TablixMember());
            // Header text boxes are named after the table and the column index, for example
            // "SalesHeader0" and "SalesHeader1".
            headerRow.Cells.Add(new TablixCell { CellContents = new CellContents { ReportItem = TextBox(name + "Header" + i, headers[i], "0in", "0in", "1.5in", "0.25in") } });
            detailRow.Cells.Add(new TablixCell { CellContents = new CellContents { ReportItem = details[i] } });
        }
        table.Body.RowCollection.Add(headerRow);
        table.Body.RowCollection.Add(detailRow);
        // The first row member pairs with the header row, and the second with the detail row,
        // holding the instance the caller fills.
        table.RowHierarchy.MemberCollection.Add(new TablixMember());
        table.RowHierarchy.MemberCollection.Add(new TablixMember { Instance = new TablixDynamicMemberInstance() });
        return table;
    }

    /// <summary>A 4 by 4 blue picture.</summary>
    public static byte[] Png()
    {
        // Draws a 4 by 4 bitmap cleared to blue and encodes it as PNG. The Graphics is disposed
        // before Save.
        using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(4, 4))
        using (MemoryStream stream = new MemoryStream())
        {
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                g.Clear(System.Drawing.Color.Blue);
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            // ToArray copies the bytes out before the using blocks dispose the stream.
            return stream.ToArray();
        }
    }
}
