/*
 * Visual-tree searches: FindParent walks up from an element, and FindChild searches down
 * depth-first.
 */
using System.Windows;
using System.Windows.Media;

namespace LanriRen.WindowsDesktop.App.View;

public static class VisualTreeUtils
{
    /// <summary>
    /// The start element itself counts as a match; returns null when obj is null or no ancestor has
    /// the type.
    /// </summary>
    public static TParent FindParent<TParent>(DependencyObject obj) where TParent : DependencyObject
    {
        DependencyObject parent = obj;

        while (parent != null && !(parent is TParent))
        {
            parent = VisualTreeHelper.GetParent(parent);
        }

        return parent as TParent;
    }

    public static T FindChild<T>(DependencyObject obj, System.Predicate<T> predicate = null) where T : DependencyObject
    {
        if (obj == null)
        {
            return null;
        }

        predicate ??= Default<T>.TruePredicate;

        // Each child is tested and then fully searched before its next sibling; with children A
        // and B, a match deep under A is returned ahead of B itself.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(obj, i);

            if (child is T item)
            {
                if (predicate == null || predicate(item))
                {
                    return item;
                }
            }

            T childItem = FindChild(child, predicate);

            if (childItem != null)
            {
                return childItem;
            }
        }

        return null;
    }

    private static class Default<T>
    {
        public static bool TruePredicate(T d) => true;
    }
}
