/*
 * Pairs a required Notificacion with an optional differing user name string.
 */
using CuentasClaras.ModelsPages;

namespace CuentasClaras.ClasesAux;

class NotificacionNombreUsuarioDiferente
{
	public required Notificacion Notificacion { get; set; } 
	public string NombreUsuarioDiferente { get; set; }
}
