/*
 * Bundles a view model, a method name and its arguments; Utils.GetDEVM builds it.
 */
using CuentasClaras.ViewModels;

namespace CuentasClaras.ClasesAux;

public class DatosEventoViewModel
{
	public required BaseViewModel ViewModel { get; set; }
	
	public required string NombreMetodo { get; set; }

	public required object[] ParametrosMetodo { get; set; }
}
