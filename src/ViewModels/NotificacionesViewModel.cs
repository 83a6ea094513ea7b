/*
 * Manages the authenticated user's notification list and its actions. It merges
 * App.UsuarioAutenticado's Solicitudes (invitations) and Confirmaciones into one date-sorted
 * collection. Each entry keeps IndiceEnLista, its position in its own source list, and the
 * commands use it to address the server-side item. For that reason the list is rebuilt after every
 * refresh, acceptance or deletion. Commands check IsBusy and connectivity, then call CosmosDb.
 * Outcomes go out through weak events or OnFinalizadoGeneral. In the validate-then-accept flow the
 * busy flag is set in one method and cleared in another.
 */
using AsyncAwaitBestPractices;
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Models;
using CuentasClaras.ModelsPages;
using CuentasClaras.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CuentasClaras.Generales;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels
{ 
    class NotificacionesViewModel : BaseViewModel
    {
        #region EventMannagers
        /// <summary>
        /// Weak event managers let pages subscribe without this view model keeping them alive.
        /// </summary>
        readonly WeakEventManager _refrescarListaCompletadoEventManager = new();
        public event EventHandler RefrescarListaCompletado
        {
            add => _refrescarListaCompletadoEventManager.AddEventHandler(value);
            remove => _refrescarListaCompletadoEventManager.RemoveEventHandler(value);
        }
        void OnRefrescarListaCompletado() => _refrescarListaCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(RefrescarListaCompletado));

        /// <summary>
        /// Raised with the notification when the invitation's home passes validation, so the page
        /// can take over before accepting.
        /// </summary>
        readonly WeakEventManager<Notificacion> _hogarValidadoEventManager = new();
        public event EventHandler<Notificacion> HogarValidado
        {
            add => _hogarValidadoEventManager.AddEventHandler(value);
            remove => _hogarValidadoEventManager.RemoveEventHandler(value);
        }
        void OnHogarValidado(Notificacion notificacion) => _hogarValidadoEventManager.RaiseEvent(this, notificacion, nameof(HogarValidado));

        readonly WeakEventManager<Hogar> _aceptarSolicitudCompletadoEventManager = new();
        public event EventHandler<Hogar> AceptarSolicitudCompletado
        {
            add => _aceptarSolicitudCompletadoEventManager.AddEventHandler(value);
            remove => _aceptarSolicitudCompletadoEventManager.RemoveEventHandler(value);
        }
        /// <summary>
        /// Only referenced by name, through Utils.GetDEVM, in the acceptance success path.
        /// </summary>
        void OnAceptarSolicitudCompletado(Hogar hogar) => _aceptarSolicitudCompletadoEventManager.RaiseEvent(this, hogar, nameof(AceptarSolicitudCompletado));

        readonly WeakEventManager _borrarNotificacionCompletadoEventManager = new();
        public event EventHandler BorrarNotificacionCompletado
        {
            add => _borrarNotificacionCompletadoEventManager.AddEventHandler(value);
            remove => _borrarNotificacionCompletadoEventManager.RemoveEventHandler(value);
        }

        void OnBorrarNotificacionCompletado() => _borrarNotificacionCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(BorrarNotificacionCompletado));
        #endregion

        #region Private
        ObservableCollection<Notificacion> _notificaciones = new();
        /// <summary>
        /// Holds the home returned by a successful validation for the page to read after
        /// HogarValidado.
        /// </summary>
        Hogar _hogarSolicitudAceptada;
        #endregion

        #region Publics
        public Hogar HogarSolicitudAceptada
        {
            get => _hogarSolicitudAceptada;
            set => SetProperty(ref _hogarSolicitudAceptada, value);
        }

        public ObservableCollection<Notificacion> Notificaciones
        {
            get => _notificaciones;
            set => SetProperty(ref _notificaciones, value);
        }

        public ICommand RefrescarListaCommand { get; }
        public ICommand ValidarHogarSolicitudAceptarCommand { get; }
        public ICommand AceptarSolicitudCommand { get; }
        public ICommand BorrarNotificacionCommand { get; }

        /// <summary>
        /// These are fields, not properties, so they are not binding sources;
        /// RecalcularNotificaciones copies them into each Notificacion's LabelBorrar.
        /// </summary>
        public string LabelBorrarNotificacionEntendido = "Entendido";
        public string LabelBorrarNotificacionRechazar = "Rechazar";
        #endregion

        #region Constructor
        public NotificacionesViewModel()
        {
            // The bool argument is porUsuario, which tells a user-started refresh apart from an
            // automatic one.
            RefrescarListaCommand = new Command<bool>(async x => await EjecutarRefrescarListaCommand(x));
            ValidarHogarSolicitudAceptarCommand = new Command<Notificacion>(async x => await EjecutarValidarHogarSolicitudAceptarCommand(x));
            AceptarSolicitudCommand = new Command<NotificacionNombreUsuarioDiferente>(async x => await EjecutarAceptarSolicitudCommand(x));
            BorrarNotificacionCommand = new Command<Notificacion>(async x => await EjecutarBorrarNotificacionCommand(x));

            Titulo = "Notificaciones";
            Subtitulo = "Tus notificaciones";
        }
        #endregion

        #region Metodos
        /// <summary>
        /// Builds a fresh collection from the cached user: one entry per invitation, then one per
        /// confirmation, sorted newest first. The result replaces Notificaciones in a single
        /// assignment.
        /// </summary>
        void RecalcularNotificaciones()
        {
            ObservableCollection<Notificacion> notificaciones = new();

            // IndexOf recovers each invitation's position in Solicitudes, which the accept,
            // validate and delete commands later use to address it.
            App.UsuarioAutenticado.Solicitudes.ForEach(x =>
                notificaciones.Add(new Notificacion
                {
                    IndiceEnLista = App.UsuarioAutenticado.Solicitudes.IndexOf(x),
                    Tipo = TipoNotificacion.Solicitud,
                    LabelBorrar = LabelBorrarNotificacionRechazar,
                    Mensaje = 
                        "Tienes una invitación de " + x.NombreUsuarioSolicitante + 
                        Environment.NewLine + " (" + x.EmailUsuarioSolicitante + ")" +
                        Environment.NewLine + "para pertenecer al grupo '" + x.NombreHogar + "'" +
                        (string.IsNullOrEmpty(x.IdUsuarioHogarRegistrar) ? "" : Environment.NewLine + "(Habrán movimientos a tu nombre)"),
                    OpcionBorrar = true,
                    Fecha = x.Fecha.ToLocalTime(),
                    SolicitudFromRegistrarExistente = !string.IsNullOrEmpty(x.IdUsuarioHogarRegistrar)
                }));

            // Confirmations use the loop index directly as IndiceEnLista.
            for (int i = 0; i < App.UsuarioAutenticado.Confirmaciones.Count; i++)
            {
                string textoConf = "";

                // SalidaHogar gets the text for leaving the group; every other confirmation type
                // gets the text for joining it.
                if (App.UsuarioAutenticado.Confirmaciones[i].Tipo == Confirmacion.TipoConfirmacion.SalidaHogar)
                {
                    textoConf =
                        App.UsuarioAutenticado.Confirmaciones[i].NombreNuevoUsuario + " se ha dado de baja de tu grupo" +
                        Environment.NewLine + "'" + App.UsuarioAutenticado.Confirmaciones[i].NombreHogar + "'";
                }
                else
                {
                    textoConf =
                        App.UsuarioAutenticado.Confirmaciones[i].NombreNuevoUsuario + " ahora pertenece a tu grupo" +
                        Environment.NewLine + "'" + App.UsuarioAutenticado.Confirmaciones[i].NombreHogar + "'";
                }

                notificaciones.Add(new Notificacion
                {
                    IndiceEnLista = i,
                    Tipo = TipoNotificacion.Confirmacion,
                    LabelBorrar = LabelBorrarNotificacionEntendido,
                    Mensaje = textoConf,
                    Fecha = App.UsuarioAutenticado.Confirmaciones[i].Fecha.ToLocalTime()
                });
            }

            // The sort only affects display order; IndiceEnLista still points into Solicitudes or
            // Confirmaciones, never into this collection.
            Notificaciones = new ObservableCollection<Notificacion>(notificaciones.OrderByDescending(x => x.Fecha));
        }

        /// <summary>
        /// If ValidarInternet fails, a user-started refresh stops. Any other refresh skips the
        /// server read and rebuilds from the cached user.
        /// </summary>
        async Task EjecutarRefrescarListaCommand(bool porUsuario)
        {
            if (IsBusy)
                return;

            string msgComplementoErr = "cargar las notificaciones";

            bool sinInternet = !ValidarInternet(msgComplementoErr, porUsuario);
            if (sinInternet && porUsuario)
                return;

            IsBusy = true;
            try
            {
                if (!sinInternet)
                {
                    // Because of ConfigureAwait(false), the rest of this method, including the
                    // Notificaciones assignment, may continue off the UI thread.
                    Usuario usuario = await CosmosDb.GetItem<Usuario>(App.UsuarioAutenticado.Id, App.UsuarioAutenticado.Email).ConfigureAwait(false);
                    // A missing user is reported, but the list is still rebuilt from the previous
                    // cached user and the completed event still fires.
                    if (usuario == null)
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr);
                    else
                        App.UsuarioAutenticado = usuario;
                }

                RecalcularNotificaciones();

                OnRefrescarListaCompletado();
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, msgComplementoErr + ": " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Checks the state of the invitation's home. If it is validated, the method stores the
        /// home and raises HogarValidado. Otherwise it goes straight to acceptance with no
        /// alternative user name.
        /// </summary>
        async Task EjecutarValidarHogarSolicitudAceptarCommand(Notificacion notificacion)
        {
            if (IsBusy)
                return;

            string msgComplementoErr = "aceptar la invitación";

            if (!ValidarInternet(msgComplementoErr))
                return;

            IsBusy = true;
            try
            {
                // The index must still match Solicitudes, so the list must not have changed since
                // the last rebuild.
                ValidacionHogar validacion = await CosmosDb.GetEstadoHogar(App.UsuarioAutenticado.Solicitudes[notificacion.IndiceEnLista].IdHogar).ConfigureAwait(false);

                if (validacion.Validado)
                {
                    HogarSolicitudAceptada = validacion.Hogar;
                    OnHogarValidado(notificacion);
                    return;
                }

                // NombreUsuarioDiferente is left unset on this path.
                NotificacionNombreUsuarioDiferente notificacionNombreUsuarioDiferente = new()
                {
                    Notificacion = notificacion
                };
                // IsBusy stays set here; the nested call clears it, also when offline. The early
                // return above leaves it for the page, which runs the accept or clears it.
                await EjecutarAceptarSolicitudCommand(notificacionNombreUsuarioDiferente).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // There is no finally here, so the busy flag is cleared explicitly when an
                // exception escapes.
                IsBusy = false;
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, msgComplementoErr + ": " + ex.Message);
            }
        }

        /// <summary>
        /// This method has no IsBusy guard and never sets the flag. It runs under the flag held by
        /// the validate command, or when bound directly via AceptarSolicitudCommand with a chosen
        /// NombreUsuarioDiferente. Every exit clears the flag.
        /// </summary>
        async Task EjecutarAceptarSolicitudCommand(NotificacionNombreUsuarioDiferente notificacionNombreUsuarioDiferente)
        {
            string msgComplementoErr = "aceptar la invitación";

            // IsBusy is cleared here too, since the validate command may hold it.
            if (!ValidarInternet(msgComplementoErr))
            {
                IsBusy = false;
                return;
            }

            try
            {
                // The call receives the home id, the whole user, the invitation index and the
                // alternative name.
                ValidacionHogar validacion = await CosmosDb.AceptarSolicitud(
                    App.UsuarioAutenticado.Solicitudes[notificacionNombreUsuarioDiferente.Notificacion.IndiceEnLista].IdHogar,
                    App.UsuarioAutenticado,
                    notificacionNombreUsuarioDiferente.Notificacion.IndiceEnLista,
                    notificacionNombreUsuarioDiferente.NombreUsuarioDiferente);

                // A null result is reported as a database write error; the finally still clears
                // IsBusy.
                if (validacion == null)
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr + ": Actualización del grupo.");
                    return;
                }

                // The request is already gone from the user's list, so the list is rebuilt and the
                // IndiceEnLista values of the remaining entries match it.
                RecalcularNotificaciones();

                if (validacion.Validado)
                {
                    // The accepted home is added to the app-wide list of the user's homes before
                    // success is reported.
                    App.HogaresUsuarioAutenticado.Add(validacion.Hogar);

                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, "Ahora haces parte del grupo '" + validacion.Hogar.Nombre + "'", Utils.GetDEVM(this, nameof(OnAceptarSolicitudCompletado), validacion.Hogar));
                }
                else
                {
                    // A failed validation shows the server's message; returning inside try still
                    // runs the finally.
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "No puedes " + msgComplementoErr + ": " + validacion.Mensaje);
                    return;
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, msgComplementoErr + ": " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// One command both rejects invitations and acknowledges confirmations. The notification's
        /// Tipo tells CosmosDb.BorrarNotificacion which list IndiceEnLista refers to.
        /// </summary>
        async Task EjecutarBorrarNotificacionCommand(Notificacion notificacion)
        {
            if (IsBusy)
                return;

            string msgComplementoErr = "procesar la notificación";

            if (!ValidarInternet(msgComplementoErr))
                return;

            IsBusy = true;
            try
            {
                // On success the list is rebuilt because removing an entry shifts the indices of
                // the entries after it.
                if (await CosmosDb.BorrarNotificacion(App.UsuarioAutenticado, notificacion.IndiceEnLista, notificacion.Tipo))
                {
                    RecalcularNotificaciones();
                    OnBorrarNotificacionCompletado();
                }
                else
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr);
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, msgComplementoErr + ": " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion
    }
}
