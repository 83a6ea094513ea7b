/*
 * Two-way binding between a double amount and currency text in the Colombian culture. Convert
 * formats through Utils.FormatoMoneda. ConvertBack keeps only digits and returns a positive long,
 * or decimal zero otherwise.
 */
using CuentasClaras.Generales;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CuentasClaras.Converters
{
	public partial class CurrencyConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Utils.FormatoMoneda((double)value);
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null) return value;

			// Every non-digit is stripped, so "$1.234" becomes "1234". Text too long for a long
			// fails TryParse and yields zero.
			string valueString = NonDigitRegex().Replace(value?.ToString() ?? string.Empty, "");

			if (valueString.Length <= 0) return decimal.Zero;

			if (!long.TryParse(valueString, out long valor))
				return decimal.Zero;

			if (valor <= 0)
				return decimal.Zero;

			return valor;
		}


		[GeneratedRegex(@"\D")]
		private static partial Regex NonDigitRegex();
	}
}
