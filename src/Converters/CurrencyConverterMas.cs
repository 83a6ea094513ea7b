/*
 * Like CurrencyConverter, but Convert shows an explicit sign before the unsigned currency text.
 * ConvertBack drops that sign and the separators, then parses the remaining digits.
 */
using CuentasClaras.Generales;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CuentasClaras.Converters
{
	public partial class CurrencyConverterMas : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			double mValue = (double)value;
			// FormatoMoneda drops the sign, so it is prefixed here: 5 gives "+", while 0 and -5
			// both give "-".
			return (mValue > 0 ? "+" : "-") + Utils.FormatoMoneda(mValue);
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string valueString = value?.ToString() ?? string.Empty;
			// Drops the first character, the sign added by Convert. An empty string stays empty.
			valueString = valueString.Length > 0 ? valueString[1..valueString.Length] : valueString;
			// With the sign gone, separators and symbols are removed. Empty, unparsable or
			// non-positive results all become decimal zero.
			valueString = NonDigitRegex().Replace(valueString ?? string.Empty, "");

			if (valueString.Length <= 0)
				return decimal.Zero;
			else if (!long.TryParse(valueString, out long valor))
				return decimal.Zero;
			else if (valor <= 0)
				return decimal.Zero;
			else
				return valor;
		}

		[GeneratedRegex(@"\D")]
		private static partial Regex NonDigitRegex();
	}
}
