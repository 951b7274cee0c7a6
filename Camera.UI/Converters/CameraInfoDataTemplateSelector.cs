/*
 * Chooses the data template for a camera item by the interface it implements: streaming
 * controllers get the controller template and media profiles get the profile template.
 */
namespace Camera.UI.Converters
{
    using System.Windows;
    using System.Windows.Controls;

    using Camera.Common;

    internal class CameraInfoDataTemplateSelector : DataTemplateSelector
    {
        #region Public Properties

        public DataTemplate MediaControllerTemplate { get; set; }

        public DataTemplate MediaProfileTemplate { get; set; }

        #endregion

        #region Public Methods

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
            {
                return null;
            }

            // Checked first, so an object implementing both interfaces gets the controller
            // template; null items, unmatched types or unset template properties give null, so
            // this selector supplies no template.
            if (item is IStreamingController)
            {
                return MediaControllerTemplate;
            }

            if (item is IMediaProfile)
            {
                return MediaProfileTemplate;
            }

            return null;
        }

        #endregion
    }
}
