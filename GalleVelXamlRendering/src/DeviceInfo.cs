/*
 * Builds image source paths by prefixing a resource id with a service URL that starts empty and is
 * set through ServiceUrl.
 */
using System.Collections.Specialized;
using System.Drawing.Imaging;

namespace GalleVel.XamlRendering
{
    /// <summary>
    /// Содержит DeviceInfo для DeviceInfoSettings.
    /// </summary>
    class DeviceInfo
    {
        string _ServiceUrl = "";
        internal DeviceInfo(NameValueCollection deviceInfo)
        {
        }
        /// <summary>
        /// Получает путь к ImageSource
        /// </summary>
        internal string GetImageSource(string resourceId)
        {
            // Plain concatenation: no separator is inserted between the URL and the id.
            return _ServiceUrl + resourceId;
        }

        internal string ServiceUrl { get { return _ServiceUrl; } set { _ServiceUrl = value; } }
    }
}
