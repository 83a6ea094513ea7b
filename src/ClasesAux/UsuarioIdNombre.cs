/*
 * Minimal user record with a required id and display name.
 */
namespace CuentasClaras.ClasesAux;

class UsuarioIdNombre
{
	public required string Id { get; set; }
	public required string Nombre { get; set; }
}
