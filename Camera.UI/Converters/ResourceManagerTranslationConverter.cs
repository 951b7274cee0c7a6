/*
 * Multi-binding converter that runs a text through a resource manager, with the text as the first
 * binding and the ResourceManager as the second; when there is no manager, the text is shown
 * unchanged.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    public class ResourceManagerTranslationConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Exactly two bindings are required, and any other count returns UnsetValue.
            if (values == null || values.Length != 2)
            {
                return DependencyProperty.UnsetValue;
            }

            // The first value can be any object and is turned into its ToString form, so enums and
            // numbers can be translated as well.
            var text = values[0] != null ? values[0].ToString() : null;
            var resourceManager = values[1] as ResourceManager;
            if (text == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Without a manager there is nothing to look up, so the raw text is returned as a
            // fallback instead of UnsetValue.
            if (resourceManager == null)
            {
                return text;
            }

            return Extensions.Translate(resourceManager, text);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
