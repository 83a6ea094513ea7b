/*
 * Pairs a Hogar id with a list of Gasto records.
 */
using CuentasClaras.Models;

namespace CuentasClaras.ClasesAux;

public class IdHogarGastos
{
	public string IdHogar { get; set; }
	public List<Gasto> Gastos { get; set; }
}
