/*
 * Renders reports built in memory by ExampleHost through the XAML renderer and checks the XAML it
 * writes. Rendered creates a XamlRenderer with FormatterServices.GetUninitializedObject, so no
 * constructor runs. It then invokes the private RenderReport with a XamlWriter over an 816 by 1056
 * document, and parses each page's bytes into an XElement. Tests find elements by local name
 * regardless of namespace. They compare texts, sizes in pixels at 96 per inch (2in gives 192),
 * attributes, and the document's toggle, sort and resource maps. One test switches the thread
 * culture and restores it in a finally block so later tests run under the original culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using GalleVel.XamlRendering;
using GalleVel.XamlRendering.Extension;
using Microsoft.ReportingServices.OnDemandReportRendering;
using Xunit;

namespace GalleVel.Tests
{
    /// <summary>
    /// Renders behind the licence check: XamlRenderer.RenderReport on an instance made without
    /// its constructor, through the renderer's own ReportAdapter and XamlWriter.
    /// </summary>
    class Rendered
    {
        internal readonly DocumentEx Document;
        internal readonly List<XElement> Pages;

        internal Rendered(Report report)
        {
            // GetUninitializedObject leaves every field of the renderer at its default value, and
            // only RenderReport is called on it.
            object renderer = FormatterServices.GetUninitializedObject(typeof(XamlRenderer));
            XamlWriter writer = new XamlWriter(new DeviceInfo(null), new DocumentEx(report.Name, 816, 1056));
            typeof(XamlRenderer).GetMethod("RenderReport", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(renderer, new object[] { writer, report, -1 });
            Document = writer.Document;
            // Pages are ordered by their key, so Pages[0] is the first entry in key order whatever
            // order the dictionary enumerates in.
            Pages = Document.Pages.OrderBy(p => p.Key).Select(p => Page(p.Value)).ToList();
        }

        internal static XElement Page(PageInfoEx page)
        {
            // The first three bytes, the length of a UTF-8 byte order mark, are skipped before
            // decoding, so a page shorter than three bytes would throw here.
            return XElement.Parse(Encoding.UTF8.GetString(page.XamlPage, 3, page.XamlPage.Length - 3));
        }

        internal static IEnumerable<XElement> All(XElement page, string name)
        {
            // Matching on LocalName ignores namespaces, so elements are found whatever prefix the
            // writer uses.
            return page.Descendants().Where(e => e.Name.LocalName == name);
        }

        internal static IEnumerable<string> Texts(XElement page)
        {
            // A Run without a Text attribute yields null in the sequence.
            return All(page, "Run").Select(run => (string)run.Attribute("Text"));
        }
    }

    public class RendererTests
    {
        /// <summary>
        /// x:Name attributes live in this namespace, so names are read with X + "Name".
        /// </summary>
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// The body's items are replaced while the example report's page header ("Sales report")
        /// and footer ("Page 1") stay, and the tests expect these texts.
        /// </summary>
        static Report Report(params ReportItem[] items)
        {
            Report report = ExampleHost.BuildReport();
            report.Body.ReportItemCollection.Clear();
            report.Body.ReportItemCollection.AddRange(items);
            return report;
        }

        [Fact]
        public void ABodyTallerThanAPageGivesTwoPagesWithHeaderBodyAndFooter()
        {
            // The second box sits 8.5in down, which does not fit the first page.
            Rendered rendered = new Rendered(Report(ExampleHost.TextBox("First", "On page one", "0in", "0in", "2in", "0.3in"),
                ExampleHost.TextBox("Second", "On page two", "8.5in", "0in", "2in", "0.3in")));

            Assert.Equal(2, rendered.Pages.Count);
            Assert.Equal(new[] { "Sales report", "On page one", "Page 1" }, Rendered.Texts(rendered.Pages[0]));
            Assert.Equal(new[] { "Sales report", "On page two", "Page 1" }, Rendered.Texts(rendered.Pages[1]));
            XElement secondItem = Rendered.All(rendered.Pages[1], "Grid").First(g => (string)g.Attribute("Tag") == "Second");
            // On page two the second box is placed at the top, at 0, not at its body offset.
            Assert.Equal("0", (string)secondItem.Attribute("Canvas.Top"));
        }

        [Fact]
        public void HeaderAndFooterPrintOnlyOnThePagesTheyAllow()
        {
            Report report = Report(ExampleHost.TextBox("First", "One", "0in", "0in", "2in", "0.3in"), ExampleHost.TextBox("Second", "Two", "8.5in", "0in", "2in", "0.3in"));
            // With the header off on the first page and the footer off on the last, page one loses
            // "Sales report" and page two loses "Page 1".
            report.Page.PageHeader.PrintOnFirstPage = false;
            report.Page.PageFooter.PrintOnLastPage = false;
            Rendered rendered = new Rendered(report);

            Assert.Equal(new[] { "One", "Page 1" }, Rendered.Texts(rendered.Pages[0]));
            Assert.Equal(new[] { "Sales report", "Two" }, Rendered.Texts(rendered.Pages[1]));
        }

        [Fact]
        public void APageSectionIsAsTallAsItsVisibleItems()
        {
            TextBox shown = ExampleHost.TextBox("Shown", "Title", "0in", "0in", "2in", "0.3in");
            shown.Visibility = new Visibility();
            shown.Instance.Visibility = new VisibilityInstance();
            TextBox hidden = ExampleHost.TextBox("Hidden", "Draft", "0in", "0in", "2in", "0.45in");
            hidden.Visibility = new Visibility();
            // Only the hidden box is marked CurrentlyHidden; the shown box gets an empty
            // VisibilityInstance.
            hidden.Instance.Visibility = new VisibilityInstance { CurrentlyHidden = true };
            Report report = Report(ExampleHost.TextBox("Body", "x", "0in", "0in", "1in", "0.3in"));
            report.Page.PageHeader = ExampleHost.Section(shown, hidden);
            XElement page = new Rendered(report).Pages[0];

            XElement main = Rendered.All(page, "Grid").Single(g => ((string)g.Attribute(X + "Name") ?? "").StartsWith("MainReport"));
            // 0.3in is 28.8 px. The expected "28" shows the header height comes from the visible
            // box alone and is written without its fraction. The hidden 0.45in box would give
            // about 43.
            Assert.Equal("28", (string)main.Elements().Single(e => e.Name.LocalName == "Grid.RowDefinitions").Elements().First().Attribute("MinHeight"));
            // "Draft" is absent, so the hidden item is not written at all.
            Assert.Equal(new[] { "Title", "x", "Page 1" }, Rendered.Texts(page));
        }

        [Fact]
        public void AStyledTextBoxWritesItsRunsAndTextBlock()
        {
            TextBox box = ExampleHost.TextBox("Styled", "Bold red", "0in", "0in", "2in", "0.5in");
            // IsSimple false, plus a second paragraph, makes the box carry two runs separated by
            // one LineBreak.
            box.IsSimple = false;
            box.Paragraphs[0].TextRuns[0].Instance.Style = new StyleInstance { FontFamily = "Verdana", FontSize = new ReportSize("12pt"), Color = new ReportColor("Red"), FontWeight = FontWeights.Bold };
            box.Paragraphs[0].Instance.Style.TextAlign = TextAlignments.Center;
            Paragraph second = new Paragraph();
            second.TextRuns.Add(new TextRun { Instance = new TextRunInstance { Value = "plain" } });
            box.Paragraphs.Add(second);
            box.Style.PaddingLeft = new ReportSizeProperty { Value = new ReportSize("6pt") };
            box.Style.Border.Style.Value = BorderStyles.Solid;
            XElement page = new Rendered(Report(box)).Pages[0];

            XElement[] runs = Rendered.All(page, "Run").Where(r => (string)r.Attribute("Text") != "Sales report" && (string)r.Attribute("Text") != "Page 1").ToArray();
            // 12pt at 96 px per inch is 16 px. The unstyled second run comes out as Arial, 13,
            // Black with no FontWeight; 13 matches 10pt (13.3 px) without its fraction.
            Assert.Equal(new[] { "Verdana", "16", "Red", "Bold" }, new[] { "FontFamily", "FontSize", "Foreground", "FontWeight" }.Select(a => (string)runs[0].Attribute(a)));
            Assert.Equal(new[] { "Arial", "13", "Black", null }, new[] { "FontFamily", "FontSize", "Foreground", "FontWeight" }.Select(a => (string)runs[1].Attribute(a)));
            XElement textBlock = runs[0].Parent;
            Assert.Single(Rendered.All(textBlock, "LineBreak"));
            Assert.Equal("Center", (string)textBlock.Attribute("TextAlignment"));
            Assert.Equal(" 9, 1, 1, 1", (string)textBlock.Attribute("Padding"));
            // A solid border on the box is written as four Line elements, one per side, under the
            // text block's grandparent.
            Assert.Equal(4, Rendered.All(textBlock.Parent.Parent, "Line").Count());
        }

        static XElement TextBlock(XElement page, string name)
        {
            return Rendered.All(Rendered.All(page, "Grid").First(g => (string)g.Attribute("Tag") == name), "TextBlock").Single();
        }

        [Fact]
        public void WhatARunOrABorderSideLeavesUnsetComesFromTheParagraphOrTheTextBox()
        {
            TextBox run = ExampleHost.TextBox("Run", "a", "0in", "0in", "2in", "0.3in");
            // The run's own Bottom should win over the box's Top.
            run.Paragraphs[0].TextRuns[0].Style.VerticalAlign = new ReportEnumProperty<VerticalAlignments> { Value = VerticalAlignments.Bottom };
            run.Style.VerticalAlign = new ReportEnumProperty<VerticalAlignments> { Value = VerticalAlignments.Top };
            TextBox own = ExampleHost.TextBox("Own", "b", "0.5in", "0in", "2in", "0.3in");
            own.Style.VerticalAlign = new ReportEnumProperty<VerticalAlignments> { Value = VerticalAlignments.Top };
            TextBox two = ExampleHost.TextBox("Two", "c", "1in", "0in", "2in", "0.5in");
            two.Paragraphs.Add(new Paragraph { TextRuns = { new TextRun { Instance = new TextRunInstance { Value = "d" } } } });
            two.Style.VerticalAlign = new ReportEnumProperty<VerticalAlignments> { Value = VerticalAlignments.Middle };
            TextBox sides = ExampleHost.TextBox("Sides", "e", "1.5in", "0in", "2in", "0.3in");
            sides.Style.LeftBorder = new Border { Style = new ReportEnumProperty<BorderStyles> { Value = BorderStyles.Solid } };
            sides.Style.TopBorder = null;
            XElement page = new Rendered(Report(run, own, two, sides)).Pages[0];

            // "Run" keeps its run setting, "Own" falls back to the box, and "Two" writes the box's
            // Middle as "Center".
            Assert.Equal(new[] { "Bottom", "Top", "Center" }, new[] { "Run", "Own", "Two" }.Select(name => (string)TextBlock(page, name).Attribute("VerticalAlignment")));
            Assert.Empty(Rendered.All(page, "Error"));
            // With only the left side solid and the top side null, exactly one Line is written,
            // and the null side raises no Error.
            Assert.Single(Rendered.All(Rendered.All(page, "Grid").First(g => (string)g.Attribute("Tag") == "Sides"), "Line"));
        }

        [Fact]
        public void ATextBoxThatFailsWritesItsErrorInItsOwnPlace()
        {
            TextBox broken = ExampleHost.TextBox("Broken", "x", "0in", "0in", "2in", "0.3in");
            // A null Instance makes writing this box fail.
            broken.Instance = null;
            XElement page = new Rendered(Report(broken, ExampleHost.TextBox("After", "Still here", "0.5in", "0in", "2in", "0.3in"))).Pages[0];

            // The Error element sits in the same body Canvas as the next box, and that box is
            // still written after it.
            XElement body = Rendered.All(page, "Grid").Single(g => (string)g.Attribute("Tag") == "After").Parent;
            Assert.Equal("Canvas", body.Name.LocalName);
            Assert.Single(body.Elements(), e => e.Name.LocalName == "Error");
            Assert.Equal(new[] { "Sales report", "Still here", "Page 1" }, Rendered.Texts(page));
        }

        [Fact]
        public void ATextBoxWrittenWithoutAContextWritesItsText()
        {
            TextBox box = ExampleHost.TextBox("Loose", "Alone", "0in", "0in", "2in", "0.3in");
            // CanShrink true with CanGrow false is the sizing case this test covers.
            box.CanShrink = true;
            box.CanGrow = false;
            XamlWriter writer = new XamlWriter(new DeviceInfo(null), new DocumentEx("Loose", 816, 1056));
            writer.WriteStartPage(ExampleHost.BuildReport());
            // The adapter is written between WriteStartPage and WriteEndPage with a null context,
            // outside RenderReport; the text must still come out without an Error.
            writer.CreateReportItemAdapter(box).Write(writer, null, false);
            writer.WriteEndPage(0);
            XElement page = Rendered.Page(writer.Document.Pages[0]);

            Assert.Empty(Rendered.All(page, "Error"));
            Assert.Equal(new[] { "Alone" }, Rendered.Texts(page));
        }

        [Fact]
        public void UnderACultureWithADecimalCommaNumbersStayInvariantAndLinksNameTheLanguage()
        {
            TextBox link = ExampleHost.TextBox("Link", "Report", "0in", "0in", "1.1in", "0.3in");
            link.ActionInfo = new ActionInfo();
            // The empty ParameterLanguage value is expected to be filled with the language of the
            // current UI culture.
            link.ActionInfo.Actions.Add(new Microsoft.ReportingServices.OnDemandReportRendering.Action { Hyperlink = new ReportStringProperty { Value = "http://localhost/report?rs:ParameterLanguage=" } });
            link.Style.BackgroundImage = new BackgroundImage { Instance = new BackgroundImageInstance { ImageData = ExampleHost.Png(), MIMEType = "image/png" } };
            Line line = ExampleHost.Item(new Line(), "Rule", "1in", "0in", "2in", "0in", new LineInstance());
            line.Style.Border.Style.Value = BorderStyles.Solid;
            CultureInfo culture = Thread.CurrentThread.CurrentCulture, uiCulture = Thread.CurrentThread.CurrentUICulture;
            // de-DE uses a decimal comma, so any number formatted with the current culture would
            // show up as "105,6".
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            XElement page;
            try
            {
                page = new Rendered(Report(link, line)).Pages[0];
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }

            // 1031 is the LCID of de-DE.
            Assert.EndsWith("ParameterLanguage=1031", (string)Rendered.All(page, "HyperlinkButton").Single().Attribute("NavigateUri"));
            XElement background = Rendered.All(page, "Canvas").Single(c => (string)c.Attribute("Tag") == "BackgroundImage");
            // The link is 1.1in wide, which is 105.6 px, and the value must parse under the
            // invariant culture.
            Assert.Equal(105.6, double.Parse((string)background.Attribute("Width"), CultureInfo.InvariantCulture), 3);
            // The expected thickness, 4/3 px, is 1pt at 96 px per inch.
            Assert.Equal(4 / 3.0, double.Parse((string)Rendered.All(page, "Line").Single().Attribute("StrokeThickness"), CultureInfo.InvariantCulture), 3);
        }

        [Fact]
        public void ToggleAndSortableHeaderRegisterTheirImagesAndStates()
        {
            TextBox toggle = ExampleHost.TextBox("Toggle", "Group", "0in", "0in", "2in", "0.3in");
            toggle.Instance.IsToggleParent = true;
            toggle.Instance.ToggleState = true;
            TextBox sort = ExampleHost.TextBox("Sort", "Name", "1in", "0in", "2in", "0.3in");
            sort.CanSort = true;
            sort.Instance.SortState = SortOptions.Descending;
            Rendered rendered = new Rendered(Report(toggle, sort));

            // ToggleState true is recorded as "1", and the sort state as the number of
            // SortOptions.Descending.
            Assert.Equal("1", rendered.Document.Toggles.Values.Single());
            Assert.Equal(((int)SortOptions.Descending).ToString(), rendered.Document.Sorts.Values.Single());
            // The toggle and the sort header each add one PNG resource.
            Assert.Equal(2, rendered.Document.Resources.Count);
            Assert.All(rendered.Document.Resources.Values, r => Assert.Equal("image/png", r.MimeType));
            Assert.True(toggle.Instance.RegisteredAsToggleSender);
        }

        [Fact]
        public void AHyperlinkWrapsTheTextInAHyperlinkButton()
        {
            TextBox link = ExampleHost.TextBox("Link", "Home", "0in", "0in", "2in", "0.3in");
            link.ActionInfo = new ActionInfo();
            link.ActionInfo.Actions.Add(new Microsoft.ReportingServices.OnDemandReportRendering.Action { Hyperlink = new ReportStringProperty { Value = "http://localhost/home" } });
            link.Paragraphs[0].TextRuns[0].Style.VerticalAlign = new ReportEnumProperty<VerticalAlignments> { Value = VerticalAlignments.Middle };
            XElement page = new Rendered(Report(link)).Pages[0];

            XElement button = Rendered.All(page, "HyperlinkButton").Single();
            Assert.Equal("http://localhost/home", (string)button.Attribute("NavigateUri"));
            // The run's Middle alignment is written on the button as "Center".
            Assert.Equal("Center", (string)button.Attribute("VerticalAlignment"));
            Assert.Equal("Home", (string)Rendered.All(button, "Run").Single().Attribute("Text"));
        }

        [Fact]
        public void ADashedLineAndABackgroundColourComeOutAsWritten()
        {
            Line line = ExampleHost.Item(new Line(), "Rule", "0in", "0in", "2in", "0in", new LineInstance());
            line.Style.Border.Style.Value = BorderStyles.Dashed;
            line.Style.Border.Color.Value = new ReportColor("#336699");
            TextBox box = ExampleHost.TextBox("Shaded", "x", "1in", "0in", "2in", "0.3in");
            box.Style.BackgroundColor = new ReportColorProperty { Value = new ReportColor("Yellow") };
            XElement page = new Rendered(Report(line, box)).Pages[0];

            XElement written = Rendered.All(page, "Line").Single();
            // Dashed becomes the dash array "3 4", and X2 is the 2in width, 192 px.
            Assert.Equal(new[] { "#336699", "3 4", "192" }, new[] { "Stroke", "StrokeDashArray", "X2" }.Select(a => (string)written.Attribute(a)));
            Assert.Equal("Yellow", (string)Rendered.All(page, "Grid").Single(g => (string)g.Attribute("Tag") == "Shaded").Attribute("Background"));
        }
    
        [Fact]
        public void ARectangleWritesItsChildrenInsideIt()
        {
            // The unchanged example report contains a rectangle tagged Panel that holds exactly
            // one text.
            XElement page = new Rendered(ExampleHost.BuildReport()).Pages[0];
            XElement panel = Rendered.All(page, "Grid").Single(g => (string)g.Attribute("Tag") == "Panel");
            Assert.Equal(new[] { "Inside the panel" }, Rendered.Texts(panel));
        }

        [Fact]
        public void AnImageAndAChartRegisterTheirBytesUnderTheImageElementsName()
        {
            byte[] png = ExampleHost.Png();
            Rendered rendered = new Rendered(Report(
                ExampleHost.Item(new Image { Sizing = Image.Sizings.AutoSize }, "Logo", "0in", "0in", "1in", "1in", new ImageInstance { ImageData = png, MIMEType = "image/png" }),
                ExampleHost.Item(new Chart(), "Chart", "2in", "0in", "2in", "1in", new ChartInstance { ImageData = png })));

            XElement[] images = Rendered.All(rendered.Pages[0], "Image").ToArray();
            Assert.Equal(2, images.Length);
            // The AutoSize image gets Stretch None, while the 2in by 1in chart is written as 192
            // by 96 with Fill.
            Assert.Equal(new[] { "4", "4", "None" }, new[] { "Width", "Height", "Stretch" }.Select(a => (string)images[0].Attribute(a)));
            Assert.Equal(new[] { "192", "96", "Fill" }, new[] { "Width", "Height", "Stretch" }.Select(a => (string)images[1].Attribute(a)));
            foreach (XElement image in images)
                Assert.Equal(png, rendered.Document.Resources.Single(r => "i" + r.Key.Replace("-", "") == (string)image.Attribute(X + "Name")).Value.ResourceData);
        }

        [Fact]
        public void ASubReportRendersItsOwnBodyOrItsErrorBox()
        {
            Report inner = Report(ExampleHost.TextBox("Inner", "From the sub-report", "0in", "0in", "2in", "0.3in"));
            SubReport withReport = ExampleHost.Item(new SubReport { Report = inner }, "Sub", "0in", "0in", "3in", "1in", new SubReportInstance());
            SubReport failed = ExampleHost.Item(new SubReport { ReportName = "Missing" }, "Failed", "2in", "0in", "3in", "1in", new SubReportInstance { ProcessedWithError = true, ErrorCode = 7 });
            XElement page = new Rendered(Report(withReport, failed)).Pages[0];

            Assert.Contains("From the sub-report", Rendered.Texts(page));
            XElement error = Rendered.All(page, "Border").Single(b => (string)b.Attribute("Background") == "Red");
            // The failed sub-report writes a red Border whose only child states the error code and
            // the report name.
            Assert.Equal("Error: 7 for Report Name:Missing", (string)error.Elements().Single().Attribute("Text"));
        }

        /// <summary>
        /// Builds a two-column table with a header row and a detail member at MemberCollection[1],
        /// which has one instance per row. Row i holds "Row"+i and i*10, so 3 rows give Row1..Row3
        /// and 10, 20, 30.
        /// </summary>
        static Tablix Table(int instances)
        {
            TextBox name = ExampleHost.TextBox("Name", "", "0in", "0in", "1.5in", "0.25in");
            TextBox amount = ExampleHost.TextBox("Amount", "", "0in", "0in", "1.5in", "0.25in");
            Tablix table = ExampleHost.Table("Table", "0in", new[] { "Name", "Amount" }, new[] { name, amount });
            table.NoRowsMessage = new ReportStringProperty { Value = "Nothing sold" };
            ((TablixDynamicMemberInstance)table.RowHierarchy.MemberCollection[1].Instance).Instances =
                Enumerable.Range(1, instances).Select(i => new Dictionary<TextBox, string> { { name, "Row" + i }, { amount, (i * 10).ToString() } }).ToList();
            return table;
        }

        static XElement TableGrid(XElement page)
        {
            return Rendered.All(page, "Grid").Single(g => (string)g.Attribute("Tag") == "Table");
        }

        [Fact]
        public void ATableWritesItsHeaderAndARowPerDetailInstance()
        {
            XElement grid = TableGrid(new Rendered(Report(Table(3))).Pages[0]);

            // One header row plus three detail rows gives four RowDefinitions, and the last cell
            // sits in row 3.
            Assert.Equal(4, Rendered.All(grid, "RowDefinition").Count());
            Assert.Equal(new[] { "Name", "Amount", "Row1", "10", "Row2", "20", "Row3", "30" }, Rendered.Texts(grid));
            Assert.Equal("3", (string)Rendered.All(grid, "Grid").Last(g => g.Attribute("Grid.Row") != null).Attribute("Grid.Row"));
        }

        [Fact]
        public void AMatrixWritesAColumnPerColumnGroupInstance()
        {
            TextBox header = ExampleHost.TextBox("Year", "", "0in", "0in", "1in", "0.25in");
            TextBox value = ExampleHost.TextBox("Value", "", "0in", "0in", "1in", "0.25in");
            Tablix matrix = ExampleHost.Table("Table", "0in", new[] { "unused" }, new[] { value });
            // Dropping the detail row and its member, then replacing the first column member with
            // a dynamic one, turns the table into a matrix of one header row and one value row.
            matrix.Body.RowCollection.RemoveAt(0);
            matrix.RowHierarchy.MemberCollection.RemoveAt(1);
            matrix.ColumnHierarchy.MemberCollection[0] = new TablixMember
            {
                TablixHeader = new TablixHeader { Size = new ReportSize("0.25in"), CellContents = new CellContents { ReportItem = header } },
                Instance = new TablixDynamicMemberInstance
                {
                    Instances = new List<Dictionary<TextBox, string>>
                    {
                        new Dictionary<TextBox, string> { { header, "2025" }, { value, "5" } },
                        new Dictionary<TextBox, string> { { header, "2026" }, { value, "8" } },
                    }
                }
            };
            XElement grid = TableGrid(new Rendered(Report(matrix)).Pages[0]);

            // The two instances of the column group give two ColumnDefinitions: the header values
            // come first, then the cell values.
            Assert.Equal(2, Rendered.All(grid, "ColumnDefinition").Count());
            Assert.Equal(new[] { "2025", "2026", "5", "8" }, Rendered.Texts(grid));
        }

        [Fact]
        public void ATableTooLongForOnePageContinuesOnTheNext()
        {
            Rendered rendered = new Rendered(Report(Table(40)));

            Assert.Equal(2, rendered.Pages.Count);
            string[] first = Rendered.Texts(TableGrid(rendered.Pages[0])).ToArray(), second = Rendered.Texts(TableGrid(rendered.Pages[1])).ToArray();
            Assert.Equal(new[] { "Name", "Amount", "Row1" }, first.Take(3));
            // Page one holds 2 header texts plus k rows, 2 + 2k texts in all, so first.Length / 2
            // is k + 1, the row that page two must start with.
            Assert.Equal("Row" + (first.Length / 2), second.First());
            Assert.Equal("400", second.Last());
            // All 40 rows appear once, and the 2 header texts are counted only once across both
            // pages. The last value is 40 * 10 = 400.
            Assert.Equal(2 + 2 * 40, first.Length + second.Length);
        }

        [Fact]
        public void AnEmptyTableWritesItsNoRowsMessage()
        {
            XElement grid = TableGrid(new Rendered(Report(Table(0))).Pages[0]);
            // Single also requires that the header cells of an empty table produce no text block.
            Assert.Equal("Nothing sold", Rendered.All(grid, "TextBlock").Single().Value);
        }

        [Fact]
        public void ACellSpanningTwoColumnsWritesItsColumnSpan()
        {
            Tablix table = Table(1);
            // The first header cell spans both columns and the second cell is removed, so "Amount"
            // disappears while the detail row keeps both values.
            table.Body.RowCollection[0].Cells[0].CellContents.ColSpan = 2;
            table.Body.RowCollection[0].Cells[1].CellContents = null;
            XElement grid = TableGrid(new Rendered(Report(table)).Pages[0]);

            Assert.Equal("2", (string)Rendered.All(grid, "Grid").First(g => (string)g.Attribute("Tag") == "TableHeader0").Attribute("Grid.ColumnSpan"));
            Assert.Equal(new[] { "Name", "Row1", "10" }, Rendered.Texts(grid));
        }
    }
}
