/*
 * Serializable record pairing a document id and page number with that page's XAML bytes.
 */
using System;

namespace GalleVel.XamlRendering.Extension
{
    /// <summary>
    ///  Информация о странице.
    /// </summary>
    [Serializable]
    class PageInfoEx
    {
        internal string DocumentId { get; set; }
        internal int PageNumber { get; set; }
        internal byte[] XamlPage { get; set; }
    }
}
