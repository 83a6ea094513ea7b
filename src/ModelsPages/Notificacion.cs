/*
 * A display item for one notification with a type, message, delete label and date. IndiceEnLista
 * holds a list position, and two flags mark the delete option and an existing-registration
 * request.
 */
using System;

namespace CuentasClaras.ModelsPages;

class Notificacion
{
    public TipoNotificacion Tipo { get; set; }
    public required string Mensaje { get; set; }
    public required string LabelBorrar { get; set; }
    public int IndiceEnLista { get; set; }
    public bool OpcionBorrar { get; set; }
    public DateTime Fecha { get; set; }
    public bool SolicitudFromRegistrarExistente { get; set; }
}
