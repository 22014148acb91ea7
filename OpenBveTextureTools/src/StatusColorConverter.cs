/*
 * Maps an integer status to a brush for binding: -1 gives royal blue, 0 green and any other value
 * red, while converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using OpenBveTextureTools.Core;

namespace OpenBveTextureTools
{
	public class StatusColorConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The value must be a boxed int; null or any other type throws here.
			var status = (int)value;
			if (status == -1) return System.Windows.Media.Brushes.RoyalBlue;
			if (status == 0) return System.Windows.Media.Brushes.Green;
			return System.Windows.Media.Brushes.Red;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
