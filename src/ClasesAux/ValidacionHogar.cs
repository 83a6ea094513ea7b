/*
 * Adds an optional household and new name to a validation result.
 */
using CuentasClaras.Models;

namespace CuentasClaras.ClasesAux;

class ValidacionHogar : Validacion
{
	public Hogar? Hogar { get; set; }
	public string? NuevoNombre { get; set; }
}
