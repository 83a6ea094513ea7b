/*
 * Code-behind for a XAML content view; its constructor builds the markup-defined UI.
 */
using CuentasClaras.Generales;

namespace CuentasClaras.Views;

public partial class GastoMostrarView : ContentView
{
    public GastoMostrarView()
	{
		InitializeComponent();
    }
}
