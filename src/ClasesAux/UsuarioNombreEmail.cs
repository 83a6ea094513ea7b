/*
 * Minimal user record with a required name and email address.
 */
namespace CuentasClaras.ClasesAux;

class UsuarioNombreEmail
{
	public required string Nombre { get; set; }
	public required string Email { get; set; }
}
