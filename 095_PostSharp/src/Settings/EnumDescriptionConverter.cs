/*
 * Converts an enum value for WPF binding into the text of its Description attribute, falling back
 * to the member name; converting back always yields an empty string.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace PostSharp.Settings
{
  class EnumDescriptionConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      Enum myEnum = (Enum) value;
      // The field is looked up by the value's name, so a value that names no single member, such
      // as a combined or undefined number, finds no field here.
      object[] objs = myEnum.GetType().GetField(myEnum.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

      return objs.Length == 0 ? myEnum.ToString() : ((DescriptionAttribute) objs[0]).Description;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return String.Empty;
    }
  }
}
