/*
 * WPF value converter that shows an enum value as text. It uses the DescriptionAttribute text when
 * the enum member carries attributes, and the member name otherwise.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Reflection;

namespace PostSharp.HQ
{
    internal class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Enum myEnum = (Enum) value;
            string description;

            // Looks up the enum member's field by its name; for example, a value whose ToString is
            // Red reads the field Red.
            FieldInfo fi = myEnum.GetType().GetField(myEnum.ToString());
            object[] attrib = fi.GetCustomAttributes(false);
            if (attrib.Length == 0)
            {
                description = myEnum.ToString();
            }
            else
            {
                // Only the first custom attribute on the field is read.
                DescriptionAttribute descriptionAttrib = attrib[0] as DescriptionAttribute;
                description = descriptionAttrib.Description;
            }

            return description;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back never recovers the enum; every input yields an empty string.
            return string.Empty;
        }
    }
}
