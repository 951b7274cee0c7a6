namespace Camera.UI
{
    /// <summary>
    /// Values the program's WPF dialogs share.
    /// </summary>
    internal static class Wpf
    {
        /// <summary>
        /// Open-file filter for the image formats an image source reads (JPEG, BMP, PNG, GIF, TIFF).
        /// </summary>
        public const string DialogFilterImages = "Image files|*.jpg;*.jpeg;*.bmp;*.png;*.gif;*.tif;*.tiff|All files|*.*";
    }
}
