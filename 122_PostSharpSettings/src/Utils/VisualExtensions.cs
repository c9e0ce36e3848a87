/*
 * Walks a WPF visual tree depth first, lazily yielding every descendant of a visual, each child
 * only after all of its own descendants.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PostSharp.Settings.Utils
{
    public static class VisualExtensions
    {
        public static IEnumerable<DependencyObject> GetChildren(this Visual visual)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                var child = VisualTreeHelper.GetChild(visual, i);

                // Only Visual children are descended into; other dependency objects are yielded
                // without looking beneath them.
                if (child is Visual)
                {
                    foreach (var c in ((Visual)child).GetChildren())
                        yield return c;
                }
                yield return child;
            }
        }
    }
}
