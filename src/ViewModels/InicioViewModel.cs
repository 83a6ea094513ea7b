/*
 * Backs the main-menu screen. At construction it copies the signed-in user's name, the admin flag,
 * the app version and the version-validity flag from App statics into bindable properties, and it
 * wires four commands. Sign-out deletes the stored JWT, replaces App.UsuarioAutenticado with an
 * empty Usuario and raises CerrarSesionCompletado with the old email. Renaming writes the new name
 * into App.UsuarioAutenticado, persists it through CosmosDb, and rolls it back if the update
 * fails. Refreshing notifications reloads the user when online, then counts Solicitudes plus
 * Confirmaciones into ConNotificaciones and LabelNotificaciones, while IsBusy from BaseViewModel
 * guards the commands against reentry.
 */
using AsyncAwaitBestPractices;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Services;
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels
{
    class InicioViewModel : BaseViewModel
    {
        #region InicioViewModel: Eventos
        /// <summary>
        /// Raised after a successful sign-out, carrying the email of the user who was signed out;
        /// handlers are held by a weak event manager, so subscribing does not keep the subscriber
        /// alive.
        /// </summary>
        public event EventHandler<string> CerrarSesionCompletado
        {
            add => _cerrarSesionCompletadoEventManager.AddEventHandler(value);
            remove => _cerrarSesionCompletadoEventManager.RemoveEventHandler(value);
        }
        readonly WeakEventManager _cerrarSesionCompletadoEventManager = new WeakEventManager();
        void OnCerrarSesionCompletado(string email) => _cerrarSesionCompletadoEventManager.RaiseEvent(this, email, nameof(CerrarSesionCompletado));
        #endregion

        #region InicioViewModel: Parámetros capturados, calculados o predeterminados por el usuario
        #endregion

        #region InicioViewModel: Propiedades
        private string _nombreUsuario = string.Empty;
        public string NombreUsuario { get => _nombreUsuario; set => SetProperty(ref _nombreUsuario, value); }

        private bool _conNotificaciones;
        public bool ConNotificaciones { get => _conNotificaciones; set => SetProperty(ref _conNotificaciones, value); }

        /// <summary>
        /// These two texts are static values that EjecutarRefrescarNotificacionesCommand compares
        /// LabelNotificaciones against, both to detect a user-triggered search in progress and to
        /// reset the label afterwards.
        /// </summary>
        public static string LabelNotificacionesNoTienes = "No tienes notificaciones";
        public static string LabelNotificacionesBuscando = "Buscando notificaciones...";

        private string _labelNotificaciones = string.Empty;
        public string LabelNotificaciones { get => _labelNotificaciones; set => SetProperty(ref _labelNotificaciones, value); }

        private string _nombreVersion = string.Empty;
        public string NombreVersion { get => _nombreVersion; set => SetProperty(ref _nombreVersion, value); }

        private string _hogarTmp = string.Empty;
        public string HogarTmp { get => _hogarTmp; set => SetProperty(ref _hogarTmp, value); }

        private bool _usuarioEsAdministrador;
        public bool UsuarioEsAdministrador { get => _usuarioEsAdministrador; set => SetProperty(ref _usuarioEsAdministrador, value); }

        private bool _versionNoEstaVigente;
        public bool VersionNoEstaVigente { get => _versionNoEstaVigente; set => SetProperty(ref _versionNoEstaVigente, value); }
        #endregion

        #region InicioViewModel: Comandos
        public ICommand CerrarSesionCommand { get; }
        public ICommand CambiarNombreCommand { get; }
        public ICommand RefrescarNotificacionesCommand { get; }
        public ICommand IrToDescargasCommand { get; }
        #endregion

        /// <summary>
        /// Requires App.UsuarioAutenticado to be set before construction, since its Email and
        /// Nombre are read here; VersionNoEstaVigente is copied once and this class never updates
        /// it afterwards.
        /// </summary>
        public InicioViewModel()
        {
            //Parámetros calculados o predeterminados por el usuario
            UsuarioEsAdministrador = App.UsuarioAutenticado.Email == "administrador@cuentas.example";
            LabelNotificaciones = LabelNotificacionesNoTienes;
            NombreVersion = "Versión " + Microsoft.Maui.ApplicationModel.VersionTracking.CurrentVersion;
            NombreUsuario = App.UsuarioAutenticado.Nombre;
            VersionNoEstaVigente = App.GlobalVersionNoEstaVigente;

            //Comandos
            CerrarSesionCommand = new Command(async () => await EjecutarCerrarSesionCommand());
            CambiarNombreCommand = new Command<string>(async (x) => await EjecutarCambiarNombreCommand(x));
            // The bool argument says whether the user asked for the refresh (errors reported,
            // "Buscando" label shown) or it runs automatically (silent).
            RefrescarNotificacionesCommand = new Command<bool>(async (x) => await EjecutarRefrescarNotificacionesCommand(x));
            IrToDescargasCommand = new Command(async () => await EjecutarIrToDescargasCommand());

            //Títulos
            Titulo = ConstApp.NombreApp;
            Subtitulo = ConstApp.NombreMenuPrincipal;
        }

        async Task EjecutarCerrarSesionCommand()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // The email is captured first because App.UsuarioAutenticado is replaced by an
                // empty Usuario below, and the event must still carry the old address.
                string emailAux = App.UsuarioAutenticado.Email;
                await JwtService.DeleteJwtAsync().ConfigureAwait(false);

                //Borramos la información relacionada con el usuario que se cierra
                App.UsuarioAutenticado = new Usuario();

                // Reached only if the JWT deletion did not throw; on an exception the user object
                // is left in place and the error is reported instead.
                OnCerrarSesionCompletado(emailAux);
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrException,
                    "cerrar la sesión: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        async Task EjecutarCambiarNombreCommand(string nombreNuevoUsuario)
        {
            if (IsBusy)
                return;

            // Submitting the current name is a no-op, with no connectivity check and no database
            // call.
            if (nombreNuevoUsuario == App.UsuarioAutenticado.Nombre)
                return;

            string msgComplementoErr = "cambiar tu nombre";
            if (!ValidarInternet(msgComplementoErr))
                return;

            // The rollback value comes from NombreUsuario, the name currently displayed, rather
            // than from App.UsuarioAutenticado.
            string tmpNombre = NombreUsuario;
            // The new name is set on the shared user before the call because ActualizarItem sends
            // the whole App.UsuarioAutenticado object, with its Email as the second argument.
            App.UsuarioAutenticado.Nombre = nombreNuevoUsuario;

            IsBusy = true;
            try
            {
                var usuarioEncontrado = await CosmosDb.ActualizarItem(App.UsuarioAutenticado, App.UsuarioAutenticado.Email).ConfigureAwait(false);
                // A null result is treated as a failed write; the shared user gets its old name
                // back.
                if (usuarioEncontrado == null)
                {
                    App.UsuarioAutenticado.Nombre = tmpNombre;

                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd,
                        msgComplementoErr + ": Actualización del nombre del integrante");
                    return;
                }

                // NombreUsuario changes only after a successful write, so on any failure the
                // displayed name was never altered.
                NombreUsuario = nombreNuevoUsuario;
            }
            catch (Exception ex)
            {
                App.UsuarioAutenticado.Nombre = tmpNombre;

                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                    msgComplementoErr + ": " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// This method checks IsBusy but never sets it, so the "Buscando" label is what stops a
        /// second refresh while a user-triggered one is still running.
        /// </summary>
        async Task EjecutarRefrescarNotificacionesCommand(bool porUsuario)
        {
            if (IsBusy)
                return;

            if (LabelNotificaciones == LabelNotificacionesBuscando)
                return;

            string msgComplementoErr = "verificar nuevas notificaciones";
            bool hayInternet = ValidarInternet(msgComplementoErr, porUsuario);
            // When offline, an automatic refresh does not stop here; it skips the read below and
            // recounts from the cached user.
            if (!hayInternet && porUsuario)
                return;

            if (porUsuario)
                LabelNotificaciones = LabelNotificacionesBuscando;

            try
            {
                if (hayInternet)
                {
                    var usuarioEncontrado = await CosmosDb.GetItem<Usuario>(App.UsuarioAutenticado.Id, App.UsuarioAutenticado.Email);
                    if (usuarioEncontrado == null)
                    {
                        // An automatic refresh that finds no user stays silent and keeps the
                        // cached App.UsuarioAutenticado.
                        if (porUsuario)
                            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr);
                    }
                    else
                    {
                        // The whole cached user is replaced, but NombreUsuario is not re-read
                        // here.
                        App.UsuarioAutenticado = usuarioEncontrado;
                    }
                }

                int notificaciones = App.UsuarioAutenticado.Solicitudes.Count + App.UsuarioAutenticado.Confirmaciones.Count;
                ConNotificaciones = notificaciones > 0;
                // Example: 2 Solicitudes plus 1 Confirmacion gives 3, so "Tienes 3
                // notificaciones"; a count of 1 gives "Tienes 1 notificación"; 0 gives
                // LabelNotificacionesNoTienes.
                LabelNotificaciones = notificaciones != 0 ? $"Tienes {notificaciones} notificaci{(notificaciones == 1 ? "ón" : "ones")}" : LabelNotificacionesNoTienes;
            }
            catch (Exception ex)
            {
                if (porUsuario)
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                        msgComplementoErr + ": " + ex.Message);
                }
            }
            finally
            {
                // If an exception left the label at "Buscando", it is reset here; otherwise the
                // check at the top would block every later user refresh.
                if (porUsuario && LabelNotificaciones == LabelNotificacionesBuscando)
                    LabelNotificaciones = LabelNotificacionesNoTienes;
            }
        }

        /// <summary>
        /// Opens ConstApp.UriAppDescargas in the browser, and any exception is reported as
        /// ErrBrowser.
        /// </summary>
        async Task EjecutarIrToDescargasCommand()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                await BrowserServices.OpenBrowser(ConstApp.UriAppDescargas);
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrBrowser,
                    "ir a la página WEB de descargas: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
