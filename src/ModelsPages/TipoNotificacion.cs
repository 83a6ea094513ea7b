/*
 * Two kinds of notification, Solicitud and Confirmacion, with underlying values 0 and 1.
 */
namespace CuentasClaras.ModelsPages;

enum TipoNotificacion
{
    Solicitud,
    Confirmacion
}
