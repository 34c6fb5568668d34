using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace velveLin.Configure
{
	/// <summary>
	/// True gives Visible, false gives Hidden, so the hidden element keeps its space.
	/// </summary>
	public class BooleanToVisibleHiddenConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
			value is true ? Visibility.Visible : Visibility.Hidden;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
			throw new NotSupportedException();
	}
}
