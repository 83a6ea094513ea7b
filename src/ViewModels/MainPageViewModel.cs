/*
 * Drives the start screen: it restores a session saved on the device, or it e-mails a one-time
 * code and checks it to sign in an existing user or register a new one. Each of the four commands
 * wraps one Ejecutar method. That method returns at once while IsBusy is set and reports back to
 * the view only through weak events and OnFinalizadoGeneral. On success the authenticated user and
 * their groups are placed in App's static state and the local database. EnviarCodigo must succeed
 * before ValidarCodigo, because it sets EmailCodigoEnviado and CodigoEsParaIniciarSesion, which
 * validation reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Models.Local;
using CuentasClaras.Pages;
using CuentasClaras.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels
{
    class MainPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Each public event below forwards add and remove to its own WeakEventManager. Subscribers
        /// are held weakly, so a page that subscribes is not kept alive by this view model.
        /// </summary>
        private readonly WeakEventManager _codigoAnuladoEventManager = new();
        private readonly WeakEventManager _versionNoVigenteEventManager = new();
        private readonly WeakEventManager _validarSesionCompletadoEventManager = new();
        private readonly WeakEventManager _enviarCodigoCompletadoEventManager = new();
        private readonly WeakEventManager _validarCodigoCompletadoEventManager = new();
        private readonly WeakEventManager<string> _irToModoPageEventManager = new();

        public enum EstadoVisibilidadOpcion
        {
            Ingresar, NuevaSesion, IngresarCodigoReestablecerPass, IngresarCodigoCrearCuenta
        }

        /// <summary>
        /// Built once, when the instance is created, from the installed app version reported by
        /// VersionTracking.
        /// </summary>
        private string _nombreVersion = "Versión " + VersionTracking.CurrentVersion;
        public string NombreVersion
        {
            get => _nombreVersion;
            set => SetProperty(ref _nombreVersion, value);
        }

        /// <summary>
        /// Set from the constructor. AccionesValidacionNoValidada clears it once the stored session
        /// turns out to be missing or invalid.
        /// </summary>
        private bool _noValidar;
        public bool NoValidar
        {
            get => _noValidar;
            set => SetProperty(ref _noValidar, value);
        }

        private bool _validacionFallida;
        public bool ValidacionFallida
        {
            get => _validacionFallida;
            set => SetProperty(ref _validacionFallida, value);
        }

        /// <summary>
        /// Set only by EjecutarValidarSesionCommand, from the local PageSesion parameter, before
        /// ValidarSesionCompletado is raised. It keeps its previous value when nothing is read.
        /// </summary>
        private string _paginaSesion = string.Empty;
        public string PaginaSesion
        {
            get => _paginaSesion;
            set => SetProperty(ref _paginaSesion, value);
        }

        private EstadoVisibilidadOpcion _estadoVisibilidad;
        public EstadoVisibilidadOpcion EstadoVisibilidad
        {
            get => _estadoVisibilidad;
            set => SetProperty(ref _estadoVisibilidad, value);
        }

        /// <summary>
        /// Assigned only when the restored page is HogarPage and the last visited group still
        /// exists and is not deleted. Otherwise it keeps its previous value, which is null at
        /// first.
        /// </summary>
        private Hogar _hogarRedireccionar;
        public Hogar HogarRedireccionar
        {
            get => _hogarRedireccionar;
            set => SetProperty(ref _hogarRedireccionar, value);
        }

        public event EventHandler CodigoAnulado
        {
            add => _codigoAnuladoEventManager.AddEventHandler(value);
            remove => _codigoAnuladoEventManager.RemoveEventHandler(value);
        }
        private void OnCodigoAnulado()
        {
            _codigoAnuladoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(CodigoAnulado));
        }

        public event EventHandler VersionNoVigente
        {
            add => _versionNoVigenteEventManager.AddEventHandler(value);
            remove => _versionNoVigenteEventManager.RemoveEventHandler(value);
        }
        private void OnVersionNoVigente()
        {
            _versionNoVigenteEventManager.RaiseEvent(this, EventArgs.Empty, nameof(VersionNoVigente));
        }

        public event EventHandler ValidarSesionCompletado
        {
            add => _validarSesionCompletadoEventManager.AddEventHandler(value);
            remove => _validarSesionCompletadoEventManager.RemoveEventHandler(value);
        }
        private void OnValidarSesionCompletado()
        {
            _validarSesionCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(ValidarSesionCompletado));
        }

        public event EventHandler EnviarCodigoCompletado
        {
            add => _enviarCodigoCompletadoEventManager.AddEventHandler(value);
            remove => _enviarCodigoCompletadoEventManager.RemoveEventHandler(value);
        }
        private void OnEnviarCodigoCompletado()
        {
            _enviarCodigoCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(EnviarCodigoCompletado));
        }

        public event EventHandler ValidarCodigoCompletado
        {
            add => _validarCodigoCompletadoEventManager.AddEventHandler(value);
            remove => _validarCodigoCompletadoEventManager.RemoveEventHandler(value);
        }
        private void OnValidarCodigoCompletado()
        {
            _validarCodigoCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(ValidarCodigoCompletado));
        }

        public event EventHandler<string> IrToModoPage
        {
            add => _irToModoPageEventManager.AddEventHandler(value);
            remove => _irToModoPageEventManager.RemoveEventHandler(value);
        }
        /// <summary>
        /// EjecutarValidarSesionCommand raises this with the stored session's user id when
        /// BaseModoPage is true.
        /// </summary>
        private void OnIrToModoPage(string noCargada)
        {
            _irToModoPageEventManager.RaiseEvent(this, noCargada, nameof(IrToModoPage));
        }

        /// <summary>
        /// This constructor builds no commands, so every ICommand property stays null, and Usuario
        /// is the empty instance from its field initializer.
        /// </summary>
        public MainPageViewModel()
        {

        }

        /// <summary>
        /// Puts the screen into the "preparing session" state: the stack is visible, the retry
        /// button is hidden and the waiting text is shown. It then prefills the sign-in e-mail and
        /// creates the commands that the view binds to.
        /// </summary>
        public MainPageViewModel(bool baseModoPage, bool noValidar, string emailUsuarioLlenar)
        {
            BaseModoPage = baseModoPage;
            StackValidandoSesionVisible = true;
            BotonValidarNuevamenteVisible = false;
            TextValidandoSesion = TextValidandoSesionValidando;
            NoValidar = noValidar;
            CodigoEsParaIniciarSesion = false;

            // Only null gives a blank Usuario. An empty string is still copied into Email.
            if (emailUsuarioLlenar != null)
            {
                Usuario = new Usuario() { Email = emailUsuarioLlenar };
            }
            else
            {
                Usuario = new Usuario();
            }
            
            UsuarioNuevo = new Usuario();

            ValidarSesionCommand = new Command( async () =>
            {
                await EjecutarValidarSesionCommand();
            });

            // The bool argument selects the flow. True sends a sign-in code to Usuario.Email;
            // false sends a registration code to UsuarioNuevo.Email.
            EnviarCodigoCommand = new Command<bool>( async (x) =>
            {
                await EjecutarEnviarCodigoCommand(x);
            });

            ValidarCodigoCommand = new Command( async () =>
            {
                await EjecutarValidarCodigoCommand();
            });

            IrToDescargasCommand = new Command(async () =>
            {
                await EjecutarIrToDescargasCommand();
            });

            Titulo = ConstApp.NombreApp;
            Subtitulo = ConstApp.LabelHola;
        }

        /// <summary>
        /// The user must be assigned first, because SaveJwtAsync reads Id and Email from
        /// App.UsuarioAutenticado, which the first call sets.
        /// </summary>
        private static async Task AsignarUsuarioAndSaveJwt(Usuario usuarioAsignar)
        {
            await AsignarUsuarioAutenticadoAndHogares(usuarioAsignar).ConfigureAwait(false);
            await JwtService.SaveJwtAsync(App.UsuarioAutenticado.Id, App.UsuarioAutenticado.Email).ConfigureAwait(false);
        }

        /// <summary>
        /// App.UsuarioAutenticado is replaced before the groups are fetched. If the fetch fails,
        /// the global user already points at usuarioAsignar while the group lists keep their old
        /// values. The rethrown exception keeps only the original message, behind a Spanish prefix.
        /// </summary>
        private static async Task AsignarUsuarioAutenticadoAndHogares(Usuario usuarioAsignar)
        {
            App.UsuarioAutenticado = usuarioAsignar;
            try
            {
                List<Hogar> hogs = await CosmosDb.GetHogaresUsuario(App.UsuarioAutenticado.Id).ConfigureAwait(false);
                App.HogaresUsuarioAutenticado = hogs;
                // Every fetched group stays in memory. The local database gets only groups that
                // are not deleted, not historic and have more than one user id. For example, a
                // group whose IdsUsuarios holds a single id is in HogaresUsuarioAutenticado but is
                // not stored locally.
                await App.LocalDb.ReemplazarHogaresAsync(hogs.Where(h => !h.Borrado && !h.Historico && h.IdsUsuarios.Count > 1).ToList()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new Exception("No se logró obtener información de los grupos del usuario: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the published version for the current platform and raises VersionNoVigente when it
        /// differs from the installed one. The global flag is reset first, so each call recomputes
        /// it. Platforms other than WinUI and Android throw, and every failure, including that one,
        /// is rethrown with a prefixed message.
        /// </summary>
        private async Task ValidarVersion()
        {
            try
            {
                App.GlobalVersionNoEstaVigente = false;

                string itemValorBaseDatosVersion;

                if (DeviceInfo.Platform == DevicePlatform.WinUI)
                {
                    itemValorBaseDatosVersion = ConstCosmos.Parametro_VersionUwp;
                }
                else if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    itemValorBaseDatosVersion = ConstCosmos.Parametro_VersionAndroid;
                }
                else
                {
                    itemValorBaseDatosVersion = null;
                }

                if (itemValorBaseDatosVersion == null)
                {
                    throw new Exception("Error interno: parámetro de versión no definido");
                }

                ParametroApp paramVersion = await CosmosDb.GetItemByPartitionKey<ParametroApp>(itemValorBaseDatosVersion).ConfigureAwait(false);

                // A missing parameter counts as current. The comparison is an exact string match,
                // so "1.2.0" against "1.2" marks the app as outdated.
                if (paramVersion != null)
                {
                    if (VersionTracking.CurrentVersion != paramVersion.Valor)
                    {
                        App.GlobalVersionNoEstaVigente = true;
                        OnVersionNoVigente();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("No se logró validar si tu versión está actualizada: " + ex.Message);
            }
        }

        /// <summary>
        /// These are public fields, not notifying properties. TextValidandoSesion is switched
        /// between these two texts.
        /// </summary>
        public string TextValidandoSesionValidando = "Estamos preparando" + Environment.NewLine + "tu sesión...";
        public string TextValidandoSesionError = "No fue posible preparar la sesión";

        private string _emailCodigoEnviado;
        private bool _botonValidarNuevamenteVisible;
        private bool _stackValidandoSesionVisible;
        private Usuario _usuario = new();
        private Usuario _usuarioNuevo = new();
        private string _codigoActivacionDigitado;
        private bool _codigoEsParaIniciarSesion;
        private string _textValidandoSesion;
        private bool _baseModoPage;

        public Usuario Usuario
        {
            get => _usuario;
            set => SetProperty(ref _usuario, value);
        }
        public Usuario UsuarioNuevo
        {
            get => _usuarioNuevo;
            set => SetProperty(ref _usuarioNuevo, value);
        }

        public string CodigoActivacionDigitado
        {
            get => _codigoActivacionDigitado;
            set => SetProperty(ref _codigoActivacionDigitado, value);
        }
        public bool BotonValidarNuevamenteVisible
        {
            get => _botonValidarNuevamenteVisible;
            set => SetProperty(ref _botonValidarNuevamenteVisible, value);
        }
        public bool StackValidandoSesionVisible
        {
            get => _stackValidandoSesionVisible;
            set => SetProperty(ref _stackValidandoSesionVisible, value);
        }
        public bool CodigoEsParaIniciarSesion
        {
            get => _codigoEsParaIniciarSesion;
            set => SetProperty(ref _codigoEsParaIniciarSesion, value);
        }
        public bool BaseModoPage
        {
            get => _baseModoPage;
            set => SetProperty(ref _baseModoPage, value);
        }
        public string EmailCodigoEnviado
        {
            get => _emailCodigoEnviado;
            set => SetProperty(ref _emailCodigoEnviado, value);
        }
        public string TextValidandoSesion
        {
            get => _textValidandoSesion;
            set => SetProperty(ref _textValidandoSesion, value);
        }

        public ICommand ValidarSesionCommand { get; }
        public ICommand EnviarCodigoCommand { get; }
        public ICommand ValidarCodigoCommand { get; }
        public ICommand IrToDescargasCommand { get; }
        /// <summary>
        /// Used when the check could not finish: an exception, no internet, or a failed database
        /// read. The validating stack stays visible, now with the error text and the retry button.
        /// </summary>
        private void AccionesValidacionNoCompletada()
        {
            TextValidandoSesion = TextValidandoSesionError;
            BotonValidarNuevamenteVisible = true;
        }

        /// <summary>
        /// Used when there is no valid stored session. The validating stack is hidden and
        /// ValidacionFallida is raised instead of offering a retry.
        /// </summary>
        public void AccionesValidacionNoValidada()
        {
            ValidacionFallida = true;
            StackValidandoSesionVisible = false;

            if (NoValidar)
            {
                NoValidar = false;
            }
        }

        /// <summary>
        /// Restores the stored session. It reads the saved identity and checks the token, then
        /// either jumps to the mode page or loads the user from Cosmos DB. After that it loads the
        /// user's groups, checks the version and works out which page to reopen.
        /// </summary>
        private async Task EjecutarValidarSesionCommand()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            UsuarioValidarSesion usuVal;
            try
            {
                usuVal = await JwtService.GetUsuarioValidarSesion().ConfigureAwait(false);

                // A missing id or e-mail means nothing is stored. This is handled quietly, with no
                // error message, unlike the invalid-token case below.
                if (usuVal.Id == null || usuVal.Email == null)
                {
                    AccionesValidacionNoValidada();
                    IsBusy = false;
                    return;
                }

                if (!await JwtService.IsJwtTokenValid())
                {
                    AccionesValidacionNoValidada();
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, ConstApp.MsgInicioSesionNoValido, null);
                    IsBusy = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                AccionesValidacionNoCompletada();
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrException, "acceder a la configuración de la App en este dispositivo: " + ex.Message, null);
                IsBusy = false;
                return;
            }

            // When BaseModoPage is true, the internet and database checks are skipped and only the
            // stored user id is handed to IrToModoPage.
            if (BaseModoPage)
            {
                IsBusy = false;
                OnIrToModoPage(usuVal.Id);
                return;
            }

            string msgComplementoErr = "preparar la sesión en este dispositivo";
            // Without a connection the screen switches to the retry state, and no user or group
            // data is loaded.
            if (!ValidarInternet(msgComplementoErr, true))
            {
                AccionesValidacionNoCompletada();
                IsBusy = false;
                return;
            }
               
            try
            {
                // The lookup uses the stored id and e-mail. When the record is not found,
                // OtroErrorLectura tells a read error apart from a user that does not exist, and
                // each case gets a different message.
                BaseModelEncontrado<Usuario> baseModelUsuario = await CosmosDb.GetItemDetalleEncontrado<Usuario>(usuVal.Id, usuVal.Email).ConfigureAwait(false);

                const string msgNoEncontrado = "El usuario registrado en el dispositivo no está registrado en la App.";

                if (!baseModelUsuario.Encontrado)
                {
                    AccionesValidacionNoCompletada();

                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd,
                        msgComplementoErr + ": " + (baseModelUsuario.OtroErrorLectura ? "Acceso a la información del usuario registrado en este dispositivo." : msgNoEncontrado),
                        null); 

                    // This return is inside the try, so the finally below still resets IsBusy. The
                    // same holds for the return after the empty-password check.
                    return;
                }

                var usuarioAsignar = baseModelUsuario.BaseModel;

                // A record that is found but has no password is treated as an invalid session, so
                // the validating stack is hidden, rather than as a read error with retry.
                if (string.IsNullOrEmpty(usuarioAsignar?.Password))
                {
                    AccionesValidacionNoValidada();

                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, msgNoEncontrado, null); 

                    return;
                }

                // Groups are loaded before the version check. If either step throws, the outer
                // catch reports it and ValidarSesionCompletado is never raised, because the inner
                // try starts only after both.
                Usuario.Email = usuVal.Email;
                await AsignarUsuarioAutenticadoAndHogares(usuarioAsignar).ConfigureAwait(false);
                await ValidarVersion().ConfigureAwait(false);

                // The inner finally raises ValidarSesionCompletado even when reading the local
                // page parameters throws. In that case the exception still reaches the outer
                // catch, so the view gets the completion event and then an error.
                try
                {
                    Parametro paramPaginaInicial = await App.LocalDb.GetParamByLlave(Parametro.LlaveParam.PageSesion);
                    // PaginaSesion is left empty when the stored page is InicioPage, which the view
                    // always inserts as the root of the stack.
                    if (paramPaginaInicial.Valor != typeof(InicioPage).FullName)
                    {
                        PaginaSesion = paramPaginaInicial.Valor;
                        if (paramPaginaInicial.Valor == typeof(HogarPage).FullName)
                        {
                            Parametro paramUltimoHogarVisitado = await App.LocalDb.GetParamByLlave(Parametro.LlaveParam.UltimoHogarVisitado);

                            if (!string.IsNullOrWhiteSpace(paramUltimoHogarVisitado.Valor))
                            {
                                // The stored group id is passed as both the item id and the
                                // partition key. A null or deleted result leaves
                                // HogarRedireccionar unchanged.
                                Hogar hogarVisitado = await CosmosDb.GetItem<Hogar>(paramUltimoHogarVisitado.Valor, paramUltimoHogarVisitado.Valor);

                                if (hogarVisitado != null && !hogarVisitado.Borrado)
                                {
                                    HogarRedireccionar = hogarVisitado;
                                }
                            }
                        }
                    }
                }
                finally
                {

                    OnValidarSesionCompletado();
                }
            }
            catch (Exception ex)
            {
                AccionesValidacionNoCompletada();
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, msgComplementoErr + ": " + ex.Message, null);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Input checks and the internet check run before IsBusy is set, so those early returns
        /// never toggle the busy state.
        /// </summary>
        private async Task EjecutarEnviarCodigoCommand(bool esParaIniciarSesion)
        {
            if (IsBusy)
            {
                return;
            }

            string msgComplementoErr= "continuar con el envío de un código para " + (esParaIniciarSesion ? "iniciar sesión" : "registrarte");
            if (!ValidarInternet(msgComplementoErr, true))
            {
                return;
            }           

            if (esParaIniciarSesion)
            {
                if (string.IsNullOrWhiteSpace(Usuario.Email))
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "Ingresa un e-mail para iniciar sesión", null); 
                    return;
                }
                if (!Utils.IsValidEmail(Usuario.Email))
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "El e-mail que ingresaste para iniciar sesión no es válido", null); 
                    return;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(UsuarioNuevo.Nombre))
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "Ingresa un nombre para registrarte", null); 
                    return;
                }
                if (string.IsNullOrWhiteSpace(UsuarioNuevo.Email))
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "Ingresa un e-mail para registrarte", null); 
                    return;
                }

                if (!Utils.IsValidEmail(UsuarioNuevo.Email))
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "El e-mail que ingresaste para registrarte no es válido", null); 
                    return;
                }
            }

            IsBusy = true;

            try
            {
                string toEmail = "";
                Usuario usu;

                if (esParaIniciarSesion)
                {
                    // The typed e-mail is trimmed in place, and the lookup key is also
                    // lower-cased.
                    Usuario.Email = Usuario.Email.Trim();

                    usu = await CosmosDb.GetItemByPartitionKey<Usuario>(Usuario.Email.ToLower().Trim()).ConfigureAwait(false);

                    // A user counts as registered only when a record exists and its Nombre is
                    // non-empty. The registration branch below uses the same test in reverse to
                    // reject an address already in use.
                    if (usu == null || string.IsNullOrEmpty(usu.Nombre))
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "El e-mail ingresado no está registrado en la App", null); 
                    }
                    else
                    {
                        toEmail = Usuario?.Email;
                    }
                }
                else
                {
                    UsuarioNuevo.Nombre = UsuarioNuevo.Nombre.Trim();
                    UsuarioNuevo.Email = UsuarioNuevo.Email.Trim();

                    usu = await CosmosDb.GetItemByPartitionKey<Usuario>(UsuarioNuevo.Email.ToLower().Trim()).ConfigureAwait(false);

                    if (usu == null || string.IsNullOrEmpty(usu.Nombre))
                    {
                        toEmail = UsuarioNuevo?.Email;
                    }
                    else
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "El e-mail que ingresaste ya está registrado en la App", null); 
                    }
                }

                // toEmail stays empty when a lookup rejected the address. In that case the error
                // has already been reported and no mail is sent.
                if (!string.IsNullOrEmpty(toEmail))
                {
                    // The body carries OtpService.ClaveReemplazarOtp, not a code. This method
                    // never generates the code itself.
                    string body = $"Digita el siguiente código en la App para {(esParaIniciarSesion ? "iniciar sesión" : "registrarte")}: <b>{OtpService.ClaveReemplazarOtp}</b>";

                    if (!esParaIniciarSesion)
                    {
                        body = $"Solicitaste registrarte en la App <b>{ConstApp.NombreApp}</b>. " +
                            body + EmailSmtp.GetBodySpanAdicional(
                            $"Si no realizaste esta solicitud, haz caso omiso a este correo. Te invitamos a que conozcas la App: {ConstApp.EmailLinkUrlApp}.",
                            false,
                            tamFuente: 18);
                    }

                    // The greeting uses the stored record's Nombre unless it is null, and falls
                    // back to the new user's name. The name is HTML-encoded before it goes into
                    // the HTML body.
                    Validacion validacion = await EmailSmtp.EnviarEmail(toEmail,
                        EmailSmtp.GetSubject("Código para " + (esParaIniciarSesion ? "iniciar sesión" : "registrarse")),
                        EmailSmtp.GetBodyBase(body,
                        WebUtility.HtmlEncode(usu?.Nombre == null ? UsuarioNuevo?.Nombre : usu.Nombre)),
                        true);

                    if (validacion.Validado)
                    {
                        CodigoEsParaIniciarSesion = esParaIniciarSesion;
                        EmailCodigoEnviado = toEmail.ToLower();
                        OnEnviarCodigoCompletado();
                    }
                    else
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrEmail, msgComplementoErr + ": " + validacion.Mensaje, null);
                    }
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrEmail, msgComplementoErr + ": " + ex.Message, null); 
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Checks the typed code. On success it either signs in the user the code was sent to or
        /// creates a new user, and then raises ValidarCodigoCompletado.
        /// </summary>
        private async Task EjecutarValidarCodigoCommand()
        {
            if (IsBusy)
            {
                return;
            }

            // The mode comes from the last successful send, not from whatever the user has typed
            // since then.
            string msgComplementoErr = CodigoEsParaIniciarSesion ? "iniciar sesión" : "registrarte";

            if (!ValidarInternet(msgComplementoErr, true))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(CodigoActivacionDigitado))
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "No has ingresado el código", null); 
                return;
            }

            IsBusy = true;

            try
            {
                string validacion = await OtpService.ValidateOtpAsync(CodigoActivacionDigitado).ConfigureAwait(false);

                // Any result other than ValidacionCodigoCorrecto is shown to the user directly as
                // the error message.
                if (validacion != OtpService.ValidacionCodigoCorrecto)
                {
                    // An expired code or too many attempts also raises CodigoAnulado, before the
                    // message is reported.
                    if (validacion == OtpService.ValidacionCodigoVencido || validacion == OtpService.ValidacionCodigoIntentos)
                    {
                        OnCodigoAnulado();
                    }

                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, validacion, null); 
                    return;
                }

                // The version is checked after the code is accepted but before any user is
                // assigned. If the check throws, the catch reports it and no user is assigned.
                await ValidarVersion().ConfigureAwait(false);

                if (CodigoEsParaIniciarSesion)
                {
                    // The lookup uses the lower-cased e-mail the code was sent to as the partition key.
                    Usuario itemObtenido = await CosmosDb.GetItemByPartitionKey<Usuario>(EmailCodigoEnviado).ConfigureAwait(false);

                    if (itemObtenido == null)
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr + ": Obtención de los datos del usuario", null); 
                        // This reset repeats what the finally below already does.
                        IsBusy = false;
                        return;
                    }

                    await AsignarUsuarioAndSaveJwt(itemObtenido).ConfigureAwait(false);
                }
                else
                {
                    // The new user gets a password from Utils.GenerarPassword and the lower-cased
                    // address the code was sent to, which replaces the address as typed.
                    UsuarioNuevo.Password = Utils.GenerarPassword(15, 18, 10, 4, 2);
                    UsuarioNuevo.Email = EmailCodigoEnviado;

                    Usuario usuCreado = await CosmosDb.CrearUsuarioRegistrado(UsuarioNuevo).ConfigureAwait(false);

                    if (usuCreado == null)
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr + ": Creación del usuario", null);
                        IsBusy = false;
                        return;
                    }

                    // The user is created and the JWT is saved before the welcome mail goes out.
                    // The mail's result is discarded, but an exception thrown while sending
                    // reaches the catch, so completion is not raised even though the user already
                    // exists.
                    await AsignarUsuarioAndSaveJwt(usuCreado).ConfigureAwait(false);

                    string body = EmailSmtp.GetBodyBase(
                        $"Tu registro fue existoso, puedes empezar a usar la App, no olvides leer los <b>Términos de uso</b> " +
                        $"que puedes consultar desde el <b>{ConstApp.NombreMenuPrincipal}</b> de la App (Opción <b>{ConstApp.NombreBotonTerminosUso}</b>). " +
                        $"Si no interactúas con la App creando grupos o uniéndote a éstos, tu registro se anulará " +
                        $"después de {ConstApp.DiasBorrarUsuario} días.",
                        WebUtility.HtmlEncode(App.UsuarioAutenticado.Nombre));

                    _ = await EmailSmtp.EnviarEmail(App.UsuarioAutenticado.Email,
                        EmailSmtp.GetSubject("Te has registrado en la App " + ConstApp.NombreApp),
                        body, false).ConfigureAwait(false);
                }

                OnValidarCodigoCompletado();
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, msgComplementoErr + ": " + ex.Message, null); 
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Opens the downloads page in the browser. Any failure is reported as ErrBrowser, and
        /// IsBusy stops repeated taps while the browser call is running.
        /// </summary>
        private async Task EjecutarIrToDescargasCommand()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                await BrowserServices.OpenBrowser(ConstApp.UriAppDescargas);
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrBrowser, "ir a la página WEB de descargas: " + ex.Message, null);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
