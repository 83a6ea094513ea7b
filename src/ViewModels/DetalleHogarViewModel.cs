using AsyncAwaitBestPractices;
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.ModelsPages;
using CuentasClaras.Services;
using CuentasClaras.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels
{
    /// <summary>
    /// Clase que gestiona la relación entre vistas y modelos del detalle (es una plantilla maestro) de un grupo
    /// </summary>
    internal partial class DetalleHogarViewModel : BaseHogarViewModel
    {
        #region "Eventos"
        /// <summary>
        /// Evento para controlar la recarga completada de la lista de integrantes del hogar
        /// </summary>
        readonly WeakEventManager<bool> _refrescarListaCompletadoEventManager = new();
        /// <summary>
        /// Evento que se produce a la escucha de RefrescarListaCompletado
        /// </summary>
        public event EventHandler<bool> RefrescarListaCompletado
        {
            add => _refrescarListaCompletadoEventManager.AddEventHandler(value);
            remove => _refrescarListaCompletadoEventManager.RemoveEventHandler(value);
        }
        /// <summary>
        /// Método para lanzar los eventos de la escucha a RefrescarListaCompletado
        /// </summary>
        private void OnRefrescarListaCompletado(bool noCargada) => _refrescarListaCompletadoEventManager.RaiseEvent(this, noCargada, nameof(RefrescarListaCompletado));

        /// <summary>
        /// Evento para controlar operación correcta de guardado del hogar
        /// </summary>
        readonly WeakEventManager _guardarCompletadoEventManager = new();
        /// <summary>
        /// Evento que se produce a la escucha de GuardarCompletado
        /// </summary>
        public event EventHandler GuardarCompletado
        {
            add => _guardarCompletadoEventManager.AddEventHandler(value);
            remove => _guardarCompletadoEventManager.RemoveEventHandler(value);
        }
        /// <summary>
        /// Método para lanzar los eventos de la escucha a GuardarCompletado
        /// </summary>
        private void OnGuardarCompletado() => _guardarCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(GuardarCompletado));

        /// <summary>
        /// Evento para controlar operación correcta de borrado del hogar
        /// </summary>
        readonly WeakEventManager _borrarCompletadoEventManager = new();
        /// <summary>
        /// Evento que se produce a la escucha de BorrarCompletado
        /// </summary>
        public event EventHandler BorrarCompletado
        {
            add => _borrarCompletadoEventManager.AddEventHandler(value);
            remove => _borrarCompletadoEventManager.RemoveEventHandler(value);
        }
        /// <summary>
        /// Método para lanzar los eventos de la escucha a BorrarCompletado
        /// </summary>
        private void OnBorrarCompletado() => _borrarCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(BorrarCompletado));

        /// <summary>
        /// Evento para controlar operación correcta de salida del hogar (por parte del usuario loggeado)
        /// </summary>
        readonly WeakEventManager _salirCompletadoEventManager = new();
        /// <summary>
        /// Evento que se produce a la escucha de SalirCompletado
        /// </summary>
        public event EventHandler SalirCompletado
        {
            add => _salirCompletadoEventManager.AddEventHandler(value);
            remove => _salirCompletadoEventManager.RemoveEventHandler(value);
        }
        /// <summary>
        /// Método para lanzar los eventos de la escucha a SalirCompletado
        /// </summary>
        private void OnSalirCompletado() => _salirCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(SalirCompletado));

        /// <summary>
        /// Evento para controlar operación correcta de cambiar la cualidad de histórico del hogar
        /// </summary>
        readonly WeakEventManager _invertirHistoricoCompletado = new();
        /// <summary>
        /// Evento que se produce a la escucha de InvertirHistoricoCompletado
        /// </summary>
        public event EventHandler InvertirHistoricoCompletado
        {
            add => _invertirHistoricoCompletado.AddEventHandler(value);
            remove => _invertirHistoricoCompletado.RemoveEventHandler(value);
        }
        /// <summary>
        /// Método para lanzar los eventos de la escucha a InvertirHistoricoCompletado
        /// </summary>
        private void OnInvertirHistoricoCompletado() => _invertirHistoricoCompletado.RaiseEvent(this, EventArgs.Empty, nameof(InvertirHistoricoCompletado));

        /// <summary>
        /// Evento para controlar los datos no informados
        /// </summary>
        readonly WeakEventManager _faltanDatosEventManager = new();
        /// <summary>
        /// Evento que se produce a la escucha de FaltanDatos
        /// </summary>
        public event EventHandler FaltanDatos
        {
            add => _faltanDatosEventManager.AddEventHandler(value);
            remove => _faltanDatosEventManager.RemoveEventHandler(value);
        }
        /// <summary>
        /// Método para lanzar los eventos de la escucha a FaltanDatos
        /// </summary>
        private void OnFaltanDatos() => _faltanDatosEventManager.RaiseEvent(this, EventArgs.Empty, nameof(FaltanDatos));
        #endregion

        #region "Properties"
        private List<UsuarioEnHogar> _usuariosEnHogar = [];
        /// <summary>
        /// Usuarios en el hogar (no se usan en la base de datos)
        /// Esta lista es casi correspondiente a la lista IdsUsuarios y la lista NombresUsuarios,
        /// pero está ampliada con el email, Bold y FechaAltaNombre
        /// </summary>
        public List<UsuarioEnHogar> UsuariosEnHogar
        {
            get { return _usuariosEnHogar; }
            set => SetProperty(ref _usuariosEnHogar, value);
        }

        private string _nombreOriginal = string.Empty;
        /// <summary>
        /// Nombre original del hogar
        /// </summary>
        public string NombreOriginal
        {
            get { return _nombreOriginal; }
            set => SetProperty(ref _nombreOriginal, value);
        }
        private string _descripcionOriginal = string.Empty;
        /// <summary>
        /// Descripción original del hogar
        /// </summary>
        public string DescripcionOriginal
        {
            get { return _descripcionOriginal; }
            set => SetProperty(ref _descripcionOriginal, value);
        }
        private bool _beneficiosRepOriginal;
        /// <summary>
        /// Indicador original de si se mostrarán los beneficios en los "repartos" a los integrantes del hogar
        /// </summary>
        public bool BeneficiosRepOriginal
        {
            get { return _beneficiosRepOriginal; }
            set => SetProperty(ref _beneficiosRepOriginal, value);
        }

        private bool _nuevo;
        /// <summary>
        /// Determina si el hogar es nuevo o hay que editarlo
        /// </summary>
        public bool Nuevo
        {
            get { return _nuevo; }
            set => SetProperty(ref _nuevo, value);
        }
        private bool _mostrarListaUsuarios;
        /// <summary>
        /// Determina si se muestra la lista de usuarios
        /// </summary>
        public bool MostrarListaUsuarios
        {
            get { return _mostrarListaUsuarios; }
            set => SetProperty(ref _mostrarListaUsuarios, value);
        }
        #endregion

        public DetalleHogarViewModel() { }
        /// <summary>
        /// Constructor inicializando las propiedades que deben iniciarse
        /// </summary>
        /// <param name="nuevo">Determina si el hogar es nuevo</param>
        /// <param name="hogar">Hogar pasado a editar o a insertar</param>
        /// <param name="gastos">Gastos del hogar. Pueden ser null para un nuevo hogar</param>
        public DetalleHogarViewModel(bool nuevo, Hogar hogar, List<Gasto> gastos)
        {
            Nuevo = nuevo;
            Hogar = hogar;
            // The member list is hidden for new groups, which are not stored yet, and for archived
            // groups.
            MostrarListaUsuarios = !nuevo && !hogar.Historico;
            // A null expense list, which is allowed for a new group, becomes empty so later checks
            // can count it safely.
            Gastos = gastos ?? [];
            // The original values are kept so changes can be compared against what was loaded.
            NombreOriginal = Hogar.Nombre;
            DescripcionOriginal = Hogar.Descripcion;
            BeneficiosRepOriginal = Hogar.BeneficiosRep;

            RefrescarListaCommand = new Command(async () => await EjecutarRefrescarListaCommand());

            BorrarUsuarioCommand = new Command<string>(async (id) => await EjecutarBorrarUsuarioCommand(id));

            CambiarNombreUsuarioCommand = new Command<UsuarioIdNombre>(async (usuarioIdNombre) => await EjecutarCambiarNombreUsuarioCommand(usuarioIdNombre));

            EnviarSolicitudCommand = new Command<Tuple<string, string>>(async (tuple) => await EjecutarEnviarSolicitudCommand(tuple.Item1, tuple.Item2));

            CancelarSolicitudRegistroCommand = new Command<string>(async (idUsuarioNoRegistrado) => await EjecutarCancelarSolicitudRegistroCommand(idUsuarioNoRegistrado));

            GuardarCommand = new Command(async () => await EjecutarGuardarCommand());

            BorrarCommand = new Command(async () => await EjecutarBorrarCommand());

            SalirCommand = new Command(async () => await EjecutarSalirCommand());

            InvertirHistoricoCommand = new Command(async () => await EjecutarInvertirHistoricoCommand());

            InvertirSoloLecturaCommand = new Command<string>(async (id) => await EjecutarInvertirSoloLecturaCommand(id));

            Titulo = "Grupo";
            Subtitulo = Nuevo ? "Nuevo" : "Editar";
        }
        #region "Implementación de ICommand"
        /// <summary>
        /// Comando para refrescar la lista de integrantes
        /// </summary>
        public ICommand RefrescarListaCommand { get; }
        private async Task EjecutarRefrescarListaCommand()
        {
            if (IsBusy)
            {
                return;
            }
            string msgComplementoErr = $"cargar la lista de integrantes";
            // The final argument makes the completion callback fire on the error path as well.
            // This means RefrescarListaCompletado is raised even when the internet check fails.
            var devm = Utils.GetDEVM(this, nameof(OnRefrescarListaCompletado), true);
            if (!ValidarInternet(msgComplementoErr, true, devm))
            {
                return;
            }
            IsBusy = true;
            try
            {
                List<Usuario> usuarios = await CosmosDb.GetItemsByIds<Usuario>(Hogar.IdsUsuarios).ConfigureAwait(false);
                // Users are sorted by email in descending order before the signed-in user is
                // pulled to the front. All other members keep this order.
                usuarios = [.. usuarios.OrderByDescending(x => x.Email)];
                // The signed-in user is moved to the top of the list. If they are not among the
                // loaded users, FindIndex returns -1 and Math.Max turns that into 0, so the first
                // user by email takes the top spot instead. An empty result from the database
                // throws here and is reported through the catch block.
                int indice = Math.Max(0, usuarios.FindIndex(x => x.Id == App.UsuarioAutenticado!.Id));
                List<UsuarioEnHogar> items = new()
                {
                    (Utils.GetUsuarioEnHogar(Hogar, usuarios[indice].Id, usuarios[indice].Email, Hogar.NombresUsuarios[Hogar.IdsUsuarios.IndexOf(usuarios[indice].Id)], usuarios[indice].IdUsuarioSolicitudRegistroEnviada))
                };
                for (int i = 0; i < usuarios.Count; i++)
                {
                    if (i == indice)
                    {
                        continue;
                    }
                    items.Add(
                        Utils.GetUsuarioEnHogar(Hogar, usuarios[i].Id, usuarios[i].Email, Hogar.NombresUsuarios[Hogar.IdsUsuarios.IndexOf(usuarios[i].Id)], usuarios[i].IdUsuarioSolicitudRegistroEnviada)
                        );
                }
                UsuariosEnHogar = items;
                // false means the list did load. Listeners use the bool to tell a successful
                // refresh apart from a failed one.
                OnRefrescarListaCompletado(false);
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message), devm);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Comando para cancelar la solicitud de registro enviada por invitación a un email de usuario en concreto
        /// </summary>
        public ICommand CancelarSolicitudRegistroCommand { get; }
        public ICommand EnviarSolicitudCommand { get; }
        private async Task EjecutarCancelarSolicitudRegistroCommand(string idUsuarioNoRegistrado)
        {
            if (IsBusy)
            {
                return;
            }
            string msgComplementoErr = "cancelar solicitud de registro del integrante seleccionado";
            if (!ValidarInternet(msgComplementoErr, true, null))
            {
                return;
            }
            IsBusy = true;
            try
            {
                // Every change is checked against the group's current state in the database first.
                // If that check fails, nothing is written and no message is raised from this
                // method.
                bool ok = await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false);
                if (ok)
                {
                    //Pondremos la lógica de que si no puede recuperar el registro buscado en la interfaz de usuario, no pare todo. Así pasa buena parte de los casos de pruebas no reales según la interfaz
                    Usuario? usuarioNoRegistrado = await CosmosDb.GetItem<Usuario>(idUsuarioNoRegistrado, Hogar.Id).ConfigureAwait(false);
                    // The invited user may be missing or may not hold the request. In either case
                    // the cancellation still goes ahead, and the problem is only added as a note
                    // at the start of the final message.
                    Usuario? usuarioInvitado = await CosmosDb.GetItemById<Usuario>(usuarioNoRegistrado.IdUsuarioSolicitudRegistroEnviada).ConfigureAwait(false);
                    string msgAux = string.Empty;
                    if (usuarioInvitado == null)
                    {
                        msgAux = "No se encontró en la base de datos el usuario al que se le envió la solicitud.";
                    }
                    else
                    {
                        int indiceSolicitud = usuarioInvitado.Solicitudes.FindIndex(x => x.IdUsuarioHogarRegistrar == idUsuarioNoRegistrado);
                        if (indiceSolicitud < 0)
                        {
                            msgAux = "No se encontró la solicitud en la información del usuario al que se le envió.";
                        }
                        else
                        {
                            // The request is removed from the invited user's list before that user
                            // is saved, so the invitation disappears from their side too.
                            usuarioInvitado.Solicitudes.RemoveAt(indiceSolicitud);
                            await CosmosDb.ActualizarItem(usuarioInvitado, usuarioInvitado.Email).ConfigureAwait(false);
                        }
                    }
                    //Eliminamos al usuarioNoRegistrado del Hogar
                    usuarioNoRegistrado.IdUsuarioSolicitudRegistroEnviada = null;
                    // The pending user is stored with its email as the partition key.
                    await CosmosDb.ActualizarItem(usuarioNoRegistrado, usuarioNoRegistrado.Email).ConfigureAwait(false);

                    // IsBusy is cleared before the refresh because EjecutarRefrescarListaCommand
                    // returns immediately while busy. Removing this line would leave the list
                    // stale.
                    IsBusy = false;
                    //Refresco la lista
                    await EjecutarRefrescarListaCommand();

                    // This builds either "La invitación..." or "<note> De todas formas, la
                    // invitación...". The leading "L" or "l" is joined to the rest of the
                    // sentence.
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, string.Concat(string.IsNullOrEmpty(msgAux) ? "L" : string.Concat(msgAux, " De todas formas, l"), "a invitación ha sido cancelada."));
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Comando para borrar un integrante del hogar
        /// </summary>
        public ICommand BorrarUsuarioCommand { get; }
        private async Task EjecutarBorrarUsuarioCommand(string idUsuario)
        {
            if (IsBusy)
            {
                return;
            }
            string msgComplementoErr = "borrar el integrante seleccionado";
            if (!ValidarInternet(msgComplementoErr, true, null))
            {
                return;
            }
            IsBusy = true;
            try
            {
                bool ok = await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false);
                if (ok)
                {
                    //Verifico que no haya movimientos de ese usuario
                    if (await CosmosDb.UsuarioEstaEnGastosHogar(Hogar.Id, idUsuario))
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, "No es posible borrar este integrante, tiene movimientos asociados en el grupo.");
                    }
                    else
                    {
                        //Eliminar el registro del usuario de Usuarios sólo si sólo estaba en un hogar
                        //Nota: ¿si estaba en usuarios que pueden ver en modo lectura, por ejemplo? No pasa nada. IdsUsuariosSoloLectura es usada sólo para ver el estado en este momento
                        // Los usuarios realmente con permiso de escritura están en la tabla Usuarios HogaresConsultarId y según ese Id está IdsUsuarios
                        List<Hogar> hogares = await CosmosDb.GetHogaresUsuario(idUsuario);
                        bool continuar = true;
                        // The user record is only deleted when this group is the only one the user
                        // belongs to. If the user is in more groups, the record stays and the user
                        // is only removed from this group's lists.
                        if (hogares.Count == 1)
                        {
                            // If deleting the user record fails, the group is left untouched so it
                            // never points to a removed user through a half-finished change.
                            if (!await CosmosDb.BorrarItem<Usuario>(idUsuario, Hogar.Id))
                            {
                                continuar = false;
                                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr);
                            }
                        }
                        if (continuar)
                        {
                            //Eliminar de la lista de usuarios del hogar
                            int indice = Hogar.IdsUsuarios.IndexOf(idUsuario);
                            if (indice >= 0)
                            {
                                // Both lists are cut at the same index to keep IdsUsuarios and
                                // NombresUsuarios parallel. An id that is not found leaves both
                                // lists as they are.
                                Hogar.IdsUsuarios.RemoveAt(indice);
                                Hogar.NombresUsuarios.RemoveAt(indice);
                            }
                            //Grabamos el hogar 
                            Hogar? hogarBd = await CosmosDb.ActualizarItem(Hogar, Hogar.Id).ConfigureAwait(false);
                            if (hogarBd != null)
                            {
                                //Actualizamos el _hogar con el Etag grabado y recargamos _hogaresUsuarioAutenticado
                                Hogar.ActualizarDesde(hogarBd);
                                App.ActualizarHogar_HogaresUsuarioAutenticado(Hogar);
                                //Refresco la lista
                                IsBusy = false;
                                await EjecutarRefrescarListaCommand();
                                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, "El integrante ha sido borrado del grupo");
                            }
                            else
                            {
                                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, string.Concat(msgComplementoErr, ": Desasociación del integrante del grupo"));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Comando para cambiar el nombre del usuario en el hogar (y en los gasto)
        /// </summary>
        public ICommand CambiarNombreUsuarioCommand { get; }
        private async Task EjecutarCambiarNombreUsuarioCommand(UsuarioIdNombre usuarioIdNombre)
        {
            if (IsBusy)
            {
                return;
            }
            string msgComplementoErr = "cambiar el nombre del integrante";
            if (!ValidarInternet(msgComplementoErr, true, null))
            {
                return;
            }
            IsBusy = true;
            try
            {
                bool ok = await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false);
                if (ok)
                {
                    ValidacionHogar validacion = await CosmosDb.CambiarNombreUsuarioEnHogar(usuarioIdNombre, Hogar);
                    if (validacion.Validado)
                    {
                        //Actualizamos el _hogar con lo que haya grabado en la BdD, y recargamos _hogaresUsuarioAutenticado
                        Hogar.ActualizarDesde(validacion.Hogar!);
                        App.ActualizarHogar_HogaresUsuarioAutenticado(Hogar);
                        //Refresco la lista
                        IsBusy = false;
                        await EjecutarRefrescarListaCommand();
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, "El nombre del integrante ha sido cambiado");
                    }
                    else
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, string.Concat(msgComplementoErr, ": ", validacion.Mensaje));
                    }
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Comando para guardar el hogar
        /// </summary>
        public ICommand GuardarCommand { get; }
        private async Task EjecutarGuardarCommand()
        {
            if (IsBusy)
            {
                return;
            }
            MenuVisible = false;

            // Both name and description are required. Text made only of whitespace counts as empty
            // and raises FaltanDatos without touching the network.
            if (string.IsNullOrWhiteSpace(Hogar.Nombre) || string.IsNullOrWhiteSpace(Hogar.Descripcion))
            {
                OnFaltanDatos();
                return;
            }
            string msgComplementoErr = Nuevo ? "crear el grupo" : "guardar los cambios en el grupo";
            if (!ValidarInternet(msgComplementoErr, true, null))
            {
                return;
            }
            IsBusy = true;
            try
            {
                if (Nuevo)
                {
                    // The creator is added as a member only once, even if the user runs save again
                    // on a new group, and the creator always becomes the owner.
                    if (!Hogar.IdsUsuarios.Contains(App.UsuarioAutenticado.Id))
                    {
                        Hogar.IdsUsuarios.Add(App.UsuarioAutenticado.Id);
                        Hogar.NombresUsuarios.Add(App.UsuarioAutenticado.Nombre);
                    }
                    Hogar.IdUsuarioPropietario = App.UsuarioAutenticado.Id;
                    // Text is trimmed only after validation and just before writing, so the values
                    // compared later as originals are the stored, trimmed ones.
                    Hogar.Nombre = Hogar.Nombre.Trim();
                    Hogar.Descripcion = Hogar.Descripcion.Trim();

                    Hogar? dbHogar = await CosmosDb.AgregarItem(Hogar, Hogar.Id).ConfigureAwait(false);
                    if (dbHogar == null)
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr);
                    }
                    else
                    {
                        Hogar.ActualizarDesde(dbHogar);
                        //Actualizamos el _hogaresUsuarioAutenticado
                        App.HogaresUsuarioAutenticado.Add(Hogar);
                        OnGuardarCompletado();
                    }
                }
                else
                {
                    bool ok = await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false);
                    if (ok)
                    {
                        Hogar.Nombre = Hogar.Nombre.Trim();
                        Hogar.Descripcion = Hogar.Descripcion.Trim();
                        Hogar? dbHogar = await CosmosDb.ActualizarItem(Hogar, Hogar.Id).ConfigureAwait(false);
                        // Only the Etag is copied from the stored item here. A null result throws
                        // and is reported through the catch block.
                        Hogar.Etag = dbHogar!.Etag;
                        //Actualizamos el _hogaresUsuarioAutenticado
                        App.ActualizarHogar_HogaresUsuarioAutenticado(Hogar);
                        OnGuardarCompletado();
                    }
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Comando para borrar el hogar
        /// </summary>
        public ICommand BorrarCommand { get; }
        private async Task EjecutarBorrarCommand()
        {
            if (IsBusy)
            {
                return;
            }
            string msgComplementoErr = "borrar el grupo";
            if (!ValidarInternet(msgComplementoErr, true, null))
            {
                return;
            }
            IsBusy = true;
            try
            {
                bool ok = await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false);
                if (ok)
                {
                    // Deletion only marks the group as deleted. The message tells the user the
                    // group can be restored for ConstApp.DiasBorrarHogaresBorrados days.
                    Hogar.Borrado = true;
                    if (await CosmosDb.ActualizarItem(Hogar, Hogar.Id).ConfigureAwait(false) == null)
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, msgComplementoErr);
                        return;
                    }
                    //Enviar email con los gastos del grupo borrado
                    if (Gastos?.Count > 0)
                    {
                        var balance = Utils.CalcularBalanceGastos(Gastos, true);
                        await EmailSmtp.EnviarEmailBalance(Hogar, Gastos, balance, App.UsuarioAutenticado.Email,
                            new ParamsEnviarEmailBalance()
                            {
                                IncluirDetalleMovimientos = true,
                                HogarBorrado = true
                            });
                    }

                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, 
                        $"Se ha borrado el grupo '{Hogar.Nombre}'. Puedes restaurarlo en un periodo de {ConstApp.DiasBorrarHogaresBorrados} días, después de este tiempo se borrará definitivamente.",
                        Utils.GetDEVM(this, nameof(OnBorrarCompletado)));
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Comando para salir del hogar
        /// </summary>
        public ICommand SalirCommand { get; }
        private async Task EjecutarSalirCommand()
        {
            if (IsBusy)
            {
                return;
            }
            string msgComplementoErr = "darse de baja del grupo";
            if (!ValidarInternet(msgComplementoErr, true, null))
            {
                return;
            }
            IsBusy = true;
            try
            {
                if (await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false))
                {
                    //Pasando el control de los gastos del usuario a un usuario de reemplazo del hogar
                    int indiceUser = Hogar.IdsUsuarios.IndexOf(App.UsuarioAutenticado.Id);
                    Usuario? userNuevo = await CosmosDb.AgregarItem<Usuario>(new()
                    {
                        Nombre = Hogar.NombresUsuarios[indiceUser],
                        Email = Hogar.Id
                    }, Hogar.Id);

                    if (userNuevo == null)
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, string.Concat(msgComplementoErr, ": Creación de usuario de reemplazo en la base de datos"));
                        // This early return still runs the finally block, so IsBusy is cleared.
                        return;
                    }

                    var resultado = await CosmosDb.ReemplazarUsuarioHogar(Hogar.Id, App.UsuarioAutenticado.Id, userNuevo.Id);

                    if (!resultado.Validado)
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, string.Concat(msgComplementoErr, ": No se logró el reemplazo de usuario en la base de datos"));
                        return;
                    }
                    // The group returned by the replacement holds the swapped member and the new
                    // Etag.
                    Hogar.ActualizarDesde(resultado.Hogar!);

                    //Creamos una confirmación
                    await CosmosDb.CrearConfirmaciones(App.UsuarioAutenticado, Hogar, Confirmacion.TipoConfirmacion.SalidaHogar);

                    //Eliminar de la Lista de hogares del usuario
                    App.HogaresUsuarioAutenticado.RemoveAt(App.HogaresUsuarioAutenticado.FindIndex(x => x.Id == Hogar.Id));

                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, $"Te has dado de baja del grupo '{Hogar.Nombre}'", Utils.GetDEVM(this, nameof(OnSalirCompletado)));
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Comando para cambiar el valor de histórico
        /// </summary>
        public ICommand InvertirHistoricoCommand { get; }
        private async Task EjecutarInvertirHistoricoCommand()
        {
            if (IsBusy)
            {
                return;
            }
            string msgComplementoErr = "cambiar el estado de este grupo";
            if (!ValidarInternet(msgComplementoErr, true, null))
            {
                return;
            }
            IsBusy = true;
            try
            {
                if (await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false))
                {
                    // Archiving and unarchiving are the same toggle. The screen only shows the
                    // member list for groups that are not archived.
                    Hogar.Historico = !Hogar.Historico;
                    Hogar? dbHogar = await CosmosDb.ActualizarItem(Hogar, Hogar.Id).ConfigureAwait(false);
                    if (dbHogar != null)
                    {
                        //Actualizamos el _hogar con el Etag grabado y recargamos _hogaresUsuarioAutenticado
                        Hogar.ActualizarDesde(dbHogar);
                        App.ActualizarHogar_HogaresUsuarioAutenticado(Hogar);

                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, $"Has cambiado el estado del grupo '{Hogar.Nombre}'", Utils.GetDEVM(this, nameof(OnInvertirHistoricoCompletado)));
                    }
                    else
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, string.Concat(msgComplementoErr, ": Actualización del grupo"));
                    }
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// This command switches one member between read-only and normal access in the group.
        /// </summary>
        public ICommand InvertirSoloLecturaCommand { get; }
        private async Task EjecutarInvertirSoloLecturaCommand(string idUsuario)
        {
            if (IsBusy)
            {
                return;
            }
            string msgComplementoErr = "cambiar estado de sólo lectura del integrante";
            if (!ValidarInternet(msgComplementoErr, true, null))
            {
                return;
            }
            IsBusy = true;
            try
            {
                bool ok = await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false);
                if (ok)
                {
                    // Remove returning false means the member was not read-only, so the member is
                    // added. This makes the same command act as a toggle.
                    if (!Hogar.IdsUsuariosSoloLectura.Remove(idUsuario))
                    {
                        Hogar.IdsUsuariosSoloLectura.Add(idUsuario);
                    }
                    Hogar? dbHogar = await CosmosDb.ActualizarItem(Hogar, Hogar.Id).ConfigureAwait(false);
                    if (dbHogar != null)
                    {
                        //Actualizamos el _hogar con el Etag grabado y recargamos _hogaresUsuarioAutenticado
                        Hogar.ActualizarDesde(dbHogar);
                        App.ActualizarHogar_HogaresUsuarioAutenticado(Hogar);
                        //Refresco la lista
                        IsBusy = false;
                        await EjecutarRefrescarListaCommand();
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, "Has cambiado el estado de sólo lectura del integrante");
                    }
                    else
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd, string.Concat(msgComplementoErr, ": Actualización del integrante en el grupo"));
                    }
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd, string.Concat(msgComplementoErr, ": ", ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion
    }
}
