/*
 * Collects one report page at a time as XAML. WriteStartPage opens a fresh in-memory UTF-8
 * XmlTextWriter with a raw root Grid. The adapter chosen by CreateReportItemAdapter then writes
 * its elements through the thin Write* wrappers, and WriteEndPage closes the Grid and stores the
 * page bytes in the shared Document. Alongside the markup it fills Document's dictionaries: image
 * payloads as resources keyed by GUID, and text box values per name. Static helpers convert report
 * sizes between points, pixels at 96 DPI and millimetres, while StyleWriterDictionary gathers
 * style values into a caller-owned dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using GalleVel.XamlRendering.Adapters;
using GalleVel.XamlRendering.Extension;
using Microsoft.ReportingServices.OnDemandReportRendering;


namespace GalleVel.XamlRendering
{
    /// <summary>
    /// Renders pages one after another: Writer is replaced on every WriteStartPage, so all writes
    /// for a page must fall between that call and WriteEndPage.
    /// </summary>
    class XamlWriter
    {
        internal int CurrentHeight;

        /// <summary>
        /// How many elements WriteStartElement has opened that WriteEndElement has not yet closed.
        /// </summary>
        internal int Depth;

        private string _ReportName;
        internal string ReportName
        {
            get
            {
                return _ReportName;
            }
            set
            {
                _ReportName = value;
            }
        }

        /// <summary>
        /// Static, so a single value is shared by every XamlWriter in the process rather than held
        /// per instance.
        /// </summary>
        internal static string ReportHost
        {
            get
            {
                return _ReportHost;
            }
            set
            {
                _ReportHost = value;
            }
        }

        internal Report Report;

        internal Dictionary<string, List<string>> ToggleParents = new Dictionary<string, List<string>>();
        internal Dictionary<string, bool> ToggleParentState = new Dictionary<string, bool>();

        /// <summary>
        /// The new writer takes the source's DeviceInfo and Document, so resources, bookmarks and
        /// pages it records go to the same document; it gets no Writer, Report or toggle state and
        /// needs WriteStartPage before any write.
        /// </summary>
        internal XamlWriter(XamlWriter xamlWriter)
        {
            DeviceInfo = xamlWriter.DeviceInfo;
            Document = xamlWriter.Document;
        }

        internal XamlWriter(DeviceInfo deviceInfo, DocumentEx document)
        {
            DeviceInfo = deviceInfo;
            Document = document;
        }

        /// <summary>
        /// Picks the adapter by the item's runtime type; any type not listed, null included, gets
        /// an EmptyAdapter, so a non-null adapter is always returned. The item is attached before
        /// return, so callers only need to call Write.
        /// </summary>
        internal IAdapter CreateReportItemAdapter(ReportItem item)
        {
            ReportItemAdapter adapter;
            if (item is TextBox)
            {
                adapter = new TextBoxAdapter();
            }
            else if (item is Microsoft.ReportingServices.OnDemandReportRendering.Rectangle)
            {
                adapter = new RectangleAdapter();
            }
            else if (item is Microsoft.ReportingServices.OnDemandReportRendering.Line)
            {
                adapter = new LineAdapter();
            }
            else if (item is Microsoft.ReportingServices.OnDemandReportRendering.Image)
            {
                adapter = new ImageAdapter();
            }
            else if (item is Microsoft.ReportingServices.OnDemandReportRendering.Chart)
            {
                adapter = new ChartAdapter();
            }
            else if (item is GaugePanel)
            {
                adapter = new GaugeAdapter();
            }
            else if (item is Map)
            {
                adapter = new MapAdapter();
            }
            else if (item is Tablix)
            {
                adapter = new TablixAdapter();
            }
            else if (item is Microsoft.ReportingServices.OnDemandReportRendering.SubReport)
            {
                adapter = new SubReportAdapter();
            }
            else
            {
                adapter = new EmptyAdapter();
            }

            adapter.ReportItem = item;

            return adapter;
        }

        /// <summary>
        /// Only valid once WriteStartPage has created Writer.
        /// </summary>
        internal void Flush()
        {
            Writer.Flush();
        }

        /// <summary>
        /// Emits a centred, wrapping TextBlock; a null or empty message falls back to the default
        /// text, so the block always has content.
        /// </summary>
        internal void WriteNoRowsMessage(string noRowMessage)
        {
            if (string.IsNullOrEmpty(noRowMessage))
            {
                noRowMessage = "No data found.";
            }
            this.Writer.WriteStartElement("TextBlock");
            this.Writer.WriteAttributeString("TextWrapping", "Wrap");
            this.Writer.WriteAttributeString("TextAlignment", "Center");
            this.Writer.WriteAttributeString("VerticalAlignment", "Center");
            this.Writer.WriteAttributeString("FontSize", "12");
            this.Writer.WriteString(noRowMessage);
            this.Writer.WriteEndElement();
        }

        /// <summary>
        /// Reads from the stream's current position into an array sized by stream.Length; a null or
        /// zero-length stream yields an empty array rather than null.
        /// </summary>
        internal static byte[] GetImageData(Stream stream)
        {
            if (stream != null && stream.Length > 0)
            {
                byte[] streamData = new byte[stream.Length];
                stream.Read(streamData, 0, streamData.Length);
                return streamData;
            }
            return new byte[0];
        }

        /// <summary>
        /// Converts to pixels, rounds to three decimals, then truncates to an integer in invariant
        /// format: 10pt → 13.333… px → Round(13333.3) / 1000 = 13.333 → "13". A null size gives "0"
        /// through ToPixels.
        /// </summary>
        internal static string SizeToString(ReportSize size)
        {
            return ((int)(Math.Round(ToPixels(size) * 1000) / 1000)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Points to pixels at 96 DPI with 72 points per inch, so 72pt is 96px and 9pt is 12px; a
        /// null size counts as zero.
        /// </summary>
        internal static double ToPixels(ReportSize reportSize)
        {
            if (reportSize == null)
            {
                return 0;
            }
            return reportSize.ToPoints() * 96 / 72;
        }

        internal static double PointsToPixels(double point)
        {
            return point * 96 / 72;
        }

        /// <summary>
        /// Same rounding then truncation as SizeToString: 7.5pt → 10px exactly, 8pt → 10.667px →
        /// 10.
        /// </summary>
        internal static int PointsToRoundPixels(double point)
        {
            return (int)(Math.Round(PointsToPixels(point) * 1000) / 1000);
        }

        internal static int ToRoundPixels(ReportSize reportSize)
        {
            return (int)(Math.Round(ToPixels(reportSize) * 1000) / 1000);
        }

        /// <summary>
        /// Inverse of ToPixels by way of millimetres: 96px → 25.4mm, a ReportSize of one inch.
        /// </summary>
        internal static ReportSize ReportSizeFromPixels(double value)
        {
            return ReportSize.FromMillimeters(PixelsToMillimeters(value));
        }

        internal static double PixelsToMillimeters(double value)
        {
            return value / 96 * 25.4;
        }

        /// <summary>
        /// Inverse of PixelsToMillimeters: 25.4mm → 96px.
        /// </summary>
        internal static double MillimetersToPixels(double value)
        {
            return value / 25.4 * 96;
        }

        /// <summary>
        /// Joins several sizes into one comma-separated attribute, the form XAML uses for
        /// thicknesses: 10pt and 20pt give "13,26", since 26.667px truncates to 26.
        /// </summary>
        internal void WriteAttributeSize(string name, params ReportSize[] sizes)
        {
            StringBuilder output = new StringBuilder();

            for (int i = 0; i < sizes.Length; i++)
            {
                if (i > 0)
                {
                    output.Append(",");
                }

                output.Append(SizeToString(sizes[i]));
            }

            this.Writer.WriteAttributeString(name, output.ToString());
        }

        internal void WriteAttributeSize(string name, ReportSize size)
        {
            this.Writer.WriteAttributeString(name, SizeToString(size));
        }

        internal void WriteAttributeString(string name, string value)
        {
            this.Writer.WriteAttributeString(name, value);
        }

        internal void WriteEndElement()
        {
            this.Writer.WriteEndElement();
            Depth--;
        }

        /// <summary>
        /// Must follow WriteStartPage for the same page. The root Grid was opened with WriteRaw,
        /// which the XmlTextWriter does not track as an open element, so it is closed with raw text
        /// as well.
        /// </summary>
        internal void WriteEndPage(int pageNumber)
        {
            // The using block disposes Writer, closing its memory stream after the bytes are
            // copied, so no further writes work until the next WriteStartPage.
            using (XmlTextWriter docWriter = Writer)
            {
                #region XmlWriter End Page

                this.Writer.WriteRaw("</Grid>");

                // Flush first so every buffered character has reached the memory stream before its
                // length is read.
                this.Writer.Flush();

                Int32 size = (int)Writer.BaseStream.Length;

                // An empty stream stores nothing for this page number.
                if (size > 0)
                {
                    byte[] buffers = new byte[size];

                    // Rewind, because writing left the position at the end of the stream.
                    this.Writer.BaseStream.Position = 0;
                    this.Writer.BaseStream.Read(buffers, 0, size);

                    // The page is stored under pageNumber in the shared Document, tagged with the
                    // document's id.
                    Document.Pages[pageNumber] = new PageInfoEx()
                    {
                        DocumentId = Document.DocumentId,
                        PageNumber = pageNumber,
                        XamlPage = buffers
                    };
                }

                #endregion
            }
        }

        internal void WriteRaw(string value)
        {
            this.Writer.WriteRaw(value);
        }

        /// <summary>
        /// The adapter for the item's type writes back through this same writer, so its markup
        /// lands inside the current page.
        /// </summary>
        internal void WriteReportItem(Context context, ReportItem item)
        {
            CreateReportItemAdapter(item).Write(this, context, false);
        }

        internal void WriteStartElement(string name)
        {
            this.Writer.WriteStartElement(name);
            Depth++;
        }

        /// <summary>
        /// Starts a page: it records the report, replaces Writer with a new UTF-8 writer over a
        /// fresh memory stream, and opens the root Grid as raw text declaring the XAML
        /// presentation, x and sys namespaces. Formatting.None keeps the markup unindented.
        /// </summary>
        internal void WriteStartPage(Microsoft.ReportingServices.OnDemandReportRendering.Report report)
        {
            Report = report;

            Writer = new XmlTextWriter(new MemoryStream(), Encoding.UTF8);
            Writer.Formatting = System.Xml.Formatting.None;

            Writer.WriteRaw("<Grid \r\nxmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\nxmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'\r\nxmlns:sys='clr-namespace:System;assembly=mscorlib'>");
        }

        internal void WriteString(string value)
        {
            this.Writer.WriteString(value);
        }

        /// <summary>
        /// Keeps only the first value seen for a name, stored in upper case; when the document has
        /// no TextBoxList, nothing is recorded.
        /// </summary>
        internal void WriteTextBox(string textBoxName, string textBoxValue)
        {
            if (Document.TextBoxList != null)
            {
                if (!Document.TextBoxList.ContainsKey(textBoxName))
                    Document.TextBoxList.Add(textBoxName, textBoxValue.ToUpper());
            }
        }

        internal DeviceInfo DeviceInfo { get; private set; }

        internal DocumentEx Document { get; private set; }

        /// <summary>
        /// The only property with a public setter, because WriteStartPage swaps it for every page.
        /// </summary>
        internal XmlTextWriter Writer { get; set; }

        #region
        /// <summary>
        /// When style has non-empty background data, writes it as a parentWidth by parentHeight
        /// Canvas behind sibling content (ZIndex -1) and stores the bytes as a document resource.
        /// gridRow and gridColumn are written only when both are zero or more, and spans only when
        /// above one. Any exception from decoding or writing is caught and ignored.
        /// </summary>
        internal static void WriteBackgroundImage(XamlWriter writer, double parentWidth, double parentHeight, Style style, int gridRow, int gridColumn, int rowSpan, int colSpan)
        {
            try
            {
                if (style != null &&
                    style.BackgroundImage != null &&
                    style.BackgroundImage.Instance != null &&
                    style.BackgroundImage.Instance.ImageData != null &&
                    style.BackgroundImage.Instance.ImageData.Length > 0)
                {
                    // The bytes are decoded with System.Drawing to learn the pixel size and, when
                    // needed, to re-encode them.
                    byte[] imageBytes = style.BackgroundImage.Instance.ImageData;
                    using (MemoryStream imageStream = new MemoryStream(imageBytes))
                    {
                        using (System.Drawing.Image image = System.Drawing.Image.FromStream(imageStream))
                        {
                            string mimeType = style.BackgroundImage.Instance.MIMEType;
                            double imageHeight = image.Height;
                            double imageWidth = image.Width;
                            // A zero dimension writes nothing; the tile counts below divide by
                            // these values.
                            if (imageWidth == 0 || imageHeight == 0)
                                return;

                            // JPEG and PNG data are kept as they are. Other MIME types are
                            // re-encoded: raw bitmap, TIFF, JPEG and EXIF formats become JPEG, and
                            // everything else (GIF, for example) becomes PNG, with mimeType
                            // updated to match the new bytes.
                            if (mimeType.ToLower() != "image/jpeg" && mimeType.ToLower() != "image/png")
                            {
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    ImageFormat imageFormat;
                                    if (
                                        image.RawFormat.Equals(ImageFormat.Bmp) ||
                                        image.RawFormat.Equals(ImageFormat.Tiff) ||
                                        image.RawFormat.Equals(ImageFormat.MemoryBmp) ||
                                        image.RawFormat.Equals(ImageFormat.Jpeg) ||
                                        image.RawFormat.Equals(ImageFormat.Tiff) ||
                                        image.RawFormat.Equals(ImageFormat.Exif)
                                        )
                                    {
                                        imageFormat = ImageFormat.Jpeg;
                                        mimeType = "image/jpeg";
                                    }
                                    else
                                    {
                                        imageFormat = ImageFormat.Png;
                                        mimeType = "image/png";
                                    }

                                    image.Save(memoryStream, imageFormat);
                                    imageBytes = memoryStream.ToArray();
                                }
                            }


                            writer.WriteStartElement("Canvas");
                            writer.WriteAttributeString("Width", parentWidth.ToString(CultureInfo.InvariantCulture));
                            writer.WriteAttributeString("Height", parentHeight.ToString(CultureInfo.InvariantCulture));
                            writer.WriteAttributeString("Canvas.ZIndex", "-1");
                            if (gridRow >= 0 && gridColumn >= 0)
                            {
                                writer.WriteAttributeString("Grid.Row", gridRow.ToString());
                                writer.WriteAttributeString("Grid.Column", gridColumn.ToString());
                            }
                            if (rowSpan > 1)
                            {
                                writer.WriteAttributeString("Grid.RowSpan", rowSpan.ToString());
                            }
                            if (colSpan > 1)
                            {
                                writer.WriteAttributeString("Grid.ColumnSpan", colSpan.ToString());
                            }


                            // The GUID with dashes is the resource key, while the element name is
                            // "i" plus the GUID without dashes, since a XAML name may not contain
                            // dashes or start with a digit.
                            string resourceName = Guid.NewGuid().ToString();
                            writer.WriteAttributeString("x:Name", "i" + resourceName.Replace("-", ""));
                            writer.WriteAttributeString("Tag", "BackgroundImage");
                            // Clipping to the parent rectangle hides the parts of tiles that run
                            // past its right and bottom edges.
                            writer.WriteRaw(string.Format(CultureInfo.InvariantCulture, "<Canvas.Clip><RectangleGeometry><RectangleGeometry.Rect><Rect X=\"0\" Y=\"0\" Width=\"{0}\" Height=\"{1}\"/></RectangleGeometry.Rect></RectangleGeometry></Canvas.Clip>", parentWidth, parentHeight));


                            writer.Document.Resources.Add(resourceName, new ResourceEx(mimeType, imageBytes));

                            #region
                            {
                                #region
                                // Repeat counts are floor(parent / image) + 2, so the tiles always
                                // overrun the parent: a 300px-wide parent with a 128px-wide image
                                // gives 2 + 2 = 4 tiles at 0, 128, 256 and 384, and the clip trims
                                // the excess. Default is handled the same as Repeat.
                                switch (style.BackgroundImage.Instance.BackgroundRepeat)
                                {
                                    case BackgroundRepeatTypes.Default:
                                    case BackgroundRepeatTypes.Repeat:
                                        int y = (int)(parentHeight / imageHeight) + 2;
                                        int x = (int)(parentWidth / imageWidth) + 2;

                                        for (int i = 0; i < y; i++)
                                        {
                                            for (int j = 0; j < x; j++)
                                            {
                                                WriteImage(writer, imageWidth, imageHeight, j * imageWidth, i * imageHeight, "None");
                                            }
                                        }
                                        break;
                                    case BackgroundRepeatTypes.Clip:
                                        // Clip draws one tile at native size at the origin, and
                                        // the canvas clip cuts off anything larger than the
                                        // parent.
                                        WriteImage(writer, imageWidth, imageHeight, 0, 0, "None");
                                        break;
                                    case BackgroundRepeatTypes.Fit:
                                        // Fit draws one image sized to the parent; Uniform stretch
                                        // keeps the aspect ratio within that box.
                                        WriteImage(writer, parentWidth, parentHeight, 0, 0, "Uniform");
                                        break;
                                    case BackgroundRepeatTypes.RepeatX:
                                        // RepeatX draws a single row along the top edge; RepeatY
                                        // below draws a single column down the left edge.
                                        x = (int)(parentWidth / imageWidth) + 2;

                                        for (int j = 0; j < x; j++)
                                        {
                                            WriteImage(writer, imageWidth, imageHeight, j * imageWidth, 0, "None");
                                        }
                                        break;
                                    case BackgroundRepeatTypes.RepeatY:
                                        y = (int)(parentHeight / imageHeight) + 2;

                                        for (int i = 0; i < y; i++)
                                        {
                                            WriteImage(writer, imageWidth, imageHeight, 0, i * imageHeight, "None");
                                        }
                                        break;
                                }

                                // Closes the Canvas; each tile's Image was already closed by
                                // WriteImage.
                                writer.WriteEndElement();
                                #endregion
                            }
                            #endregion
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static string _ReportHost = "";

        /// <summary>
        /// Writes one Image positioned by Canvas.Left and Canvas.Top inside the enclosing canvas,
        /// with an explicit size and stretch mode.
        /// </summary>
        private static void WriteImage(XamlWriter writer, double imageWidth, double imageHeight, double left, double top, string stretch)
        {
            writer.WriteStartElement("Image");
            writer.WriteAttributeString("HorizontalAlignment", "Left");
            writer.WriteAttributeString("VerticalAlignment", "Top");
            writer.WriteAttributeString("Canvas.Left", left.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Canvas.Top", top.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Stretch", stretch);

            writer.WriteAttributeString("Width", imageWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Height", imageHeight.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }
        #endregion

        public bool NeedsAdjustment { get; set; }
    }

    /// <summary>
    /// Stores each style value in the dictionary given to the constructor, so the caller sees the
    /// values without copying. Dictionary.Add throws on a key already present, so each id can be
    /// written only once.
    /// </summary>
    class StyleWriterDictionary : StyleWriter
    {
        internal Dictionary<byte, object> m_styles;

        public StyleWriterDictionary(Dictionary<byte, object> styles)
        {
            m_styles = styles;
        }

        public void Write(byte rplId, byte value)
        {
            m_styles.Add(rplId, value);
        }

        public void Write(byte rplId, int value)
        {
            m_styles.Add(rplId, value);
        }

        public void Write(byte rplId, string value)
        {
            m_styles.Add(rplId, value);
        }

        /// <summary>
        /// Copies every entry with the same duplicate rule; if a key clashes partway through, the
        /// entries before it stay added.
        /// </summary>
        public void WriteAll(Dictionary<byte, object> styles)
        {
            foreach (KeyValuePair<byte, object> kvp in styles)
            {
                m_styles.Add(kvp.Key, kvp.Value);
            }
        }
    }
}
