namespace GalleVel.XamlRendering.CustomFormating
{
    /// <summary>
    /// Text alignment by the codes StyleEnumConverter gives; General is an unset alignment.
    /// </summary>
    internal enum TextAlignments : byte
    {
        General = 0,
        Left = 1,
        Center = 2,
        Right = 3,
    }
}
