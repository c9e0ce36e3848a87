using System.Windows;
using System.Windows.Media;
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Viewer
{
    /// <summary>
    /// Helpers the views and view models call and that no part holds: the short caption of an activity and the
    /// search for an ancestor in the visual tree.
    /// </summary>
    public static class ViewerExtensions
    {
        /// <summary>
        /// The method name of the activity, else its description, else its kind.
        /// </summary>
        public static string GetShortDescription( this ActivityModel activity )
        {
            var text = activity.MethodName.ToString();

            if ( string.IsNullOrEmpty( text ) )
            {
                text = activity.Description.ToString();
            }

            return string.IsNullOrEmpty( text ) ? activity.ActivityKind.ToString() : text;
        }

        /// <summary>
        /// The nearest ancestor of type <typeparamref name="T"/> in the visual tree, or <c>null</c>.
        /// </summary>
        public static T FindParent<T>( this DependencyObject element ) where T : DependencyObject
        {
            for ( var parent = VisualTreeHelper.GetParent( element ); parent != null; parent = VisualTreeHelper.GetParent( parent ) )
            {
                if ( parent is T found )
                {
                    return found;
                }
            }

            return null;
        }
    }
}
