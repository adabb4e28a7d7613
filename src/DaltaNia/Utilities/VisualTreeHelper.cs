/*
 * XAML tree helpers. GetChild searches depth-first below an element and returns the first
 * descendant of the given type. GetRoot gives the current window's content.
 */
using Windows.UI.Xaml;

namespace DaltaNia.Utilities
{
    internal static class VisualTreeHelper
    {
        /// <summary>
        /// 在元素的子孙中查找第一个指定类型的元素
        /// </summary>
        public static T GetChild<T>(this object element) where T : DependencyObject
        {
            // An argument that is not a DependencyObject, null included, gives null. The element
            // itself is never a candidate.
            if (!(element is DependencyObject parent))
            {
                return null;
            }

            var count = Windows.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = Windows.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                // Each child is checked before its own descendants, and its whole subtree before
                // later siblings.
                var found = child as T ?? GetChild<T>(child);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// 窗口的根元素
        /// </summary>
        public static UIElement GetRoot()
        {
            return Window.Current.Content;
        }
    }
}
