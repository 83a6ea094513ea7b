/*
 * Builds the count text for movements added without a connection. The singular form is used only
 * for exactly 1, so 0 and 2 take the plural.
 */
using System.Globalization;

namespace CuentasClaras.Converters;

class MovimientoOfflineConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		int cantidad = (int)value;
		if (cantidad == 1)
			return $"{cantidad} movimiento agregado sin conexión";
		else
			return $"{cantidad} movimientos agregados sin conexión";
	}
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
