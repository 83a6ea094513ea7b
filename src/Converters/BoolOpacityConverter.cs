/*
 * Maps true to opacity 0.7 and false to full opacity 1, dimming an element while the bound flag is
 * set; one-way only.
 */
using CuentasClaras.Models;
using System.Globalization;

namespace CuentasClaras.Converters;

class BoolOpacityConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (bool)value ? 0.7 : 1;
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
