/*
 * Writes a report image: its bytes and MIME type come from its instance. AutoSize shows it at its
 * own size, Fit stretches it to the item, FitProportional keeps its ratio and Clip shows it at its
 * size, cut to the item. Charts, gauges and maps are the image their instance gives (PNG).
 */
using System.IO;
using GalleVel.XamlRendering.Extension;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
    /// <summary>
    /// InitializeItems fills imageData and mimeType. GetResourceObject and CheckImageDimensions
    /// then read them, and subclasses change only how they are filled.
    /// </summary>
    class ImageAdapter : ImageAbstractAdapter
    {
        protected byte[] imageData;
        protected string mimeType;
        int imageWidth;
        int imageHeight;

        protected override void InitializeItems()
        {
            // If the instance is missing or is not an ImageInstance, both fields are null and the
            // image gets no resource.
            ImageInstance instance = ReportItem.Instance as ImageInstance;
            imageData = instance == null ? null : instance.ImageData;
            mimeType = instance == null ? null : instance.MIMEType;
        }

        protected override string GetItemUrl(XamlWriter writer)
        {
            // An image item carries no link, so the URL is always empty.
            return "";
        }

        protected override bool IsAutoSize()
        {
            // Only AutoSize takes the item's size from the picture's own pixel size, through
            // GetItemWidth and GetItemHeight.
            return ((Image)ReportItem).Sizing == Image.Sizings.AutoSize;
        }

        protected override string GetStretchValue()
        {
            // Maps to the XAML Stretch values: FitProportional to Uniform, Clip to None, and Fit
            // and AutoSize to Fill.
            switch (((Image)ReportItem).Sizing)
            {
                case Image.Sizings.FitProportional:
                    return "Uniform";
                case Image.Sizings.Clip:
                    return "None";
                default:
                    return "Fill";
            }
        }

        protected override ResourceEx GetResourceObject(XamlWriter writer, int width, int height)
        {
            // Missing or zero-length data yields null, so no resource is written. The width and
            // height are not used.
            return imageData == null || imageData.Length == 0 ? null : new ResourceEx(mimeType, imageData);
        }

        /// <summary>
        /// Measures the image itself.
        /// </summary>
        protected override void CheckImageDimensions()
        {
            // Reset first, so an item without data measures 0 by 0.
            imageWidth = imageHeight = 0;
            if (imageData == null || imageData.Length == 0)
                return;
            // Decodes the bytes with System.Drawing, which throws on data it cannot read. The
            // example host's 4 by 4 PNG measures 4 by 4.
            using (MemoryStream stream = new MemoryStream(imageData))
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
            {
                imageWidth = image.Width;
                imageHeight = image.Height;
            }
        }

        protected override int GetItemHeight()
        {
            return imageHeight;
        }

        protected override int GetItemWidth()
        {
            return imageWidth;
        }

        protected override void WriteBorders(XamlWriter writer)
        {
            StyleHelper.WriteBorders(writer, ReportItem);
        }

        protected override void WriteToolTip(XamlWriter writer)
        {
            // For an expression, the evaluated text comes from the instance; otherwise the fixed
            // value is used. Empty text writes no attribute.
            string toolTip = ReportItem.ToolTip.IsExpression ? ReportItem.Instance.ToolTip : ReportItem.ToolTip.Value;
            if (!string.IsNullOrEmpty(toolTip))
                writer.WriteAttributeString("ToolTipService.ToolTip", toolTip);
        }
    }

    class ChartAdapter : ImageAdapter
    {
        protected override void InitializeItems()
        {
            // The instance draws the picture as a stream, which is turned into bytes. The MIME
            // type is fixed to PNG.
            imageData = XamlWriter.GetImageData(GetImage());
            mimeType = "image/png";
        }

        /// <summary>
        /// These items never autosize and always fill their box, so the pixel size of the picture
        /// does not change the layout.
        /// </summary>
        protected override bool IsAutoSize()
        {
            return false;
        }

        protected override string GetStretchValue()
        {
            return "Fill";
        }

        /// <summary>
        /// The cast throws if the instance is of another type. Gauge and map override only this, to
        /// read from their own instance types.
        /// </summary>
        protected virtual Stream GetImage()
        {
            return ((ChartInstance)ReportItem.Instance).GetImage();
        }
    }

    class GaugeAdapter : ChartAdapter
    {
        protected override Stream GetImage()
        {
            // Same path as a chart, but the picture comes from the gauge panel's instance.
            return ((GaugePanelInstance)ReportItem.Instance).GetImage();
        }
    }

    class MapAdapter : ChartAdapter
    {
        protected override Stream GetImage()
        {
            // Same path as a chart, but the picture comes from the map's instance.
            return ((MapInstance)ReportItem.Instance).GetImage();
        }
    }
}
