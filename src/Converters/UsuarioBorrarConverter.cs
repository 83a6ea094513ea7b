/*
 * Multi-binding converter that is true only when the first name is null, empty or whitespace and
 * the second value is null. An empty-string second value gives false.
 */
using CuentasClaras.Generales;
using System.Globalization;

namespace CuentasClaras.Converters;

class UsuarioBorrarConverter : IMultiValueConverter
{
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
	{
		string nombreUsuario = (string)values[0];
		string nombreUsuarioBorrar = (string)values[1];

		return string.IsNullOrWhiteSpace(nombreUsuario) && nombreUsuarioBorrar == null;
	}
	public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
