/*
 * Holds one member's id, name and a number, such as a signed balance.
 */
namespace CuentasClaras.ClasesAux;

class UsuarioNombreValor
{
	public string Id { get; set; } = "";
	public string Nombre { get; set; } = "";
	public double Valor { get; set; }
}
