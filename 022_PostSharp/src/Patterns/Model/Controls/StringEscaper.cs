using System;
using System.Globalization;
using System.Windows.Data;
using PostSharp.Patterns.Model.Controls;

namespace PostSharp.Patterns.Model.Controls
{
    /// <summary>
    /// A <see cref="IValueConverter"/> doubling every character ‘_’, which is necessary when creating <see cref="MenuItem"/>s for strings
    /// that could contain ‘_’, which would otherwise set up a mnemonic.
    /// </summary>
    public sealed class StringEscaper : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            var s = value as string;
            if (s == null)
            {
                return value;
            }
            else
            {
                return s.Replace( "_", "__" );
            }
        }

        /// <summary>
        /// Converts back to the original string.
        /// </summary>
        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            var s = value as string;
            if ( s == null )
            {
                return value;
            }
            else
            {
                return s.Replace( "__", "_" );
            }
        }
    }
}
