/*
 * One resource of a rendered document, such as an image, with its MIME type and bytes.
 */
namespace GalleVel.XamlRendering.Extension
{
    class ResourceEx
    {
        internal ResourceEx(string mimeType, byte[] data)
        {
            MimeType = mimeType;
            ResourceData = data;
        }

        internal string MimeType { get; private set; }

        internal byte[] ResourceData { get; private set; }
    }

    /// <summary>
    /// Title of a rendered document, with a reference back to it.
    /// </summary>
    class DocumentInfoEx
    {
        internal string Title { get; set; }

        internal DocumentEx ParentDocument { get; set; }
    }
}
