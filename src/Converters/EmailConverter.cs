/*
 * Displays an email, or "No registrado" when the value is null or lacks an '@'; only that
 * character is checked.
 */
using System.Globalization;

namespace CuentasClaras.Converters;

class EmailConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		string valueEmail = "";

		if (value != null)
			valueEmail = (string)value;

		if (!valueEmail.Contains('@'))
			return "No registrado";
		else
			return valueEmail;
	}
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
