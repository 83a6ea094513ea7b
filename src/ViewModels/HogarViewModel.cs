/*
 * View model for one group page. It syncs expenses saved locally while offline to Cosmos DB, loads
 * the group's expenses from the database or from the App-wide cache, and derives the filtered
 * list, balances and owner details for the page. It also runs the group actions: adding a member,
 * taking ownership, duplicating, starting a new group with the current balance and emailing the
 * balance. Every command checks IsBusy, validates connectivity, sets IsBusy while working and
 * clears it in finally. Outcomes go to OnFinalizadoGeneral or to weak events, and changes to Hogar
 * are pushed back into App.HogaresUsuarioAutenticado so other pages see them.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Models.Local;
using CuentasClaras.ModelsPages;
using CuentasClaras.Services;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels;

internal class HogarViewModel : BaseHogarViewModel
{
    /// <summary>
    /// Backed by a WeakEventManager, so a subscribing page is not kept alive by this view model;
    /// raised only after a list refresh finishes without an exception.
    /// </summary>
    public event EventHandler RefrescarListaCompletado
    {
        add { _refrescarListaCompletadoEventManager.AddEventHandler(value); }
        remove { _refrescarListaCompletadoEventManager.RemoveEventHandler(value); }
    }

    private void OnRefrescarListaCompletado()
    {
        _refrescarListaCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(RefrescarListaCompletado));
    }

    /// <summary>
    /// Not raised directly in this class; the name of its raiser is handed to Utils.GetDEVM when a
    /// list refresh fails before any expenses were ever shown.
    /// </summary>
    public event EventHandler RefrescarListaNoLogrado
    {
        add { _refrescarListaNoLogradoEventManager.AddEventHandler(value); }
        remove { _refrescarListaNoLogradoEventManager.RemoveEventHandler(value); }
    }

    private void OnRefrescarListaNoLogrado()
    {
        _refrescarListaNoLogradoEventManager.RaiseEvent(this, EventArgs.Empty,
            nameof(RefrescarListaNoLogrado));
    }

    /// <summary>
    /// Carries the newly created group; its raiser's name and that group are handed to
    /// Utils.GetDEVM when the success result of EjecutarCrearHogarBalanceCommand is reported.
    /// </summary>
    public event EventHandler<Hogar> NuevoHogarConBalanceActualCreado
    {
        add { _nuevoHogarConBalanceActualCreado.AddEventHandler(value); }
        remove { _nuevoHogarConBalanceActualCreado.RemoveEventHandler(value); }
    }

    private void OnNuevoHogarConBalanceActualCreado(Hogar hogar)
    {
        _nuevoHogarConBalanceActualCreado.RaiseEvent(this, hogar, nameof(NuevoHogarConBalanceActualCreado));
    }

    public event EventHandler UsuarioAutenticadoRemovidoDeSoloLectura
    {
        add { _usuarioAutenticadoRemovidoDeSoloLecturaEventManager.AddEventHandler(value); }
        remove { _usuarioAutenticadoRemovidoDeSoloLecturaEventManager.RemoveEventHandler(value); }
    }

    /// <summary>
    /// Raised after the authenticated user becomes owner and their id is removed from
    /// IdsUsuariosSoloLectura, before the Ok result is reported.
    /// </summary>
    private void OnUsuarioAutenticadoRemovidoDeSoloLectura()
    {
        _usuarioAutenticadoRemovidoDeSoloLecturaEventManager.RaiseEvent(this, EventArgs.Empty,
            nameof(UsuarioAutenticadoRemovidoDeSoloLectura));
    }

    /// <summary>
    /// One manager per public event; the add and remove accessors above route straight to these.
    /// </summary>
    private readonly WeakEventManager _refrescarListaCompletadoEventManager = new();
    private readonly WeakEventManager _refrescarListaNoLogradoEventManager = new();
    private readonly WeakEventManager _nuevoHogarConBalanceActualCreado = new();
    private readonly WeakEventManager _usuarioAutenticadoRemovidoDeSoloLecturaEventManager = new();

    private string _integrantesLabel = string.Empty;

    public string IntegrantesLabel
    {
        get => _integrantesLabel;
        set => SetProperty(ref _integrantesLabel, value);
    }

    private UsuarioNombreEmail? _datosUsuarioPropietario;

    public UsuarioNombreEmail? DatosUsuarioPropietario
    {
        get => _datosUsuarioPropietario;
        set => SetProperty(ref _datosUsuarioPropietario, value);
    }

    private bool _vistaEnMovimientos;

    public bool VistaEnMovimientos
    {
        get => _vistaEnMovimientos;
        set => SetProperty(ref _vistaEnMovimientos, value);
    }

    private string _textMovimientosBalance = "Procesando...";

    public string TextMovimientosBalance
    {
        get => _textMovimientosBalance;
        set => SetProperty(ref _textMovimientosBalance, value);
    }

    private string _textCambioBalanceMovimientos = string.Empty;

    public string TextCambioBalanceMovimientos
    {
        get => _textCambioBalanceMovimientos;
        set => SetProperty(ref _textCambioBalanceMovimientos, value);
    }

    private string _textMovimientoBuscar = string.Empty;

    public string TextMovimientoBuscar
    {
        get => _textMovimientoBuscar;
        set => SetProperty(ref _textMovimientoBuscar, value);
    }

    private string _textLabelListaVacia = string.Empty;

    public string TextLabelListaVacia
    {
        get => _textLabelListaVacia;
        set => SetProperty(ref _textLabelListaVacia, value);
    }

    private string _textAlertaMovimientos = string.Empty;

    public string TextAlertaMovimientos
    {
        get => _textAlertaMovimientos;
        set => SetProperty(ref _textAlertaMovimientos, value);
    }

    private bool _buscarMovimientosVisible;

    public bool BuscarMovimientosVisible
    {
        get => _buscarMovimientosVisible;
        set => SetProperty(ref _buscarMovimientosVisible, value);
    }

    private bool _labelListaVaciaVisible;

    public bool LabelListaVaciaVisible
    {
        get => _labelListaVaciaVisible;
        set => SetProperty(ref _labelListaVaciaVisible, value);
    }

    private bool _labelAlertaMovimientosVisible;

    public bool LabelAlertaMovimientosVisible
    {
        get => _labelAlertaMovimientosVisible;
        set => SetProperty(ref _labelAlertaMovimientosVisible, value);
    }

    /// <summary>
    /// Recomputed from the full Gastos list on every successful refresh and later passed unchanged
    /// to the balance email.
    /// </summary>
    private List<UsuarioNombreValor> _usuariosBalances = new();

    public List<UsuarioNombreValor> UsuariosBalances
    {
        get => _usuariosBalances;
        set => SetProperty(ref _usuariosBalances, value);
    }

    /// <summary>
    /// Replaced as a whole on each refresh with the result of Utils.GetGastosMostrar, which
    /// receives Gastos and the current search text.
    /// </summary>
    private ObservableCollection<GastoMostrar> _gastosMostrar = new();

    public ObservableCollection<GastoMostrar> GastosMostrar
    {
        get => _gastosMostrar;
        set => SetProperty(ref _gastosMostrar, value);
    }

    //para los comandos

    public ICommand RefrescarPaginaCommand { get; }
    public ICommand RefrescarListaCommand { get; }
    public ICommand EnviarSolicitudCommand { get; }

    public ICommand AgregarUsuarioNoRegistradoCommand { get; }
    public ICommand FijarUsuarioPropietarioCommand { get; }
    public ICommand CrearHogarBalanceCommand { get; }
    public ICommand DuplicarCommand { get; }
    public ICommand EnviarEmailBalanceCommand { get; }

    #region Constructores

    /// <summary>
    /// Leaves every command property null; only the constructor that takes a Hogar wires them.
    /// </summary>
    public HogarViewModel()
    {
    }

    /// <summary>
    /// Sets the initial page state (empty-list label visible, movements view active), assigns Hogar
    /// and wires the commands, then records this group as the last one visited.
    /// </summary>
    public HogarViewModel(Hogar hogar)
    {
        LabelListaVaciaVisible = true;
        TextCambioBalanceMovimientos = "Ver el balance";
        VistaEnMovimientos = true;

        Hogar = hogar;

        // Computed from Hogar, so it must come after the assignment above.
        IntegrantesLabel = Utils.LabelNombresUsuario(Hogar);

        // Each command wraps an async method that catches its own exceptions and reports them
        // through OnFinalizadoGeneral.
        RefrescarPaginaCommand = new Command(
            async () => await EjecutarRefrescarPaginaCommand());

        RefrescarListaCommand = new Command<bool>(
            async (x) => await EjecutarRefrescarListaCommand(x));

        EnviarSolicitudCommand = new Command<string>(
            async (x) => await EjecutarEnviarSolicitudCommand(x));

        AgregarUsuarioNoRegistradoCommand = new Command<string>(
            async (x) => await EjecutarAgregarUsuarioNoRegistradoCommand(x));

        FijarUsuarioPropietarioCommand = new Command(
            async () => await EjecutarFijarUsuarioPropietarioCommand());

        CrearHogarBalanceCommand = new Command(
            async () => await EjecutarCrearHogarBalanceCommand());

        DuplicarCommand = new Command(
            async () => await EjecutarDuplicarCommand());

        EnviarEmailBalanceCommand = new Command<ParamsEnviarEmailBalance>(
            async (x) => await EjecutarEnviarEmailBalance(x));

        Titulo = "Grupo";

        Subtitulo = Hogar.Nombre;

        try
        {
            // The task is not awaited, so the constructor returns without waiting for the save;
            // the surrounding catch only sees errors thrown while starting the task.
            Task.Run(
                async () =>
                {
                    return await App.LocalDb.SaveParamAsync(Parametro.LlaveParam.UltimoHogarVisitado, Hogar.Id)
                        .ConfigureAwait(false);
                });
        }
        catch
        {
        }
    }

    #endregion

    #region Ejecutar Comandos

    /// <summary>
    /// User-triggered reload. It sets IsBusy itself and then calls the list refresh with porUsuario
    /// true, which lets that call pass its busy guard and read from the database.
    /// </summary>
    private async Task EjecutarRefrescarPaginaCommand()
    {
        if (IsBusy)
        {
            return;
        }

        string msgComplementoErr = "recargar los datos del grupo";

        if (!ValidarInternet(msgComplementoErr, true))
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The list is reloaded only when this check returns true; a false result ends the
            // command without a message from this method.
            if (await ValidarCambioPrevioEnBdHogar(false).ConfigureAwait(false))
            {
                await EjecutarRefrescarListaCommand(true);
            }
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                $"{msgComplementoErr}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    //PRIVADOS

    private async Task EjecutarRefrescarListaCommand(bool porUsuario)
    {
        // A refresh the user requested passes even while busy, because
        // EjecutarRefrescarPaginaCommand already holds IsBusy when it calls in; other refreshes
        // are dropped while busy.
        if (IsBusy && porUsuario == false)
        {
            return;
        }

        MenuVisible = false;

        IsBusy = true;

        // Expenses created offline for this group wait in the local database until they are
        // uploaded here.
        var gastosPendientesSincro = await App.LocalDb.GetGastosHogarAsync(Hogar.Id).ConfigureAwait(false);

        var cantidadSincronizar = gastosPendientesSincro.Count;
        var numGastosSincronizados = 0;

        LabelAlertaMovimientosVisible = false;

        if (cantidadSincronizar > 0)
        {
            TextLabelListaVacia = "Sincronizando movimientos creados sin conexión...";
            try
            {
                // Uploads the pending expenses one at a time. A successful upsert updates the App
                // cache and deletes the local copy, so a later refresh retries only what is left.
                // Example: with 3 pending and the second failing, numGastosSincronizados stays 1
                // and the alert reports 2.
                foreach (var gasto in gastosPendientesSincro)
                {
                    gasto.Descripcion = gasto.Descripcion.Trim();

                    var gastoGuardado =
                        await CosmosDb.UpsertItem<Gasto>(gasto, Hogar.Id).ConfigureAwait(false);

                    if (gastoGuardado != null)
                    {
                        App.ActualizarGasto_IdsHogaresGastos(gastoGuardado);
                        await App.LocalDb.DeleteItemAsync(gasto);
                        numGastosSincronizados++;
                    }
                    else
                    {
                        // A null result counts as a failure: the loop stops at this expense and
                        // the catch reports every expense not yet uploaded.
                        throw new Exception("UpsertItem arroja null");
                    }
                }
            }
            catch
            {
                // Remaining = pending − uploaded; exactly 1 uses the singular sentence, any other
                // count the plural one.
                string m;
                if (gastosPendientesSincro.Count - numGastosSincronizados == 1)
                {
                    m = "No se logró sincronizar 1 movimiento";
                }
                else
                {
                    m = $"No se lograron sincronizar {(gastosPendientesSincro.Count - numGastosSincronizados)} " +
                        $"movimientos";
                }

                // The sync failure is shown as an alert in place of the empty-list label, and the
                // method goes on to load the list.
                LabelAlertaMovimientosVisible = true;
                LabelListaVaciaVisible = false;
                TextAlertaMovimientos =
                    $"{m} que agregaste previamente sin conexión. Intenta refrescar la pantalla.";
            }
        }

        TextLabelListaVacia = "Cargando movimientos...";

        // Takes the latest copy of this group from the App-wide list so the name and members shown
        // reflect edits from other pages; if none is found, the current Hogar is kept.
        var nuevoHogar = App.HogaresUsuarioAutenticado.Find(x => x.Id == Hogar.Id);

        if (nuevoHogar != null)
        {
            Hogar = nuevoHogar;
        }

        Subtitulo = Hogar.Nombre;

        IntegrantesLabel = Utils.LabelNombresUsuario(Hogar);

        // The cached expenses for this group; a null result means nothing has been cached for it
        // yet.
        var idHogarGastosAsociado = App.IdsHogaresGastos.Find(x =>
            x.IdHogar == Hogar.Id);

        //Si no hay IdsHogaresGastos asignado, es por una actualización de la App de v apv4.2.0 a apv4.2.2+ o
        //porque se cargó la info localmente
        bool cargarDesdeBd = idHogarGastosAsociado == null || porUsuario;

        // True when there is no cache entry or Gastos was never loaded. In those cases failures
        // pass the devm built for OnRefrescarListaNoLogrado, since there is no list to fall back
        // on.
        bool noConsultarHogar = idHogarGastosAsociado == null || (Gastos == null);

        string msgComplementoErr = "cargar la lista de movimientos";

        var devm = Utils.GetDEVM(this, nameof(OnRefrescarListaNoLogrado));

        // When loading from the cache, the connectivity result is ignored and the refresh
        // continues. Only a database load aborts, and IsBusy is reset by hand because this return
        // comes before the try/finally.
        if (!ValidarInternet(msgComplementoErr, cargarDesdeBd, cargarDesdeBd && noConsultarHogar ? devm : null) &&
            cargarDesdeBd)
        {
            IsBusy = false;
            return;
        }

        try
        {
            List<Gasto> gastos;

            if (cargarDesdeBd)
            {
                // Database results are ordered and stored in the cache, creating the entry if it
                // is missing, so a later refresh the user did not request can be served without a
                // query.
                gastos = await CosmosDb.GetGastosHogar(Hogar.Id).ConfigureAwait(false);

                gastos = Utils.OrdenarGastos(gastos);

                if (idHogarGastosAsociado == null)
                {
                    App.IdsHogaresGastos.Add(new IdHogarGastos
                        { IdHogar = Hogar.Id, Gastos = gastos });
                }
                else
                {
                    idHogarGastosAsociado.Gastos = gastos;
                }
            }
            else
            {
                // The null-forgiving operator holds because cargarDesdeBd is false only when the
                // cache entry exists.
                gastos = idHogarGastosAsociado!.Gastos;
            }

            // ToList makes a new list, so adding or removing items in Gastos does not change the
            // list held in the cache.
            Gastos = gastos.ToList();

            GastosMostrar = Utils.GetGastosMostrar(Gastos, TextMovimientoBuscar);

            LabelListaVaciaVisible = Gastos.Count == 0;

            BuscarMovimientosVisible = true;

            // With no expenses the search box is hidden and the empty label switches from the
            // loading text to "No hay movimientos aún".
            if (Gastos.Count == 0)
            {
                BuscarMovimientosVisible = false;

                TextLabelListaVacia = "No hay movimientos aún";
            }

            // Balances use the whole Gastos list, not the search-filtered GastosMostrar.
            UsuariosBalances = Utils.CalcularBalanceGastos(Gastos, true);

            // Owner details are filled only when the owner id is set and appears in IdsUsuarios.
            // The name comes from NombresUsuarios at the same index, since the two lists run in
            // parallel, and the email from the owner's stored Usuario. Otherwise the previous
            // value stays.
            if (!string.IsNullOrEmpty(Hogar.IdUsuarioPropietario))
            {
                int indiceUsuarioPropietarioEnHogar =
                    Hogar.IdsUsuarios.FindIndex(x => x.Equals(Hogar.IdUsuarioPropietario));

                if (indiceUsuarioPropietarioEnHogar > -1)
                {
                    var up = await CosmosDb.GetItemById<Usuario>(Hogar.IdUsuarioPropietario);
                    if (up != null)
                    {
                        DatosUsuarioPropietario = new UsuarioNombreEmail
                        {
                            Nombre = Hogar.NombresUsuarios[indiceUsuarioPropietarioEnHogar], Email = up.Email
                        };
                    }
                }
            }

            OnRefrescarListaCompletado();
        }
        catch (Exception ex)
        {
            // Failures reading the database are reported as ErrRwBd, and failures while using
            // cached data as ErrException.
            var errTipo = cargarDesdeBd ? FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd :
                FinalizadoGeneralEventArgs.TiposFinalizado.ErrException;

            OnFinalizadoGeneral(errTipo, $"{msgComplementoErr}: {ex.Message}", noConsultarHogar ? devm : null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Adds a member who has no account. Their Usuario gets the group Id as Email, which is the
    /// marker GetEmailsTextUsuariosRegistrados uses to leave them out of notification emails.
    /// </summary>
    private async Task EjecutarAgregarUsuarioNoRegistradoCommand(string nombre)
    {
        if (IsBusy)
        {
            return;
        }

        string msgComplementoErr = "agregar el integrante al grupo";

        if (!ValidarInternet(msgComplementoErr, true))
        {
            return;
        }

        IsBusy = true;

        try
        {
            if (await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false))
            {
                var nuevoUsuario = new Usuario { Nombre = nombre, Email = Hogar.Id };

                var u = await CosmosDb.AgregarItem(nuevoUsuario, Hogar.Id);

                // Ids and names are appended together to keep the two parallel lists aligned by
                // index.
                Hogar.IdsUsuarios.Add(u.Id);
                Hogar.NombresUsuarios.Add(u.Nombre);

                // The group is saved, then overwritten with the stored result and pushed into the
                // App-wide list, so the local copy matches the database.
                var h = await CosmosDb.ActualizarItem(Hogar, Hogar.Id).ConfigureAwait(false);
                Hogar.ActualizarDesde(h);

                App.ActualizarHogar_HogaresUsuarioAutenticado(Hogar);

                IntegrantesLabel = Utils.LabelNombresUsuario(Hogar);

                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, "Haz agregado al integrante");
            }
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                $"{msgComplementoErr}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Makes the authenticated user the group's owner and removes them from the read-only list in
    /// the same update.
    /// </summary>
    private async Task EjecutarFijarUsuarioPropietarioCommand()
    {
        if (IsBusy)
        {
            return;
        }

        string msgComplementoErr = "fijar el integrante propietario del grupo";

        if (!ValidarInternet(msgComplementoErr, true))
        {
            return;
        }

        IsBusy = true;

        try
        {
            if (await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false))
            {
                // Assumes a user is authenticated; the null-forgiving operator throws otherwise
                // and the catch reports it.
                Hogar.IdUsuarioPropietario = App.UsuarioAutenticado!.Id;

                Hogar.IdsUsuariosSoloLectura.Remove(App.UsuarioAutenticado.Id);

                var h = await CosmosDb.ActualizarItem(Hogar, Hogar.Id).ConfigureAwait(false);
                Hogar.ActualizarDesde(h);

                App.ActualizarHogar_HogaresUsuarioAutenticado(Hogar);

                // The name is looked up at the owner's index in IdsUsuarios. The email is taken
                // from the authenticated user, who is now the owner, so no database read is
                // needed.
                DatosUsuarioPropietario = new UsuarioNombreEmail
                {
                    Nombre = Hogar.NombresUsuarios[
                        Hogar.IdsUsuarios.FindIndex(x => x.Equals(Hogar.IdUsuarioPropietario))],
                    Email = App.UsuarioAutenticado.Email
                };

                OnUsuarioAutenticadoRemovidoDeSoloLectura();

                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok,
                    "Ahora eres el propietario de este grupo");
            }
        }
        catch (Exception e)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                $"{msgComplementoErr}: {e.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds a comma-separated list of emails for the group's members, skipping those whose Email
    /// equals the group Id (members added without an account).
    /// </summary>
    private async Task<string> GetEmailsTextUsuariosRegistrados()
    {
        var usuarios = await CosmosDb.GetUsuariosHogar(Hogar);

        var listaEmails = (from u in usuarios where u.Email != Hogar.Id select u.Email).ToList();

        return string.Join(",", listaEmails);
    }

    /// <summary>
    /// Creates a copy of the group with the same members and no expenses, named with the " - Copia"
    /// suffix, and emails the registered members about it.
    /// </summary>
    private async Task EjecutarDuplicarCommand()
    {
        if (IsBusy)
        {
            return;
        }

        string msgComplementoErr = "duplicar el grupo con los mismos integrantes";

        if (!ValidarInternet(msgComplementoErr, true))
        {
            return;
        }

        IsBusy = true;

        try
        {
            if (await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false))
            {
                var validacionHogar = await CosmosDb.CrearDuplicadoHogarSinMovimientos(Hogar,
                    Utils.GetNombreHogarConComplemento(Hogar.Nombre, " - Copia")).ConfigureAwait(false);

                // A failed validation is reported with the database's message and ends the command
                // without touching the App-wide list.
                if (!validacionHogar.Validado)
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd,
                        $"{msgComplementoErr}: No se pudo agregar el nuevo hogar a la base de datos: " +
                        $"{validacionHogar.Mensaje}");
                    return;
                }

                // The new group is added to the App-wide list so group listings include it without
                // reloading.
                App.HogaresUsuarioAutenticado.Add(validacionHogar.Hogar!);

                string msgOk = "Se creó un nuevo grupo con los mismos integrantes para llevar nuevas " +
                               "cuentas";

                // The finally reports Ok even when the notification email throws; that exception
                // then reaches the outer catch, which reports an error as well.
                try
                {
                    string body = EmailSmtp.GetBodyBase($"Operación realizada por " +
                                                        $"{App.UsuarioAutenticado!.Email}:", "");

                    body += EmailSmtp.GetBodySpanAdicional(msgOk);

                    await EmailSmtp.EnviarEmail(await GetEmailsTextUsuariosRegistrados(),
                        EmailSmtp.GetSubject($"Nuevo grupo creado '{validacionHogar.Hogar.Nombre}'"),
                        body);
                }
                finally
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, msgOk);
                }
            }
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                $"{msgComplementoErr}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Creates a new group that carries the current balance, passing the loaded Gastos, the current
    /// name and a name with the " (Histórico)" suffix, then notifies the registered members by
    /// email.
    /// </summary>
    private async Task EjecutarCrearHogarBalanceCommand()
    {
        if (IsBusy)
        {
            return;
        }

        string msgComplementoErr = "crear un nuevo grupo con el balance actual";

        if (!ValidarInternet(msgComplementoErr, true))
        {
            return;
        }

        IsBusy = true;

        try
        {
            if (await ValidarCambioPrevioEnBdHogar(true).ConfigureAwait(false))
            {
                var validacionHogar = await CosmosDb.CrearNuevoHogarBalanceActual(Hogar, Gastos, Hogar.Nombre,
                    Utils.GetNombreHogarConComplemento(Hogar.Nombre, " (Histórico)")).ConfigureAwait(false);

                if (validacionHogar.Validado)
                {
                    App.HogaresUsuarioAutenticado.Add(validacionHogar.Hogar!);

                    // Copies Hogar.Nombre onto this group's cached entry; the success message
                    // reports that value as the existing group's new name. Assumes the group is
                    // present in the list.
                    App.HogaresUsuarioAutenticado.Find(x => x.Id == Hogar.Id)!.Nombre = Hogar.Nombre;

                    string msgOk =
                        $"Se creó un nuevo grupo para seguir llevando tus cuentas. " +
                        $"El nombre del grupo existente previamente se cambió a '{Hogar.Nombre}'";

                    try
                    {
                        string body = EmailSmtp.GetBodyBase($"Operación realizada por " +
                                                            $"{App.UsuarioAutenticado!.Email}:", "");

                        body += EmailSmtp.GetBodySpanAdicional(msgOk);

                        await EmailSmtp.EnviarEmail(await GetEmailsTextUsuariosRegistrados(),
                            EmailSmtp.GetSubject($"Nuevo grupo creado '{validacionHogar.NuevoNombre}'"),
                            body);
                    }
                    finally
                    {
                        // The Ok result carries a devm for OnNuevoHogarConBalanceActualCreado with
                        // the new group, and it is reported even if the email fails.
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, msgOk,
                            Utils.GetDEVM(this, nameof(OnNuevoHogarConBalanceActualCreado),
                                validacionHogar.Hogar));
                    }
                }
                else
                {
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd,
                        $"{msgComplementoErr}: {validacionHogar.Mensaje}");
                }
            }
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                $"{msgComplementoErr}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Emails the balance to the authenticated user's own address. It uses Gastos and
    /// UsuariosBalances from the last refresh, so a list must have been loaded first.
    /// </summary>
    private async Task EjecutarEnviarEmailBalance(ParamsEnviarEmailBalance paramsEnviarEmailBalance)
    {
        if (IsBusy)
        {
            return;
        }

        string msgComplementoErr = "enviar el e-mail con el balance";

        if (!ValidarInternet(msgComplementoErr, true))
        {
            return;
        }

        IsBusy = true;

        try
        {
            var v = await EmailSmtp.EnviarEmailBalance(Hogar, Gastos!,
                UsuariosBalances, App.UsuarioAutenticado!.Email, paramsEnviarEmailBalance);

            if (v.Validado)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok,
                    "El balance de este grupo fue enviado a tu e-mail");
            }
            else
            {
                // A failed validation is turned into an exception so that a single catch reports
                // every email failure as ErrEmail.
                throw new Exception(v.Mensaje);
            }
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrEmail,
                $"{msgComplementoErr}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion
}
