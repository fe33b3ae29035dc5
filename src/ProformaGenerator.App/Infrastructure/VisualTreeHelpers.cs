/*
 * Searches the visual tree depth-first for the first element of type T whose Name matches exactly,
 * comparing ordinally and case-sensitively. It descends into each child before trying that child's
 * next sibling, and returns null for a null root or when nothing matches.
 */
using System.Windows;
using System.Windows.Media;

namespace ProformaGenerator.App;

internal static class VisualTreeHelpers
{
    public static T? FindDescendant<T>(DependencyObject? root, string name)
        where T : FrameworkElement
    {
        if (root is null)
        {
            return null;
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T element && string.Equals(element.Name, name, StringComparison.Ordinal))
            {
                return element;
            }

            var nested = FindDescendant<T>(child, name);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }
}
