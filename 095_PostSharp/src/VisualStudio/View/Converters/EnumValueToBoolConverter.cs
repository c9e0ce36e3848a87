/*
 * Maps an enum-backed binding value to a bool by comparing its integer value with the binding
 * parameter, and maps true back to that parameter while leaving the source unchanged otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace PostSharp.VisualStudio.View.Converters
{
    public class EnumValueToBoolConverter: IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxes the value as an int and parses the parameter text, so a value of 2 with
            // parameter "2" gives true.
            if ((int)value == int.Parse(parameter.ToString()))
                return true;
            
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing tells WPF not to update the source, so unchecking or a non-bool
            // input never writes a value back.
            if (!(value is bool) || !(bool)value)
                return Binding.DoNothing;

            return parameter;
        }
        #endregion
    }
}
