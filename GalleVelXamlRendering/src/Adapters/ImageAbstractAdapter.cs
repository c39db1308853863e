/*
 * Base for adapters that render picture-like items. WriteInternal fixes the markup shape and the
 * order of calls, and subclasses supply the data through the abstract hooks, starting with
 * InitializeItems. It writes an outer Grid placed by the cell (canvas or grid), then an inner
 * Image with a generated name, tooltip and margins. The Image is sized from the item, or for
 * auto-size from the subclass's measured dimensions, and GetResourceObject's payload is registered
 * as a document resource under the Image's GUID. Border markup follows inside the Grid.
 */
using GalleVel.XamlRendering.Extension;
using Microsoft.ReportingServices.OnDemandReportRendering;
using System;

namespace GalleVel.XamlRendering.Adapters
{
    /// <summary>
    /// Adapter that other Image and Chart Adapters will derive from.
    /// </summary>
    abstract class ImageAbstractAdapter : ReportItemAdapter
    {
        #region Private members

        /// <summary>
        /// Holds BorderDefinition
        /// </summary>
        private BorderDefinition _borderDefinition = null;

        #endregion


        #region Abstract and virtual methods.

        /// <summary>
        /// Returns the url of the report item.
        /// </summary>
        /// <returns>The url-uri to the report server item.</returns>
        protected abstract string GetItemUrl(XamlWriter writer);

        /// <summary>
        /// Returns the stretch style of the image.
        /// </summary>
        /// <returns>Returns the string name of the stretch style. (None, Fill, or Uniform).</returns>
        protected virtual string GetStretchValue()
        {
            // Used only when IsAutoSize is false; the auto-size path always writes None.
            return "Fill";
        }

        /// <summary>
        /// Returns whether the image should be automatically sized to its extents.
        /// </summary>
        /// <returns>Returns true if the image should be sized to its extents (the image width and height is known).</returns>
        protected virtual bool IsAutoSize()
        {
            // Returning false sends rendering down the fixed item-size path.
            return false;
        }

        #endregion Abstract and virtual methods.

        /// <summary>
        /// Called once per write with the pixel size the image is shown at; returning null stores
        /// no resource.
        /// </summary>
        protected abstract ResourceEx GetResourceObject(XamlWriter writer, int width, int height);
        /// <summary>
        /// Called first in WriteInternal, before every other hook, so state the other hooks read
        /// can be set up here.
        /// </summary>
        protected abstract void InitializeItems();
        /// <summary>
        /// Called only on the auto-size path, before GetItemHeight and GetItemWidth.
        /// </summary>
        protected abstract void CheckImageDimensions();


        /// <summary>
        /// Called after the Image is closed, so its output sits inside the outer Grid beside the
        /// Image.
        /// </summary>
        protected abstract void WriteBorders(XamlWriter writer);
        protected abstract void WriteToolTip(XamlWriter writer);
        /// <summary>
        /// These pixel sizes are read only on the auto-size path.
        /// </summary>
        protected abstract int GetItemHeight();
        protected abstract int GetItemWidth();

        protected ImageAbstractAdapter()
        {
        }

        protected override void WriteInternal(XamlWriter writer, Context context)
        {
            // Initialize this image with its image data.
            InitializeItems();
            string resourceName;
            bool isHidden = false;
            // Instance-level visibility: an item that is currently hidden gets Collapsed on both
            // the Grid and the Image.
            if (ReportItem.Instance != null && ReportItem.Instance.Visibility != null && ReportItem.Instance.Visibility.CurrentlyHidden)
            {
                isHidden = true;
            }

            _borderDefinition = new BorderDefinition(ReportItem);

            // Fetched before the Grid opens. Any result other than the empty string, null
            // included, makes this method write one extra end element at the very end, so an
            // implementation returning a url must leave exactly one element open for it.
            string url = GetItemUrl(writer);

            writer.WriteStartElement("Grid");
            if (isHidden)
            {
                writer.WriteAttributeString("Visibility", "Collapsed");
            }

            //Border
            writer.WriteAttributeString("Margin", "0,0,-0.5,-0.5");

            if (context.CellInfo.UsePadding)
            {
                // This GUID names only the Grid and its canvas entry; it is replaced before the
                // Image is named.
                resourceName = Guid.NewGuid().ToString();
                writer.WriteAttributeString("x:Name", "i" + resourceName.Replace("-", ""));
                writer.Document.CanvasItems.Add("c" + resourceName.Replace("-", ""), context.CellInfo.Left.ToString() + "|" + context.CellInfo.Top.ToString() + "|" +
                                        XamlWriter.ToRoundPixels(ReportItem.Width).ToString() + "|" + XamlWriter.ToRoundPixels(ReportItem.Height).ToString());
                context.CellInfo.WriteCanvasAttributes(writer);
            }
            else
            {
                context.CellInfo.WriteGridAttributes(writer, ReportItem.ZIndex);
            }

            if (ReportItem != null && !string.IsNullOrEmpty(ReportItem.Name))
            {
                writer.WriteAttributeString("Tag", ReportItem.Name);
            }

            writer.WriteStartElement("Image");
            // Fresh GUID for the Image. The resource is stored under this value with dashes, tying
            // it to the element named "i" plus the dashless form.
            resourceName = Guid.NewGuid().ToString();
            writer.WriteAttributeString("x:Name", "i" + resourceName.Replace("-", ""));
            if (!string.IsNullOrEmpty(DocumentMapLabel) && !writer.Document.Bookmarks.ContainsKey(DocumentMapLabel))
            {
                writer.Document.Bookmarks.Add(DocumentMapLabel, new string[3] { "", "0", context.PageInfo.PageNumber.ToString() });
            }
            if (ReportItem.Instance != null && ReportItem.Instance.Visibility != null && ReportItem.Instance.Visibility.CurrentlyHidden)
            {
                writer.WriteAttributeString("Visibility", "Collapsed");
            }


            WriteToolTip(writer);

            // Always set alignment to Stretch.
            writer.WriteAttributeString("HorizontalAlignment", "Stretch");
            writer.WriteAttributeString("VerticalAlignment", "Stretch");

            StyleHelper.SetMargins(ReportItem, writer);

            ResourceEx resource = null;

            if (IsAutoSize())
            {
                // Item bounds are truncated to whole pixels and compared with the measured size.
                // For example, an item 72pt tall is 96px, and a 120px-high image raises
                // HeightCorrection to 24 unless it already holds more. Corrections only grow, so a
                // cell keeps the largest overflow among its items.
                CheckImageDimensions();

                int itemWidth = (int)XamlWriter.ToPixels(ReportItem.Width);
                int itemHeight = (int)XamlWriter.ToPixels(ReportItem.Height);

                int rectHeight = GetItemHeight();
                int rectWidth = GetItemWidth();

                if (rectHeight > itemHeight)
                {
                    if (rectHeight - itemHeight > context.CellInfo.HeightCorrection)
                        context.CellInfo.HeightCorrection = rectHeight - itemHeight;
                }
                if (rectWidth > itemWidth)
                {
                    if (rectWidth - itemWidth > context.CellInfo.WidthCorrection)
                        context.CellInfo.WidthCorrection = rectWidth - itemWidth;
                }

                writer.WriteAttributeString("Width", rectWidth.ToString());
                writer.WriteAttributeString("Height", rectHeight.ToString());
                writer.WriteAttributeString("Stretch", "None");

                // The Image is closed before the resource is requested.
                writer.WriteEndElement();

                resource = GetResourceObject(writer, rectWidth, rectHeight);
            }
            else
            {
                writer.WriteAttributeSize("Width", ReportItem.Width);
                writer.WriteAttributeSize("Height", ReportItem.Height);
                writer.WriteAttributeString("Stretch", GetStretchValue());
                writer.WriteEndElement();

                // The resource gets the item size truncated to whole pixels.
                resource = GetResourceObject(writer, (int)XamlWriter.ToPixels(ReportItem.Width), (int)XamlWriter.ToPixels(ReportItem.Height));
            }

            if (resource != null)
                writer.Document.Resources.Add(resourceName, resource);

            WriteBorders(writer);

            // Closes the outer Grid.
            writer.WriteEndElement();

            if (url != "")
            {
                writer.WriteEndElement();
            }
        }

        private void ReverseMargins(XamlWriter writer)
        {
            if (_borderDefinition != null)
                _borderDefinition.ReverseMargins(writer);
        }
    }
}
