/*
 * Binding converter that returns the negation of a bool; ConvertBack is unsupported, so bindings
 * must be one-way.
 */
using System.Globalization;

namespace CuentasClaras.Converters;

class BoolConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
