/*
 * Carries a user's id and email, either of which may be null.
 */
namespace CuentasClaras.ClasesAux;

class UsuarioValidarSesion
{
	public string? Id { get; set; }
	public string? Email { get; set; }
}
