namespace GalleVel.Extensions.Installer
{
    /// <summary>
    /// The kinds of add-on the installer offers for a Reporting Services instance.
    /// </summary>
    internal enum SsrsExtensionType
    {
        DataExtension,
        SecurityExtension,
        XamlRenderingExtension,
        Xaml2RenderingExtension
    }
}
