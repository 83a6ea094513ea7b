/*
 * Adds three boolean flags to Validacion for the outcome of a request-creation check; nothing
 * shown here sets or reads them.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.ModelsPages;
using CuentasClaras.Services;

namespace CuentasClaras.ViewModels
{
    class ValidacionCrearSolicitud : Validacion
    {
        public bool EmailRegistrado { get; set; }
        public bool MensajeValidacionEsErrValidacion { get; set; }
        public bool UsuarioNoRegistradoConSolicitudExistente { get; set; }
    }
}
