/*
 * Maps booleans to Visibility for XAML bindings, and back.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace DaltaNia.Utilities
{
    internal class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Only a boxed true gives Visible. False, null or any non-bool gives Collapsed.
            return value is bool visible && visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // Only Visible converts back to true; anything else is false.
            return value is Visibility visibility && visibility == Visibility.Visible;
        }
    }
}
