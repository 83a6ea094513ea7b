/*
 * Keeps the current group (`Hogar`) and its expense list, and offers two weakly held events that
 * tell listeners the group changed elsewhere, or was deleted or marked historical. Before any
 * write, `ValidarCambioPrevioEnBdHogar` rereads the group from Cosmos DB and compares Etags. When
 * they differ, it refreshes the held copy and the app's list of the user's groups. It also
 * finishes pending user-ID replacements, and returns true only when the stored group matches and
 * nothing is left uncorrected. `EjecutarEnviarSolicitudCommand` runs that check, creates an
 * invitation request and sends an HTML e-mail whose wording depends on whether the invitee is
 * registered. Outcomes go out through `FinalizadoGeneral`, some carrying the name of one of the
 * two raise methods as follow-up data.
 */
using AsyncAwaitBestPractices;
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Services;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels
{
    class BaseHogarViewModel : BaseViewModel
    {
        /// <summary>
        /// The AsyncAwaitBestPractices weak event manager holds handlers weakly, so a subscriber is
        /// not kept alive just by being subscribed to this view model.
        /// </summary>
        private readonly WeakEventManager _cambioPrevioEnBdHogar = new WeakEventManager();
        public event EventHandler CambioPrevioEnBdHogar
        {
            add => _cambioPrevioEnBdHogar.AddEventHandler(value);
            remove => _cambioPrevioEnBdHogar.RemoveEventHandler(value);
        }

        /// <summary>
        /// Its name is handed to `Utils.GetDEVM` as follow-up data when an Etag mismatch is
        /// reported.
        /// </summary>
        protected void OnCambioPrevioEnBdHogar()
        {
            _cambioPrevioEnBdHogar.RaiseEvent(this, EventArgs.Empty, nameof(CambioPrevioEnBdHogar));
        }

        private readonly WeakEventManager _hogarEliminadoEnBdOrMarcadoHistorico = new WeakEventManager();
        public event EventHandler HogarEliminadoEnBdOrMarcadoHistorico
        {
            add => _hogarEliminadoEnBdOrMarcadoHistorico.AddEventHandler(value);
            remove => _hogarEliminadoEnBdOrMarcadoHistorico.RemoveEventHandler(value);
        }

        /// <summary>
        /// Its name accompanies the "group no longer exists" and historical-state messages as
        /// follow-up data.
        /// </summary>
        protected void OnHogarEliminadoEnBdOrMarcadoHistorico()
        {
            _hogarEliminadoEnBdOrMarcadoHistorico.RaiseEvent(this, EventArgs.Empty, nameof(HogarEliminadoEnBdOrMarcadoHistorico));
        }

        /// <summary>
        /// Starts as an empty `Hogar` rather than null, so `Hogar.Id` and `Etag` can be read before
        /// a real group is assigned.
        /// </summary>
        private Hogar _hogar = new Hogar();
        public Hogar Hogar
        {
            get => _hogar;
            set { SetProperty(ref _hogar, value); }
        }
        /// <summary>
        /// Only assigning a new list raises `PropertyChanged`; adding or removing items does not,
        /// because `SetProperty` compares list references.
        /// </summary>
        private List<Gasto> _gastos = new List<Gasto>();
        public List<Gasto> Gastos
        {
            get => _gastos;
            set { SetProperty(ref _gastos, value); }
        }

        /// <summary>
        /// With `conAvisoCambiosPrevios` false, an Etag mismatch that leaves `Historico` unchanged
        /// raises no message but still returns false. With `avisoSoloHistoricoVerdadero` true, a
        /// `Historico` change is reported only when the group became historical.
        /// </summary>
        protected async Task<bool> ValidarCambioPrevioEnBdHogar(bool conAvisoCambiosPrevios = true, bool avisoSoloHistoricoVerdadero = false)
        {
            // The group id is used both as item id and as partition key.
            var hogarActualBdRespuesta = await CosmosDb.GetItemDetalleEncontrado<Hogar>(Hogar.Id, Hogar.Id);
            bool borradoOrNoEncontrado = false;
            if (hogarActualBdRespuesta.Encontrado)
            {
                var hogarActualBd = hogarActualBdRespuesta.BaseModel!;

                // A group flagged `Borrado` is handled like one that was not found.
                if (hogarActualBd.Borrado)
                {
                    borradoOrNoEncontrado = true;
                }
                else if (hogarActualBd.Etag != Hogar.Etag)
                {
                    // The old value is captured before the refresh overwrites it, so a transition
                    // can be detected.
                    bool historicoAnt = Hogar.Historico;

                    Hogar.ActualizarDesde(hogarActualBd);

                    // Keeps the app-wide list of the user's groups in step with the stored
                    // version.
                    App.ActualizarHogar_HogaresUsuarioAutenticado(hogarActualBd);

                    // Example: held `Historico` false, stored true gives "state changed" when
                    // `avisoSoloHistoricoVerdadero` is false, and "marked historical" when it is
                    // true. Going from true to false with that flag set raises nothing, yet the
                    // method still returns false.
                    if (historicoAnt != Hogar.Historico)
                    {
                        if (!avisoSoloHistoricoVerdadero)
                        {
                            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "Se ha cambiado el estado del grupo desde otro dispositivo.",
                    Utils.GetDEVM(this, nameof(OnHogarEliminadoEnBdOrMarcadoHistorico)));
                        }
                        else if (Hogar.Historico)
                        {
                            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "Se ha marcado el grupo como histórico desde otro dispositivo.",
                    Utils.GetDEVM(this, nameof(OnHogarEliminadoEnBdOrMarcadoHistorico)));
                        }
                    }
                    else if (conAvisoCambiosPrevios)
                        OnFinalizadoGeneral(
                                FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "Se han realizado cambios previos en el grupo desde otro dispositivo. Se recargará la información y podrás intentarlo de nuevo.",
                                Utils.GetDEVM(this, nameof(OnCambioPrevioEnBdHogar)));
                }
                else
                {
                    // Realizar correcciones para excepciones intermedias en el reemplazo de ID usuario
                    bool reemplazosEnProcesoOk = true;
                    if (hogarActualBd.ReemplazosIdUsuarioEnProceso.Count > 0)
                    {
                        reemplazosEnProcesoOk = false;
                        bool algunGastoNoCorregido = false;
                        foreach (var reemplazoIdEjecutarProceso in hogarActualBd.ReemplazosIdUsuarioEnProceso)
                        {
                            // Each entry is expected to hold the existing and the new user ID
                            // separated by a comma; index 0 is the existing ID and index 1 the new
                            // one.
                            string[] idsUsuariosExistenteAndNuevo = reemplazoIdEjecutarProceso.Split(',');
                            // Gets back the IDs of expenses that could not be updated. Any
                            // non-empty result stops the loop and leaves this entry recorded on
                            // the group, so a later check retries it.
                            var idsGastosNoCorregidos = await CosmosDb.ActualizarIdsUsuariosEnGastos(hogarActualBd.Id, idsUsuariosExistenteAndNuevo[0], idsUsuariosExistenteAndNuevo[1])
                                    .ConfigureAwait(false);
                            if (idsGastosNoCorregidos.Length > 0)
                            {
                                algunGastoNoCorregido = true;
                                break;
                            }

                            // The pending entry is removed only after all its expenses were
                            // updated. `Hogar` is then refreshed from the returned group, so its
                            // Etag matches the stored one.
                            var hogarActual = await CosmosDb.RemoverReemplazosIdUsuarioEnProcesoEnHogar(hogarActualBd.Id, idsUsuariosExistenteAndNuevo[0], idsUsuariosExistenteAndNuevo[1])
                                    .ConfigureAwait(false);
                            Hogar.ActualizarDesde(hogarActual);
                        }
                        // Entries already processed before a failure stay applied; only the failed
                        // entry and later ones remain pending.
                        if (!algunGastoNoCorregido)
                        {
                            reemplazosEnProcesoOk = true;
                        }
                    }
                    // Reached with true either when no replacements were pending or when every one
                    // was corrected.
                    if (reemplazosEnProcesoOk)
                    {
                        return true;
                    }
                    else
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                            "Se detectó información de usuarios pendiente de corregir en el grupo y no se logró realizar la corrección.");
                    }
                }

            }
            else if (hogarActualBdRespuesta.OtroErrorLectura)
            {
                // A read failure other than "not found" reports a database error and returns false
                // without any follow-up data.
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, "obtener los datos actuales del grupo.");
            }
            else //borrado o no encontrado
            {
                borradoOrNoEncontrado = true;
                // The group is dropped from the signed-in user's list, if it is still there.
                App.HogaresUsuarioAutenticado!.RemoveAll(x => x.Id == Hogar.Id);
            }

            // The deleted and not-found paths share this message and the deleted-or-historical
            // follow-up.
            if (borradoOrNoEncontrado)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "El grupo ya no existe.",
                Utils.GetDEVM(this, nameof(OnHogarEliminadoEnBdOrMarcadoHistorico)));
            }

            // Every path except the successful return above ends here.
            return false;
        }
        /// <summary>
        /// `idUsuarioExistenteNoRegistrado` is passed unchanged to `CrearSolicitud`. The internet
        /// check runs before `IsBusy` is set, so a failed check leaves the busy state untouched.
        /// </summary>
        protected async Task EjecutarEnviarSolicitudCommand(string emailUsuarioInvitar, string? idUsuarioExistenteNoRegistrado = null)
        {
            if (IsBusy)
                return;
            string msgComplementoErr = "realizar la invitación";
            if (!ValidarInternet(msgComplementoErr))
            {
                return;
            }

            IsBusy = true;
            try
            {
                // Passing false means that if another device changed the group, the held copy is
                // refreshed and the invitation is silently not sent.
                if (await ValidarCambioPrevioEnBdHogar(false).ConfigureAwait(false))
                {
                    var resultado = await CosmosDb.CrearSolicitud(App.UsuarioAutenticado!, emailUsuarioInvitar, Hogar, idUsuarioExistenteNoRegistrado).ConfigureAwait(false);
                    // Goes on either on success, or when the invitee is unregistered but already
                    // has a request, in which case the registration e-mail is sent again.
                    if (resultado.Validado || resultado.UsuarioNoRegistradoConSolicitudExistente)
                    {
                        if (resultado.EmailRegistrado)
                        {
                            // User-supplied names are HTML-encoded because they are inserted into
                            // an HTML body; the `ConstApp` values are inserted as they are.
                            string body = EmailSmtp.GetBodyBase($"<b>{WebUtility.HtmlEncode(App.UsuarioAutenticado!.Nombre)}</b> ({WebUtility.HtmlEncode(App.UsuarioAutenticado!.Email)}) te ha invitado a formar parte del grupo <b>{WebUtility.HtmlEncode(Hogar.Nombre)}</b>. " +
                            $"Ingresa a la App y acepta la invitación disponible en tus notificaciones, a las que puedes acceder desde el <b>{ConstApp.NombreMenuPrincipal}</b>.");
                            var resultadoValidacionenvio = await EmailSmtp.EnviarEmail(emailUsuarioInvitar, EmailSmtp.GetSubject($"Te han invitado al grupo '{Hogar.Nombre}'"), body, false);

                            string textoMostrarMensaje = "El usuario con e-mail " + emailUsuarioInvitar + " está registrado en la App." +
                                " Tu invitación le ha sido enviada satisfactoriamente, una vez sea aceptada, el usuario se convertirá en un integrante de este grupo.";
                            // A failed e-mail does not undo the created request; it only adds a
                            // note to the message.
                            if (!resultadoValidacionenvio.Validado)
                            {
                                textoMostrarMensaje += " No fue posible enviar el e-mail al usuario, pero éste podra aceptar la invitación directamente en la App.";
                            }

                            //Si aplica hacer refrescar la lista de solicitudes realizadas
                            if (this is DetalleHogarViewModel detalleHogarViewModel)
                            {
                                // `IsBusy` is cleared before refreshing, so a command that checks
                                // `IsBusy` (as the menu commands in `BaseViewModel` do) is not
                                // blocked; `finally` clears it again.
                                IsBusy = false;
                                detalleHogarViewModel.RefrescarListaCommand.Execute(null);
                            }

                            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, textoMostrarMensaje);
                        }
                        else
                        {
                            bool realizarEnvioEmailInvitarRegistroApp = false;
                            string textoMostrarMensaje = "El usuario con e-mail " + emailUsuarioInvitar + " no está registrado en la App.";
                            string msgEmailValidado;
                            string msgEmailNoValidado;
                            // Both branches set `realizarEnvioEmailInvitarRegistroApp` to true, so
                            // an unregistered invitee always gets the registration e-mail.
                            if (resultado.UsuarioNoRegistradoConSolicitudExistente)
                            {
                                textoMostrarMensaje += " Sin embargo: " + resultado.Mensaje;
                                msgEmailValidado = textoMostrarMensaje + " Se ha vuelto a enviar un e-mail con la invitación para registrarse en la App.";
                                msgEmailNoValidado = textoMostrarMensaje + " No fue posible enviar un e-mail con la invitación para registrarse en la App, puedes volver a intentarlo.";
                                realizarEnvioEmailInvitarRegistroApp = true;
                            }
                            else
                            {
                                msgEmailValidado = textoMostrarMensaje + " Se le ha enviado la invitación vía e-mail para registrarse y aceptar la invitación.";
                                msgEmailNoValidado = textoMostrarMensaje + " No fue posible enviar e-mail de invitación para registrarse en la App, sin embargo, si el usuario se registra podrá aceptar tu invitación. Si lo deseas puedes volver a intentar realizar la invitación.";
                                realizarEnvioEmailInvitarRegistroApp = true;
                            }

                            if (realizarEnvioEmailInvitarRegistroApp)
                            {
                                string body = EmailSmtp.GetBodyBase($"<b>{WebUtility.HtmlEncode(App.UsuarioAutenticado!.Nombre)}</b> ({WebUtility.HtmlEncode(App.UsuarioAutenticado.Email)}) te ha invitado a usar la App <b>{ConstApp.NombreApp}</b> y a formar parte del grupo <b>{WebUtility.HtmlEncode(Hogar.Nombre)}</b>. " +
                            $"Te invitamos a instalarla ({ConstApp.EmailLinkUrlApp}), registrarte y hacer parte del grupo al que te han invitado. Cuando te hayas registrado puedes aceptar la invitación que estará disponible en tus notificaciones, a las que puedes acceder desde el <b>{ConstApp.NombreMenuPrincipal}</b>.");

                                var resultadoValidacionenvio = await EmailSmtp.EnviarEmail(emailUsuarioInvitar, EmailSmtp.GetSubject($@"{App.UsuarioAutenticado!.Nombre} te ha invitado a hacer parte de la App '{ConstApp.NombreApp}'"), body, false);
                                // The message is chosen only after the send result is known.
                                textoMostrarMensaje = resultadoValidacionenvio.Validado ? msgEmailValidado : msgEmailNoValidado;
                            }

                            //Si aplica hacer refrescar la lista de solicitudes realizadas
                            if (this is DetalleHogarViewModel detalleHogarViewModel)
                            {
                                IsBusy = false;
                                detalleHogarViewModel.RefrescarListaCommand.Execute(null);
                            }

                            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, textoMostrarMensaje);
                        }
                    }
                    else
                    {
                        // `MensajeValidacionEsErrValidacion` decides whether the failure is shown
                        // as a validation error or as a database error.
                        OnFinalizadoGeneral(resultado.MensajeValidacionEsErrValidacion ? FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion : FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, resultado.Mensaje);
                    }
                }
            }
            catch (Exception exBd)
            {
                // Exceptions from any step, including the e-mail send, are reported as database
                // exceptions, prefixed with the action text.
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, msgComplementoErr + ": " + exBd.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
