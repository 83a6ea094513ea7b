/*
 * Multi-binding converter taking a user name, then an id. It appends ConstApp.SufijoTu when the id
 * matches App.UsuarioAutenticado, then a colon: "Ana" becomes "Ana" + suffix + ":".
 */
using CuentasClaras.Generales;
using System.Globalization;

namespace CuentasClaras.Converters;

class NombreConverter : IMultiValueConverter
{
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
	{
		string nombreUsuario = (string)values[0];
		string idUsuario = (string)values[1];

		return (App.UsuarioAutenticado.Id == idUsuario ? nombreUsuario + ConstApp.SufijoTu : nombreUsuario) + ":";
	}
	public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
