/*
 * Chooses the menu icon file from a selection flag and the platform. "menu" gets "_small" off
 * Windows and "_blue" when selected, so selected on Android gives "menu_small_blue.png".
 */
using CuentasClaras.Generales;
using System.Globalization;

namespace CuentasClaras.Converters;

class MenuImageConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		bool esIconoSeleccionado = (bool)value;

		string image = "menu";

		if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.WinUI)
			image += "_small";

		if (esIconoSeleccionado)
			image += "_blue";

		return image + ".png";
	}
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
