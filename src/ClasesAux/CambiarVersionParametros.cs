/*
 * Two required strings, a platform and a value, grouped as one parameter object.
 */
namespace CuentasClaras.ClasesAux;

class CambiarVersionParametros
{
	public required string Plataforma { get; set; } 
	public required string Valor { get; set; }
}
