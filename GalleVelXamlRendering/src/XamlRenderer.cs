/*
 * Renders a Reporting Services report into a single XAML stream: a UserControl wrapping a
 * ScrollViewer and a "Pages" StackPanel that receives each rendered page. After the pages come
 * hidden StackPanels of TextBlocks that carry per-document lookup data: toggles, canvas items,
 * text boxes, sorts, drill-through links, image maps, document-map bookmarks and base64 resources.
 * Render hands off to InternalRender, which registers the output stream, wraps the HTTP response
 * in gzip or deflate when a web request is present, and derives a process-wide report host once.
 * It then runs the license check before any page is written, and RenderReport drives the
 * XamlWriter page by page through a ReportAdapter. The license check finds a machine-named XML
 * file, compares its serial number and expiry with values read through WMI, verifies its XML
 * signature with an RSA key imported in the constructor, and caches success in a static flag.
 */
using System;
using System.Net;
using Microsoft.ReportingServices.OnDemandReportRendering;
using System.Management;
using System.Collections;
using System.Collections.Specialized;
using Microsoft.ReportingServices.Interfaces;
using System.Web;
using System.Text;
using GalleVel.XamlRendering.Adapters;
using GalleVel.XamlRendering.Extension;
using System.IO.Compression;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace GalleVel.XamlRendering
{
    public class XamlRenderer : IRenderingExtension
    {
        /// <summary>
        /// WMI namespace of the report server configuration provider; GetConfigurationFilePath
        /// joins it with WmiRSClass as "namespace:class" and also uses it as the scope it connects
        /// to.
        /// </summary>
        private const string WmiNamespace =
            @"\\localhost\root\Microsoft\SqlServer\ReportingServices\v8";

        // The class that we are interested in is:
        private const string WmiRSClass =
            @"MSReportServerReportManager_ConfigurationSetting";
        

        /// <summary>
        /// Imports the public key blob into the static rsaClient only while that field is still
        /// null, so later instances reuse the same provider. Check verifies the license signature
        /// against it, so it must be filled before Check runs.
        /// </summary>
        public XamlRenderer()
        {
            if (rsaClient == null)
            {
                rsaClient = new RSACryptoServiceProvider();
                Byte[] ck = { /* LICENSE_PUBLIC_KEY_BLOB */ };
                rsaClient.ImportCspBlob(ck);
            }
        }

        #region IRenderingExtension Members
        /// <summary>
        /// Left empty, so this extension supplies no rendering resources such as icons.
        /// </summary>
        public void GetRenderingResource(CreateAndRegisterStream createAndRegisterStreamCallback, NameValueCollection deviceInfo)
        {
        }

        /// <summary>
        /// The configuration string from the report server is accepted and ignored; nothing in this
        /// class reads it.
        /// </summary>
        public void SetConfiguration(string configuration)
        {
        }
        #endregion

        /// <summary>
        /// Wraps the current HTTP response filter in a compressor chosen from the Accept-encoding
        /// header. gzip is tested first, so "gzip, deflate" selects gzip. The tests are
        /// case-sensitive substring matches. The third argument, true, leaves the wrapped filter
        /// open when the compressor is disposed. The Content-encoding header must accompany the
        /// filter, or the client would read compressed bytes as plain XAML.
        /// </summary>
        private void EnableCompression()
        {
            // Outside a web request (no HttpContext) the output is left uncompressed and no
            // headers are touched.
            if (HttpContext.Current == null || HttpContext.Current.Request == null)
                return;

            HttpRequest request = HttpContext.Current.Request;
            HttpResponse response = HttpContext.Current.Response;
            if (_constEnableGZipEncoding && request.Headers["Accept-encoding"] != null)
            {
                if (request.Headers["Accept-encoding"].Contains("gzip"))
                {
                    response.Filter = new GZipStream(response.Filter, CompressionMode.Compress, true);
                    response.AppendHeader("Content-encoding", "gzip");
                }
                else if (request.Headers["Accept-encoding"].Contains("deflate"))
                {
                    response.Filter = new DeflateStream(response.Filter, CompressionMode.Compress, true);
                    response.AppendHeader("Content-encoding", "deflate");
                }
                else if (request.Headers["Accept-encoding"].Contains("identity"))
                {
                    // Identity asks for the response as it is: no filter and no Content-encoding.
                }
            }
        }

        /// <summary>
        /// Gates EnableCompression; it starts as true and nothing in this class changes it.
        /// </summary>
        bool _constEnableGZipEncoding = true;

        /// <summary>
        /// Entry point called by Reporting Services; it passes every argument unchanged to
        /// InternalRender and returns its result, which is false on every path.
        /// </summary>
        public bool Render(Report report, NameValueCollection reportServerParameters,
                                                NameValueCollection deviceInfo,
                                                NameValueCollection clientCapabilities,
                                                ref Hashtable renderProperties,
                                                CreateAndRegisterStream createAndRegisterStream)
        {
            return InternalRender(report, reportServerParameters, deviceInfo, clientCapabilities, ref renderProperties, createAndRegisterStream);
        }

        private bool InternalRender(Report report, NameValueCollection reportServerParameters,
                                                NameValueCollection deviceInfo,
                                                NameValueCollection clientCapabilities,
                                                ref Hashtable renderProperties,
                                                CreateAndRegisterStream createAndRegisterStream)
        {

            // The stream is created before the try block so the catch below can still write an
            // Error element into it. It is named after the report and carries the "xaml"
            // extension, UTF-8 and application/xml. The false argument marks it as not needing
            // seeking, which fits the strictly sequential writes that follow.
            Stream NameStream = createAndRegisterStream(report.Name, "xaml", Encoding.UTF8, "application/xml", false, StreamOper.CreateAndRegister);
            byte[] data;

            try
            {
                // Runs before any bytes are written so the whole payload passes through the same
                // filter.
                EnableCompression();

                DeviceInfo devInfo = new DeviceInfo(deviceInfo);
                devInfo.ServiceUrl = report.GetStreamUrl(false, "");

                // The document is sized in pixels, converted by XamlWriter.ToPixels from the
                // report page width and height.
                DocumentEx doc = new DocumentEx(report.Name, (float)XamlWriter.ToPixels(report.Page.PageWidth), (float)XamlWriter.ToPixels(report.Page.PageHeight));

                XamlWriter xWriter = new XamlWriter(devInfo, doc);
                xWriter.ReportName = report.Name;

                // ReportHost is static, so it is worked out once per process on the first render
                // that finds it empty and is reused afterwards.
                if (String.IsNullOrEmpty(XamlWriter.ReportHost))
                {
                    HttpContext currentContext = HttpContext.Current;
                    if (currentContext != null && currentContext.Request != null &&
                        !String.IsNullOrEmpty(currentContext.Request.RawUrl))
                    {
                        if (currentContext.Request.RawUrl.IndexOf(currentContext.Request.ApplicationPath) > 0)
                        {
                            XamlWriter.ReportHost = currentContext.Request.RawUrl.Substring(0,
                                                    currentContext.Request.RawUrl.IndexOf(currentContext.Request.ApplicationPath));
                        }
                        else
                        {
                            string[] parts = currentContext.Request.RawUrl.Split(new char[] { '/' },
                                StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length > 1 && parts[0].ToLower().StartsWith("http"))
                            {
                                XamlWriter.ReportHost = parts[0] + "//" + parts[1];
                            }
                            else
                            {
                                // Fallback host built from the local DNS host name over plain
                                // http.
                                XamlWriter.ReportHost = "http://" + Dns.GetHostName();
                            }
                        }
                    }
                    else
                    {
                        // With no request or an empty RawUrl, the host also falls back to the
                        // local machine name.
                        XamlWriter.ReportHost = "http://" + Dns.GetHostName();
                    }
                }

                // -1 means the total page count is unknown; RenderReport then reports each page as
                // the last one so far.
                int renderedPageCount = -1;
                string error;
                // The license is checked before any rendering. On failure only an Error element is
                // written, with the message XML-escaped or "Invalid License" when no message was
                // set, and no UserControl markup follows.
                if (!Check(out error))
                {
                    data = Encoding.UTF8.GetBytes("<Error>" + (String.IsNullOrEmpty(error) ? "Invalid License" : EncodeXML(error)) + "</Error>");
                    NameStream.Write(data, 0, data.Length);
                    return false;
                }

                // RenderReport fills xWriter.Document with pages and the lookup dictionaries read
                // below, so it has to finish before any of the wrapper markup is written.
                renderedPageCount = RenderReport(xWriter, report, renderedPageCount);

                // Root element declaring the XAML presentation namespace, the x: namespace, and
                // the CLR namespaces that page content may reference through the telvilio and sys
                // prefixes.
                data = Encoding.UTF8.GetBytes("<UserControl xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:telvilio=\"clr-namespace:SilverlightSSRS;assembly=SilverlightSSRS\"   xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:sys=\"clr-namespace:System;assembly=mscorlib\">");
                NameStream.Write(data, 0, data.Length);
                // The report's AutoRefresh value goes into the Tag of the "Pages" panel so the
                // client can read it. This panel stays open until the second stackPanelEnd at the
                // very end, so every hidden panel below becomes its child.
                data = Encoding.UTF8.GetBytes("\r\n<ScrollViewer VerticalScrollBarVisibility=\"Auto\" HorizontalScrollBarVisibility=\"Auto\">\r\n<StackPanel x:Name=\"Pages\" Tag=\"" + report.AutoRefresh.ToString() + "\" Orientation=\"Vertical\">\r\n");
                NameStream.Write(data, 0, data.Length);

                int i;

                // Each page's stored bytes are copied from offset 3, skipping their first three
                // bytes. Pages that are null, have no XamlPage, or are 3 bytes or shorter are left
                // out.
                for (i = 0; i < xWriter.Document.Pages.Count; i++)
                {
                    if (xWriter.Document.Pages[i] != null && xWriter.Document.Pages[i].XamlPage != null && xWriter.Document.Pages[i].XamlPage.Length > 3)
                        NameStream.Write(xWriter.Document.Pages[i].XamlPage, 3, (xWriter.Document.Pages[i].XamlPage.Length - 3));
                }
                // Hidden lookup panels stay Collapsed so they never display, and the client finds
                // entries by x:Name. Each entry is a TextBlock named with a one-letter prefix plus
                // the key with hyphens removed, and its value goes in Text.
                data = Encoding.UTF8.GetBytes("\r\n<StackPanel x:Name=\"Toggles\" Orientation=\"Vertical\" Visibility=\"Collapsed\">");
                NameStream.Write(data, 0, data.Length);
                if (xWriter.Document.Toggles != null && xWriter.Document.Toggles.Count > 0)
                {
                    foreach (string key in xWriter.Document.Toggles.Keys)
                    {
                        try
                        {
                            // Entries with an empty key or value are skipped. If an exception is
                            // thrown partway through, the bytes already written for that entry
                            // stay in the stream and the loop moves on.
                            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(xWriter.Document.Toggles[key]))
                                continue;

                            NameStream.Write(namedTextBlockStart, 0, namedTextBlockStart.Length);
                            // XAML names may not contain hyphens and must begin with a letter or
                            // underscore. Removing hyphens and prefixing "t" turns key "1-a" into
                            // "t1a".
                            data = Encoding.UTF8.GetBytes("t" + key.Replace("-", ""));
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textAttributeStart, 0, textAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(xWriter.Document.Toggles[key]);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textBlockEnd, 0, textBlockEnd.Length);
                        }
                        catch { }
                    }
                }
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);
                data = Encoding.UTF8.GetBytes("\r\n<StackPanel x:Name=\"CanvasItems\" Orientation=\"Vertical\" Visibility=\"Collapsed\">");
                NameStream.Write(data, 0, data.Length);
                if (xWriter.Document.CanvasItems != null && xWriter.Document.CanvasItems.Count > 0)
                {
                    foreach (string key in xWriter.Document.CanvasItems.Keys)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(xWriter.Document.CanvasItems[key]))
                                continue;

                            NameStream.Write(namedTextBlockStart, 0, namedTextBlockStart.Length);
                            // Canvas item keys are written as the name exactly as stored, with no
                            // prefix and no hyphen removal.
                            data = Encoding.UTF8.GetBytes(key);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textAttributeStart, 0, textAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(xWriter.Document.CanvasItems[key]);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textBlockEnd, 0, textBlockEnd.Length);
                        }
                        catch { }
                    }
                }
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);


                data = Encoding.UTF8.GetBytes("\r\n<StackPanel x:Name=\"TextBoxes\" Orientation=\"Vertical\" Visibility=\"Collapsed\">");
                NameStream.Write(data, 0, data.Length);
                if (xWriter.Document.TextBoxList != null && xWriter.Document.TextBoxList.Count > 0)
                {
                    foreach (string key in xWriter.Document.TextBoxList.Keys)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(xWriter.Document.TextBoxList[key]))
                                continue;

                            NameStream.Write(namedTextBlockStart, 0, namedTextBlockStart.Length);
                            data = Encoding.UTF8.GetBytes("q" + key.Replace("-", ""));
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textAttributeStart, 0, textAttributeStart.Length);
                            // Text box values go through EncodeXML, so &, <, >, " and ' become
                            // entities inside the Text attribute.
                            data = Encoding.UTF8.GetBytes(EncodeXML(xWriter.Document.TextBoxList[key]));
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textBlockEnd, 0, textBlockEnd.Length);
                        }
                        catch { }
                    }
                }
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);

                data = Encoding.UTF8.GetBytes("\r\n<StackPanel x:Name=\"Sorts\" Orientation=\"Vertical\" Visibility=\"Collapsed\">");
                NameStream.Write(data, 0, data.Length);
                if (xWriter.Document.Sorts != null && xWriter.Document.Sorts.Count > 0)
                {
                    foreach (string key in xWriter.Document.Sorts.Keys)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(xWriter.Document.Sorts[key]))
                                continue;

                            NameStream.Write(namedTextBlockStart, 0, namedTextBlockStart.Length);
                            // Sort entries use the "s" prefix, so key "3-b" becomes name "s3b".
                            data = Encoding.UTF8.GetBytes("s" + key.Replace("-", ""));
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textAttributeStart, 0, textAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(xWriter.Document.Sorts[key]);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textBlockEnd, 0, textBlockEnd.Length);
                        }
                        catch { }
                    }
                }
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);

                data = Encoding.UTF8.GetBytes("\r\n<StackPanel x:Name=\"DrillthruLinks\" Orientation=\"Vertical\" Visibility=\"Collapsed\">");
                NameStream.Write(data, 0, data.Length);
                if (xWriter.Document.Drillthrus != null && xWriter.Document.Drillthrus.Count > 0)
                {
                    foreach (string key in xWriter.Document.Drillthrus.Keys)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(xWriter.Document.Drillthrus[key]))
                                continue;

                            NameStream.Write(namedTextBlockStart, 0, namedTextBlockStart.Length);
                            // Drill-through entries use the "h" prefix; the value is written as
                            // stored.
                            data = Encoding.UTF8.GetBytes("h" + key.Replace("-", ""));
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textAttributeStart, 0, textAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(xWriter.Document.Drillthrus[key]);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textBlockEnd, 0, textBlockEnd.Length);
                        }
                        catch { }
                    }
                }
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);
                data = Encoding.UTF8.GetBytes("\r\n<StackPanel x:Name=\"ImageMaps\" Orientation=\"Vertical\" Visibility=\"Collapsed\">");
                NameStream.Write(data, 0, data.Length);
                if (xWriter.Document.ImageMaps != null && xWriter.Document.ImageMaps.Count > 0)
                {
                    foreach (string key in xWriter.Document.ImageMaps.Keys)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(xWriter.Document.ImageMaps[key]))
                                continue;

                            NameStream.Write(namedTextBlockStart, 0, namedTextBlockStart.Length);
                            // Image map entries use the "m" prefix; the value is written as
                            // stored.
                            data = Encoding.UTF8.GetBytes("m" + key.Replace("-", ""));
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textAttributeStart, 0, textAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(xWriter.Document.ImageMaps[key]);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textBlockEnd, 0, textBlockEnd.Length);
                        }
                        catch { }
                    }
                }
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);

                data = Encoding.UTF8.GetBytes("\r\n<StackPanel x:Name=\"DocumentMap\" Orientation=\"Vertical\" Visibility=\"Collapsed\">");
                NameStream.Write(data, 0, data.Length);
                if (xWriter.Document.Bookmarks != null && xWriter.Document.Bookmarks.Count > 0)
                {
                    foreach (string key in xWriter.Document.Bookmarks.Keys)
                    {
                        try
                        {
                            // A bookmark value must be an array of at least three non-empty
                            // strings: [0] goes to Tag, [1] to Canvas.Left and [2] to Canvas.Top.
                            // The key, XML-escaped, becomes the visible Text.
                            if (string.IsNullOrEmpty(key) || xWriter.Document.Bookmarks[key].Length < 3 || string.IsNullOrEmpty(xWriter.Document.Bookmarks[key][0]) || string.IsNullOrEmpty(xWriter.Document.Bookmarks[key][1]) || string.IsNullOrEmpty(xWriter.Document.Bookmarks[key][2]))
                                continue;

                            // Bookmark TextBlocks have no x:Name. The pieces produce <TextBlock
                            // Canvas.Left="[1]" Canvas.Top="[2]" Text="key" Tag="[0]" />, and each
                            // fragment closes the previous attribute's quote.
                            NameStream.Write(textBlockStart, 0, textBlockStart.Length);
                            NameStream.Write(canvasLeftAttributeStart, 0, canvasLeftAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(xWriter.Document.Bookmarks[key][1]);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(canvasTopAttributeStart, 0, canvasTopAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(xWriter.Document.Bookmarks[key][2]);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textAttributeStart, 0, textAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(Utils.EncodeXML(key));
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(tagAttributeStart, 0, tagAttributeStart.Length);
                            data = Encoding.UTF8.GetBytes(xWriter.Document.Bookmarks[key][0]);
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(textBlockEnd, 0, textBlockEnd.Length);
                        }
                        catch { }
                    }
                }
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);

                data = Encoding.UTF8.GetBytes("\r\n<StackPanel x:Name=\"Resources\" Orientation=\"Vertical\" Visibility=\"Collapsed\">");
                NameStream.Write(data, 0, data.Length);

                if (xWriter.Document.Resources != null && xWriter.Document.Resources.Count > 0)
                {
                    foreach (string key in xWriter.Document.Resources.Keys)
                    {
                        try
                        {
                            // Resources with empty data are skipped. Each kept one becomes a
                            // TextBlock named "d" plus the key without hyphens, with the MIME type
                            // in Tag and the data in Text.
                            if (string.IsNullOrEmpty(key) || xWriter.Document.Resources[key].ResourceData.Length == 0)
                                continue;

                            NameStream.Write(namedTextBlockStart, 0, namedTextBlockStart.Length);
                            data = Encoding.UTF8.GetBytes("d" + key.Replace("-", ""));
                            NameStream.Write(data, 0, data.Length);
                            NameStream.Write(tagAttributeStart, 0, tagAttributeStart.Length);

                            // JPEG and PNG types are matched case-insensitively and written in
                            // lower case from the prebuilt fragments; any other type is written
                            // exactly as stored.
                            if (xWriter.Document.Resources[key].MimeType.ToLower() == "image/jpeg")
                            {
                                NameStream.Write(jpegMimeType, 0, jpegMimeType.Length);
                            }
                            else if (xWriter.Document.Resources[key].MimeType.ToLower() == "image/png")
                            {
                                NameStream.Write(pngMimeType, 0, pngMimeType.Length);
                            }
                            else
                            {
                                data = Encoding.UTF8.GetBytes(xWriter.Document.Resources[key].MimeType);
                                NameStream.Write(data, 0, data.Length);
                            }

                            NameStream.Write(textAttributeStart, 0, textAttributeStart.Length);
                            try
                            {
                                // Binary data is base64-encoded so it fits inside the Text
                                // attribute. If that conversion throws, the exception message is
                                // written as the Text in its place, so the element stays
                                // well-formed.
                                data = Encoding.UTF8.GetBytes(Convert.ToBase64String(xWriter.Document.Resources[key].ResourceData));
                                NameStream.Write(data, 0, data.Length);
                            }
                            catch (Exception _ex)
                            {
                                data = Encoding.UTF8.GetBytes(_ex.Message);
                                NameStream.Write(data, 0, data.Length);
                            }
                            NameStream.Write(textBlockEnd, 0, textBlockEnd.Length);
                        }
                        catch { }
                    }
                }
                // The first write closes the Resources panel; the second closes the "Pages" panel
                // opened before the page loop.
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);
                NameStream.Write(stackPanelEnd, 0, stackPanelEnd.Length);

                data = Encoding.UTF8.GetBytes("\r\n</ScrollViewer>\r\n</UserControl>");
                NameStream.Write(data, 0, data.Length);

            }
            catch (Exception ex)
            {
                // Any exception escaping rendering writes an Error element holding the message and
                // the stack trace. It may follow markup already written, since nothing is rewound.
                data = Encoding.UTF8.GetBytes("<Error>" + ex.Message + (ex.StackTrace == null ? "" : "\n" + ex.StackTrace) + "</Error>");
                NameStream.Write(data, 0, data.Length);
            }
            // Success and caught failure both return false.
            return false;

        }

        /// <summary>
        /// No secondary streams are produced; every request for one returns false without writing
        /// anything.
        /// </summary>
        public bool RenderStream(string streamName, Report report, NameValueCollection reportServerParameters, NameValueCollection deviceInfo, NameValueCollection clientCapabilities, ref Hashtable someProps, CreateAndRegisterStream createAndRegisterStream)
        {
            return false;
        }

        /// <summary>
        /// Writes pages until the adapter reports nothing left, and returns the number of pages
        /// written. The do-while guarantees at least one page, even for an empty report.
        /// </summary>
        private int RenderReport(XamlWriter writer, Report report, int totalPage)
        {
            ReportAdapter repAdapt = new ReportAdapter(report);
            CellInfo parentCell = new CellInfo(0, 0);
            // The usable height is page height minus top and bottom margins, in millimetres. For
            // example 279.4 − 25.4 − 25.4 = 228.6 mm. The loop rebuilds this page-0 context for
            // every page.
            Context context = new Context(new PageInfo(0, ReportSize.FromMillimeters(report.Page.PageHeight.ToMillimeters() - report.Page.TopMargin.ToMillimeters() - report.Page.BottomMargin.ToMillimeters()), report.Page.PageWidth, true), parentCell);
            int pageNum = 0;

            //write the report.
            do
            {
                pageNum++;

                writer.WriteStartPage(report);
                // With totalPage below zero, each page is told it is the last one: page 1 gets (1,
                // 1) and page 2 gets (2, 2).
                report.SetPage(pageNum, totalPage < 0 ? pageNum : totalPage);

                context = new Context(new PageInfo(pageNum, ReportSize.FromMillimeters(
                    report.Page.PageHeight.ToMillimeters() - report.Page.TopMargin.
                    ToMillimeters() - report.Page.BottomMargin.ToMillimeters()),
                    report.Page.PageWidth, true), parentCell);

                // The adapter writes the report body for the current page context; the same
                // context is then given to CanWrite to decide whether another page follows.
                repAdapt.Write(writer, context, true);

                writer.WriteEndElement();

                // WriteEndPage takes a zero-based index, so page 1 is passed as 0.
                writer.WriteEndPage(pageNum - 1);
            } while (repAdapt.CanWrite(context));
            return pageNum;
        }

        /// <summary>
        /// The display name Reporting Services shows for this rendering format.
        /// </summary>
        public string LocalizedName
        {
            get { return "XAML"; }
        }

        /// <summary>
        /// Infers the client CPU architecture from the User-Agent header, splitting it on '(', ')'
        /// and ';' and trimming each piece. The first piece that equals x64, IA64 or WOW64,
        /// ignoring case, decides the result. Example: "Mozilla/5.0 (Windows NT 10.0; Win64; x64)"
        /// yields pieces including "Win64" and "x64", and "Win64" matches none, so the result is
        /// "X64". With no request or no match the answer is "X86".
        /// </summary>
        private static string GetClientArchitecture()
        {
            string userAgent = null;
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                userAgent = HttpContext.Current.Request.UserAgent;
            }

            if (!String.IsNullOrEmpty(userAgent))
            {
                foreach (string segment in userAgent.Split(new char[] { '(', ')', ';' }))
                {
                    string trimmed = segment.Trim();
                    if (trimmed.Equals("x64", StringComparison.OrdinalIgnoreCase))
                    {
                        return "X64";
                    }
                    if (trimmed.Equals("IA64", StringComparison.OrdinalIgnoreCase))
                    {
                        return "IA64";
                    }
                    if (trimmed.Equals("WOW64", StringComparison.OrdinalIgnoreCase))
                    {
                        return "X86(WOW64)";
                    }
                }
            }
            return "X86";
        }

        /// <summary>
        /// '&amp;' is replaced first so the ampersands introduced by later replacements are not
        /// escaped again. Example: "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c". A null input
        /// throws.
        /// </summary>
        internal static string EncodeXML(string input)
        {
            return input.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Connects to the report server WMI namespace and returns the PathName property of the
        /// first configuration instance. It returns "" when fetching the class fails or the
        /// property is missing, and null when there are no instances. Exceptions from Connect are
        /// not caught here.
        /// </summary>
        private static string GetConfigurationFilePath()
        {
            String wmiRSPath = @WmiNamespace + ":" + WmiRSClass;

            ManagementScope scope = new ManagementScope();
 
                scope.Path = new ManagementPath(WmiNamespace);

            scope.Connect();

            ManagementClass confClass = new ManagementClass(wmiRSPath);
            try
            {
                confClass.Get();
            }
            catch (Exception)
            {
                return "";
            }

            if (confClass == null) return "";
            ManagementObjectCollection configurationSettings = confClass.GetInstances();
            foreach (ManagementObject configurationSetting in configurationSettings)
            {
                PropertyData pd = configurationSetting.Properties["PathName"];
                if (pd == null || pd.Value == null) return "";
                return pd.Value.ToString();
            }

            return null;
        }

        /// <summary>
        /// UTF-8 fragments encoded once and shared by all renders. Each attribute fragment starts
        /// by closing the previous attribute's quote, so they must be written in the order
        /// InternalRender uses.
        /// </summary>
        static byte[] textBlockStart = Encoding.UTF8.GetBytes("\r\n<TextBlock ");

        static byte[] namedTextBlockStart = Encoding.UTF8.GetBytes("\r\n<TextBlock x:Name=\"");
        static byte[] tagAttributeStart = Encoding.UTF8.GetBytes("\" Tag=\"");
        static byte[] textAttributeStart = Encoding.UTF8.GetBytes("\" Text=\"");
        static byte[] textBlockEnd = Encoding.UTF8.GetBytes("\" />");
        static byte[] jpegMimeType = Encoding.UTF8.GetBytes("image/jpeg");
        static byte[] pngMimeType = Encoding.UTF8.GetBytes("image/png");
        static byte[] stackPanelEnd = Encoding.UTF8.GetBytes("\r\n</StackPanel>");
        static byte[] canvasLeftAttributeStart = Encoding.UTF8.GetBytes(" Canvas.Left=\"");
        static byte[] canvasTopAttributeStart = Encoding.UTF8.GetBytes("\" Canvas.Top=\"");

        /// <summary>
        /// Static, so once one check succeeds every later render in the same AppDomain skips the
        /// file and WMI work. It is set only on success, so a failed check is repeated in full on
        /// the next render.
        /// </summary>
        static bool IsChecked = false;
        static RSACryptoServiceProvider rsaClient = null;
        /// <summary>
        /// Locates the license file, collects the OS serial number and computer name through WMI,
        /// and then validates the file's content and signature. Every failure path returns false
        /// with error set; the one success path sets IsChecked.
        /// </summary>
        private bool Check(out string error)
        {
            error = null;
            if (IsChecked) return IsChecked;

            string filePath = "";
            ManagementScope GetHost;

            try
            {
                GetHost = null;

                // The license file is named after this machine, for example machine "SRV1" gives
                // "SRV1_License.xml".
                string licenseFileName = System.Environment.MachineName + "_License.xml";
                string CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
                // Logs the Windows identity the process runs under, since that account's rights
                // decide which folders the search below can read.
                LogEntry("Contoso SSRS XAML Extension", "User Identity: '" + System.Security.Principal.WindowsIdentity.GetCurrent().Name + "'", EventLogEntryType.Information);
                // Folders are tried in order: the AppDomain base directory, then its bin and
                // PrivateAssemblies subfolders, the executing assembly's folder, the process
                // working directory and the system folder. Each miss is logged as a warning before
                // the next is tried.
                filePath = Path.Combine(CurrentDirectory, licenseFileName);
                if (!File.Exists(filePath))
                {
                    LogEntry("Contoso SSRS XAML Extension", "SSRS Extension License: '" + filePath + "' cannot be found", EventLogEntryType.Warning);
                    CurrentDirectory = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"bin");
                    filePath = Path.Combine(CurrentDirectory, licenseFileName);
                }
                if (!File.Exists(filePath))
                {
                    LogEntry("Contoso SSRS XAML Extension", "SSRS Extension License: '" + filePath + "' cannot be found", EventLogEntryType.Warning);
                    CurrentDirectory = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"PrivateAssemblies");
                    filePath = Path.Combine(CurrentDirectory, licenseFileName);
                }
                if (!File.Exists(filePath))
                {
                    LogEntry("Contoso SSRS XAML Extension", "SSRS Extension License: '" + filePath + "' cannot be found", EventLogEntryType.Warning);
                    CurrentDirectory = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // Drops the file name by blanking the last backslash-separated piece, so
                    // "C:\a\b\x.dll" becomes "C:\a\b\".
                    string[] split = CurrentDirectory.Split(new char[] { '\\' });
                    split[split.Length - 1] = "";
                    CurrentDirectory = String.Join(@"\", split);
                    filePath = Path.Combine(CurrentDirectory, licenseFileName);
                }
                if (!File.Exists(filePath))
                {
                    LogEntry("Contoso SSRS XAML Extension", "SSRS Extension License: '" + filePath + "' cannot be found", EventLogEntryType.Warning);
                    filePath = Path.Combine(Directory.GetCurrentDirectory(), licenseFileName);
                }
                if (!File.Exists(filePath))
                {
                    LogEntry("Contoso SSRS XAML Extension", "SSRS Extension License: '" + filePath + "' cannot be found", EventLogEntryType.Warning);
                    filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), licenseFileName);
                }
                if (!File.Exists(filePath))
                {
                    // As a last resort, each value under Instance Names\RS holds an instance id,
                    // whose Setup key gives SQLPath. The file is then looked for in SQLPath plus
                    // ReportServer\bin, adding a backslash only when SQLPath lacks one; the first
                    // existing file wins. Missing registry keys or values throw into the outer
                    // catch.
                    Microsoft.Win32.RegistryKey view = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Microsoft SQL Server");
                    Microsoft.Win32.RegistryKey key = view.OpenSubKey(@"Instance Names\RS");
                    if (key != null)
                    {
                        //all instances installed
                        foreach (string keyVal in key.GetValueNames())
                        {
                            Microsoft.Win32.RegistryKey rsInstance = view.OpenSubKey(string.Format(@"{0}\{1}", key.GetValue(keyVal), "Setup"));
                            if (rsInstance != null)
                            {
                                Version instanceVersion = new Version((string)rsInstance.GetValue("Version"));
                                string installFolder = (string)rsInstance.GetValue("SQLPath");
                                if (installFolder.Trim().EndsWith(@"\"))
                                { installFolder = installFolder + @"ReportServer\bin\" + licenseFileName; }
                                else
                                { installFolder = installFolder + @"\ReportServer\bin\" + licenseFileName; }
                                if (File.Exists(installFolder))
                                { filePath = installFolder; break; }
                            }
                        }
                    }
                }
                if (!File.Exists(filePath))
                {
                    LogEntry("Contoso SSRS XAML Extension", "SSRS Extension License: '" + filePath + "' cannot be found", EventLogEntryType.Warning);
                }
                else
                {
                    LogEntry("Contoso SSRS XAML Extension", "SSRS Extension License: '" + filePath + "' found", EventLogEntryType.Information);
                }
                // Current local time, compared below with the license ExpDate.
                DateTime cDate = DateTime.Now;
                string SN = "";
                string vType = "";
                string make = "";
                string clientName = "";
                //get client informaiton


                try
                {
                    // WMI on the local cimv2 namespace supplies the OS serial number (compared
                    // with the license SN) and the computer name (used for the fallback file
                    // name). An exception here records error but does not stop the check.
                    GetHost = new System.Management.ManagementScope("\\\\.\\root\\cimv2");

                    GetHost.Connect();
                    string queryStr = "SELECT UUID FROM Win32_ComputerSystemProduct";
                    System.Management.ObjectQuery GetHostQuery = new System.Management.ObjectQuery(queryStr);
                    System.Management.ManagementObjectSearcher GetHostSearcher = new System.Management.ManagementObjectSearcher(GetHost, GetHostQuery);
                    System.Management.ManagementObjectCollection MOSCollection = GetHostSearcher.Get();

                    foreach (System.Management.ManagementObject MO in MOSCollection)
                    {
                        string HostUUID = (string)MO["UUID"];
                        break;
                    }
                    queryStr = "SELECT Domain FROM Win32_ComputerSystem";
                    GetHostQuery = new System.Management.ObjectQuery(queryStr);
                    GetHostSearcher = new System.Management.ManagementObjectSearcher(GetHost, GetHostQuery);
                    MOSCollection = GetHostSearcher.Get();

                    foreach (System.Management.ManagementObject MO in MOSCollection)
                    {
                        string HostUUID = "DC=" + ((String)MO["Domain"]).Replace(".", ",DC=");
                        break;
                    }

                    queryStr = "SELECT SerialNumber,CSName,BuildNumber  FROM Win32_OperatingSystem";
                    GetHostQuery = new System.Management.ObjectQuery(queryStr);
                    GetHostSearcher = new System.Management.ManagementObjectSearcher(GetHost, GetHostQuery);
                    MOSCollection = GetHostSearcher.Get();

                    foreach (System.Management.ManagementObject MO in MOSCollection)
                    {
                        clientName = (string)MO["CSName"];
                        SN = (string)MO["SerialNumber"];
                        break;
                    }
                    queryStr = "SELECT SystemType FROM Win32_ComputerSystem";
                    GetHostQuery = new System.Management.ObjectQuery(queryStr);
                    GetHostSearcher = new System.Management.ManagementObjectSearcher(GetHost, GetHostQuery);
                    MOSCollection = GetHostSearcher.Get();

                    foreach (System.Management.ManagementObject MO in MOSCollection)
                    {
                        // Keeps the text before the first hyphen, so "x64-based PC" gives "x64".
                        // When there is no hyphen, or it is the first character, the whole string
                        // is kept.
                        vType = MO["SystemType"].ToString();
                        if (vType.IndexOf('-') <= 0) { break; }
                        vType = vType.Substring(0, vType.IndexOf('-'));
                        break;
                    }
                    GetHost = null;
                }
                catch (Exception oEx)
                {
                    error = "Error Retrieving Server Information: " + oEx.Message + "\nStack: " + oEx.StackTrace;
                }
                // A second, separate WMI pass; if it throws, its message replaces any error set by
                // the first pass.
                try
                {
                    GetHost = new System.Management.ManagementScope("\\\\.\\root\\cimv2");
                    GetHost.Connect();
                    string queryStr = "SELECT UUID FROM Win32_ComputerSystemProduct";
                    System.Management.ObjectQuery GetHostQuery = new System.Management.ObjectQuery(queryStr);
                    System.Management.ManagementObjectSearcher GetHostSearcher = new System.Management.ManagementObjectSearcher(GetHost, GetHostQuery);
                    System.Management.ManagementObjectCollection MOSCollection = GetHostSearcher.Get();

                    foreach (System.Management.ManagementObject MO in MOSCollection)
                    {
                        string HostUUID = (string)MO["UUID"];
                        break;
                    }
                    queryStr = "SELECT SerialNumber,CSName FROM Win32_OperatingSystem";
                    GetHostQuery = new System.Management.ObjectQuery(queryStr);
                    GetHostSearcher = new System.Management.ManagementObjectSearcher(GetHost, GetHostQuery);
                    MOSCollection = GetHostSearcher.Get();

                    string OSVersion = "";

                    foreach (System.Management.ManagementObject MO in MOSCollection)
                    {
                        OSVersion = (string)MO["SerialNumber"];
                        break;
                    }
                    queryStr = "SELECT SystemType FROM Win32_ComputerSystem";
                    GetHostQuery = new System.Management.ObjectQuery(queryStr);
                    GetHostSearcher = new System.Management.ManagementObjectSearcher(GetHost, GetHostQuery);
                    MOSCollection = GetHostSearcher.Get();

                    foreach (System.Management.ManagementObject MO in MOSCollection)
                    {
                        // Same hyphen trimming as above, followed by lower-casing.
                        make = MO["SystemType"].ToString();
                        if (make.IndexOf('-') <= 0) { break; }
                        make = make.Substring(0, make.IndexOf('-')).ToLower();
                        break;
                    }
                    GetHost = null;
                }
                catch (Exception ex)
                {
                    error = "Error Retrieving Client Information: " + ex.Message + "\nStack: " + ex.StackTrace;
                }
                // Reached only after every folder and the registry failed; at that point
                // CurrentDirectory holds the executing assembly's folder. The file name is retried
                // with the WMI computer name, which becomes "_License.xml" if WMI gave none.
                if (!File.Exists(filePath))
                {
                    filePath = Path.Combine(CurrentDirectory, clientName + "_License.xml");
                }
                if (!File.Exists(filePath))
                {
                    // The full searched path goes into the error; InternalRender escapes it before
                    // writing.
                    error = "License File not found: " + filePath;
                    return false;
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while the license
                // XML loads.
                doc.XmlResolver = null;
                string xmlData = Encoding.UTF8.GetString(File.ReadAllBytes(filePath));
                doc.LoadXml(xmlData);
                // GetElementsByTagName returns an empty list when a tag is absent, and its [0]
                // indexer then yields null, which the check below catches.
                XmlNode nProduct = doc.GetElementsByTagName("Product")[0];
                XmlNode nSSRS = doc.GetElementsByTagName("XamlSSRSExtension")[0];
                XmlNode nClientInfo = doc.GetElementsByTagName("Client")[0];
                XmlNode nLicenseInfo = doc.GetElementsByTagName("License")[0];
                SignedXml signedXml = new SignedXml(doc);
                XmlNodeList nodeList = doc.GetElementsByTagName("Signature");
                if (nodeList == null || nodeList.Count == 0 || nSSRS == null || nClientInfo == null || nProduct == null || nLicenseInfo == null)
                {
                    error = "License nodes have invalid values";
                    return false;
                }
                // The SN attribute must equal the WMI serial number, ignoring case and surrounding
                // spaces, and ExpDate, parsed in the current culture, must not be earlier than
                // now. A missing attribute throws into the outer catch. The signature is only
                // checked once both content tests pass.
                if ((nSSRS.Attributes["SN"].Value.ToLower().Trim() == SN.ToLower().Trim())
                    && (DateTime.Parse(doc.GetElementsByTagName("License")[0].Attributes["ExpDate"].Value) >= cDate))
                {
                    // Loads the first Signature element and verifies the document against the
                    // imported RSA public key; only a valid signature caches success.
                    signedXml.LoadXml((XmlElement)nodeList[0]);
                    if (signedXml.CheckSignature(rsaClient))
                    {
                        IsChecked = true;
                        return IsChecked;
                    }
                    else
                    {
                        error = "Invalid License Signature";
                        return false;
                    }


                }
                error = "Invalid or Expired License Content";
                return false;


            }
            catch (Exception ex)
            {
                // Any unexpected failure, including XML parse errors and missing attributes, is
                // logged as an Error event together with the license path being read.
                error = "Error Retrieving License File '" + filePath + "': " + ex.Message + (ex.StackTrace == null?"" :"\nStack: " + ex.StackTrace);
                LogEntry("Contoso SSRS XAML Extension", error, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Writes to the Windows event log under the given source. If that throws, for example
        /// because the source cannot be registered, the message and the exception text are appended
        /// to a text file on the C: drive instead. Failures there are swallowed, so logging never
        /// throws to the caller.
        /// </summary>
        private void LogEntry(string source, string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(source, message, type);
            }
            catch (Exception exx)
            {
                try
                {
                    TextWriter Wri = File.AppendText("c:\\ContosoXamlExtension.txt");
                    Wri.Write(message + "\n" + exx.Message);
                    Wri.Close();
                }
                catch { }
            }
        }
    }
}
