namespace CuentasClaras.Views;

/// <summary>
/// Heads every page with the subtitle of the page's view model.
/// </summary>
public partial class EncabezadoView : ContentView
{
	public EncabezadoView()
	{
		InitializeComponent();
	}
}
