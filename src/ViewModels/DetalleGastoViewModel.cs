/*
 * Backs a page that creates or edits one expense of a household and splits its total between
 * members as amounts paid and amounts received. The constructor either copies the existing amounts
 * into ValoresGastoOriginal or adds one payer row and one beneficiary row per household member,
 * then wires the three commands. Saving validates the description, the total and both per-member
 * splits, then writes to the local database when Offline, or otherwise upserts through CosmosDb
 * and refreshes the App cache. Deleting requires connectivity, removes the item remotely and then
 * from App.IdsHogaresGastos. Each command returns at once while IsBusy is set, and reports its
 * outcome through a weak event or OnFinalizadoGeneral.
 */
namespace CuentasClaras.ViewModels
{
    using System.Windows.Input;
    using AsyncAwaitBestPractices;
    using ClasesEventArgs;
    using CuentasClaras.ClasesAux;
    using CuentasClaras.Generales;
    using CuentasClaras.Models;
    using CuentasClaras.Services;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;

    internal class DetalleGastoViewModel : BaseHogarViewModel
    {
        /// <summary>
        /// WeakEventManager keeps weak references to handlers, so a page subscribed to these events
        /// is not kept alive by this view model.
        /// </summary>
        private readonly WeakEventManager _guardarCompletadoEventManager = new();

        private readonly WeakEventManager _borrarCompletadoEventManager = new();

        private readonly WeakEventManager _sugerenciaCompletadoEventManager = new();

        private string _idUsuarioAutenticado = string.Empty;

        private bool _nuevo;

        private bool _offline;

        private bool _cambiosRealizados;

        private bool _cambiosRealizadosEnPagosOrGastos;

        private string _sugerencia = string.Empty;

        private bool _sugerenciaVisible;

        private List<string> _nombresOtrosGastosHogar = new();

        private Gasto _gasto = new();

        /// <summary>
        /// For an existing expense, holds the description, total, date and per-member amounts as
        /// they were at construction, in new DistribucionUsuario objects so that later edits to the
        /// live rows do not change them. For a new expense it stays an empty Gasto.
        /// </summary>
        private Gasto _valoresGastoOriginal = new();

        public DetalleGastoViewModel()
        {
        }

        /// <summary>
        /// Requires that hogar is non-null when nuevo is true. For an existing expense,
        /// gasto.Beneficios must have at least as many rows as gasto.Pagos, because both lists are
        /// read with the same index.
        /// </summary>
        public DetalleGastoViewModel(string idUsuarioAutenticado, Hogar? hogar, Gasto gasto, bool nuevo, bool offline,
            List<string> nombresOtrosGastosHogar)
        {
            IdUsuarioAutenticado = idUsuarioAutenticado;
            Hogar = hogar;
            Gasto = gasto;
            Nuevo = nuevo;
            Offline = offline;
            NombresOtrosGastosHogar = nombresOtrosGastosHogar;
            if (!nuevo)
            {
                // The copied rows carry only ValorUsuario and no user id or name, so they can be
                // compared with the live rows only by position.
                ObservableCollection<DistribucionUsuario> pagos = new();
                ObservableCollection<DistribucionUsuario> beneficios = new();
                for (int i = 0; i < gasto.Pagos.Count; i++)
                {
                    pagos.Add(new DistribucionUsuario() { ValorUsuario = gasto.Pagos[i].ValorUsuario });
                    beneficios.Add(new DistribucionUsuario() { ValorUsuario = gasto.Beneficios[i].ValorUsuario });
                }

                ValoresGastoOriginal = new Gasto()
                {
                    Descripcion = gasto.Descripcion, Valor = gasto.Valor, Fecha = gasto.Fecha, Pagos = pagos,
                    Beneficios = beneficios
                };
            }

            if (Nuevo)
            {
                // IdsUsuarios and NombresUsuarios are read by the same index, so they must have
                // the same length. Rows are appended to whatever the passed gasto already holds.
                for (int i = 0; i < hogar!.IdsUsuarios.Count; i++)
                {
                    Gasto.Pagos.Add(new DistribucionUsuario()
                    {
                        IdUsuario = hogar.IdsUsuarios[i], NombreUsuario = hogar.NombresUsuarios[i]
                    });
                    Gasto.Beneficios.Add(new DistribucionUsuario()
                    {
                        IdUsuario = hogar.IdsUsuarios[i], NombreUsuario = hogar.NombresUsuarios[i]
                    });
                }

                Gasto.IdHogar = Hogar.Id;
                // Rebuilding from ticks keeps today's midnight but gives the value Kind
                // Unspecified instead of the Local kind that DateTime.Today carries.
                Gasto.Fecha = new DateTime(DateTime.Today.Ticks);
            }

            // Both flags start false regardless of what the property assignments above did.
            CambiosRealizados = false;
            CambiosRealizadosEnPagosOrGastos = false;
            // The async lambdas cannot surface exceptions to the caller, so each Ejecutar method
            // catches its own exceptions and reports them through OnFinalizadoGeneral.
            GuardarCommand = new Command(async () => { await EjecutarGuardarCommand(); });
            BorrarCommand = new Command(async () => { await EjecutarBorrarCommand(); });
            SugerenciaCommand = new Command(EjecutarSugerenciaCommand);
            Titulo = "Movimiento";
            Subtitulo = Nuevo ? "Nuevo" : "Editar";
        }

        public event EventHandler GuardarCompletado
        {
            add => _guardarCompletadoEventManager.AddEventHandler(value);
            remove => _guardarCompletadoEventManager.RemoveEventHandler(value);
        }

        void OnGuardarCompletado()
        {
            _guardarCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(GuardarCompletado));
        }

        public event EventHandler BorrarCompletado
        {
            add => _borrarCompletadoEventManager.AddEventHandler(value);
            remove => _borrarCompletadoEventManager.RemoveEventHandler(value);
        }

        void OnBorrarCompletado()
        {
            _borrarCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(BorrarCompletado));
        }

        public event EventHandler SugerenciaCompletado
        {
            add => _sugerenciaCompletadoEventManager.AddEventHandler(value);
            remove => _sugerenciaCompletadoEventManager.RemoveEventHandler(value);
        }

        void OnSugerenciaCompletado()
        {
            _sugerenciaCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(SugerenciaCompletado));
        }

        public bool Nuevo
        {
            get => _nuevo;
            set => SetProperty(ref _nuevo, value);
        }

        public string IdUsuarioAutenticado
        {
            get => _idUsuarioAutenticado;
            set => SetProperty(ref _idUsuarioAutenticado, value);
        }

        public bool Offline
        {
            get => _offline;
            set => SetProperty(ref _offline, value);
        }

        public bool CambiosRealizados
        {
            get => _cambiosRealizados;
            set => SetProperty(ref _cambiosRealizados, value);
        }

        public bool CambiosRealizadosEnPagosOrGastos
        {
            get => _cambiosRealizadosEnPagosOrGastos;
            set => SetProperty(ref _cambiosRealizadosEnPagosOrGastos, value);
        }

        public string Sugerencia
        {
            get => _sugerencia;
            set => SetProperty(ref _sugerencia, value);
        }

        public bool SugerenciaVisible
        {
            get => _sugerenciaVisible;
            set => SetProperty(ref _sugerenciaVisible, value);
        }

        public List<string> NombresOtrosGastosHogar
        {
            get => _nombresOtrosGastosHogar;
            set => SetProperty(ref _nombresOtrosGastosHogar, value);
        }

        public Gasto Gasto
        {
            get => _gasto;
            set => SetProperty(ref _gasto, value);
        }

        public Gasto ValoresGastoOriginal
        {
            get => _valoresGastoOriginal;
            set => SetProperty(ref _valoresGastoOriginal, value);
        }

        public ICommand GuardarCommand { get; }

        public ICommand BorrarCommand { get; }

        public ICommand SugerenciaCommand { get; }

        /// <summary>
        /// Checks run in a fixed order, and the first failure reports ErrValidacion and returns
        /// before IsBusy is set. For example, a blank description is reported even when the amounts
        /// are also wrong.
        /// </summary>
        async Task EjecutarGuardarCommand()
        {
            if (IsBusy)
            {
                return;
            }

            string msgComplementoErr = "guardar el movimiento";
            // Runs before any field validation, so the connectivity check and its message come
            // first even when the form is also invalid. An offline page saves to the device and
            // needs no connection.
            if (!Offline && !ValidarInternet(msgComplementoErr, conMensaje: true))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(Gasto?.Descripcion))
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                    "Se requiere la descripción del movimiento");
                return;
            }

            // Compared case-insensitively, so any casing of the reserved name is rejected.
            if (string.Equals(Gasto.Descripcion, ConstApp.NombreMovimientoBalanceInicial,
                    StringComparison.OrdinalIgnoreCase))
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                    "La descripción que usaste está reservada para operación de la App, usa una diferente.");
                return;
            }

            if (Gasto.Valor <= 0)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                    "Se requiere el valor total del movimiento");
                return;
            }

            // The sum of paid amounts must be positive and exactly equal the total. With Valor
            // 100, payments of 60 and 40 pass, while payments of 60 and 30 stop here with the
            // mismatch message.
            double v = 0;
            foreach (DistribucionUsuario pagado in Gasto.Pagos)
            {
                v += pagado.ValorUsuario;
            }

            if (v <= 0)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                    "Se requiere(n) valor(es) en '" + ConstApp.LabelPagadoPor + "'");
                return;
            }

            if (v != Gasto.Valor)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                    "La suma del valor pagado de cada integrante no coincide con el valor total del movimiento");
                return;
            }

            // The beneficiary amounts get the same two checks as the payments: a positive sum that
            // exactly equals Valor.
            v = 0;
            foreach (DistribucionUsuario beneficio in Gasto.Beneficios)
            {
                v += beneficio.ValorUsuario;
            }

            if (v <= 0)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                    "Se requiere(n) valor(es) en '" + ConstApp.LabelFavorDe + "'");
                return;
            }

            if (v != Gasto.Valor)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                    "La suma de los valores de '" + ConstApp.LabelFavorDe +
                    "' de cada integrante no coincide con el valor total del movimiento");
                return;
            }

            // Collects the ids of members with a positive amount on each side. Members with zero
            // are left out, so they do not count toward the single-member check below.
            List<string> origenFondos = Gasto.Pagos.Where(x => x.ValorUsuario > 0).Select(x => x.IdUsuario).ToList();
            List<string> beneficiarios =
                Gasto.Beneficios.Where(x => x.ValorUsuario > 0).Select(x => x.IdUsuario).ToList();

            // For example, if member A paid the whole 100 and is also the only one receiving it,
            // both lists are exactly [A] and the save is refused. Two or more members on either
            // side pass.
            if (origenFondos.Count == 1 && beneficiarios.Count == 1 && origenFondos[0] == beneficiarios[0])
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                    $"No es posible guardar el movimiento, solamente hay un integrante con valor en '{ConstApp.LabelPagadoPor}' y en '{ConstApp.LabelFavorDe}'");
                return;
            }

            // From here on, the finally block clears IsBusy on every exit, including the early
            // returns inside the try.
            IsBusy = true;
            try
            {
                // The offline path stores Gasto as it is: it does not trim the description, does
                // not check the household in the database and does not update the App cache.
                if (Offline)
                {
                    await App.LocalDb.SaveItemAsync(Gasto).ConfigureAwait(false);
                    OnGuardarCompletado();
                }
                else
                {
                    // When this returns false, saving stops without a message from this method.
                    // ValidarCambioPrevioEnBdHogar is expected to report the reason itself.
                    if (!await ValidarCambioPrevioEnBdHogar()
                            .ConfigureAwait(false))
                    {
                        return;
                    }

                    // Trimming happens after validation, which is sound because a whitespace-only
                    // description was already rejected above. The stored text loses only its
                    // surrounding spaces.
                    Gasto.Descripcion = Gasto.Descripcion.Trim();
                    // Hogar must be non-null here; the household id is passed along with the item.
                    Gasto? itemNube = await CosmosDb.UpsertItem(Gasto, Hogar!.Id).ConfigureAwait(false);
                    // A null result is treated as a failed write and reported as ErrRwBd, and
                    // GuardarCompletado is not raised.
                    if (itemNube == null)
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd,
                            msgComplementoErr);
                        return;
                    }

                    // The cache is refreshed with the item returned by the upsert, not with the
                    // local Gasto.
                    App.ActualizarGasto_IdsHogaresGastos(itemNube);
                    OnGuardarCompletado();
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                    msgComplementoErr + ": " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Unlike saving, deleting checks connectivity even on an offline page.
        /// </summary>
        async Task EjecutarBorrarCommand()
        {
            if (IsBusy)
            {
                return;
            }

            string msgComplementoErr = "borrar el movimiento";
            if (!ValidarInternet(msgComplementoErr, conMensaje: true))
            {
                return;
            }

            IsBusy = true;
            try
            {
                if (!await ValidarCambioPrevioEnBdHogar()
                        .ConfigureAwait(false))
                {
                    return;
                }

                Gasto.Descripcion = Gasto.Descripcion.Trim();
                if (await CosmosDb.BorrarItem<Gasto>(Gasto.Id, Gasto.IdHogar).ConfigureAwait(false))
                {
                    // Looks up the household's cached list and removes the entry with the same id.
                    // If the household is missing, Find returns null; if the id is missing,
                    // FindIndex returns -1 and RemoveAt throws. Either exception reaches the catch
                    // below and is reported as ErrExceptionBd, even though the remote delete
                    // already succeeded.
                    IdHogarGastos idHogarGastos = App.IdsHogaresGastos.Find(x => x.IdHogar == Gasto.IdHogar);
                    idHogarGastos.Gastos.RemoveAt(idHogarGastos.Gastos.FindIndex(x => x.Id == Gasto.Id));
                    OnBorrarCompletado();
                }
                else
                {
                    // A false result from BorrarItem is reported as ErrRwBd, and BorrarCompletado
                    // is not raised.
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd,
                        msgComplementoErr);
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                    msgComplementoErr + ": " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs synchronously and only for new expenses. Editing an existing one returns at once
        /// without a message.
        /// </summary>
        void EjecutarSugerenciaCommand()
        {
            if (IsBusy)
            {
                return;
            }

            if (!Nuevo)
            {
                return;
            }

            IsBusy = true;
            try
            {
                // Sugerencia receives whatever TextoMasParecido returns for the current
                // description and the names of the household's other expenses.
                // SugerenciaCompletado is raised after the property has been set, so handlers can
                // read it.
                Sugerencia = Utils.TextoMasParecido(Gasto.Descripcion, NombresOtrosGastosHogar);
                OnSugerenciaCompletado();
            }
            catch (Exception ex)
            {
                // Any exception from the lookup is reported with the general ErrException type
                // rather than a database error type.
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrException,
                    "buscar sugerencias: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
