/*
 * Turns an enum value into display text for WPF bindings, using the Description of the first
 * DescriptionAttribute on the value's enum field. When that field has no such attribute, it falls
 * back to the member name.
 */
using System;
using System.Windows.Data;
using System.ComponentModel;
using System.Globalization;

namespace PostSharp.Settings
{
	class EnumDescriptionConverter : IValueConverter
	{      
		public EnumDescriptionConverter()
		{
		}


		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			Enum myEnum=(Enum)value; 
			string description; 
			// Looks up the enum field whose name matches the value's ToString result and reads its
			// DescriptionAttribute, ignoring inherited ones.
			object[] objs=myEnum.GetType().GetField(myEnum.ToString()).GetCustomAttributes(typeof(DescriptionAttribute),false); 
			if(objs.Length==0) 
				description=myEnum.ToString(); 
			else 
				description=((DescriptionAttribute)objs[0]).Description; 
			return description;

		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return string.Empty;
		}

		#endregion
	}
}
