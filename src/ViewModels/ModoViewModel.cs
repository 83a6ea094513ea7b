/*
 * View model for a screen built from the authenticated user's id. It starts with a
 * session-checking label and the controls hidden. Its refresh command shows the controls and a
 * prompt, then loads the locally stored homes from App.LocalDb. It fills each home's expense count
 * and publishes the homes sorted by name. IsBusy keeps refreshes from overlapping. On failure the
 * error goes to OnFinalizadoGeneral, together with the result of Utils.GetDEVM on the name of the
 * close-completed raiser; nothing else here raises that event.
 */
using AsyncAwaitBestPractices;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using System.Windows.Input;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels
{
    class ModoViewModel : BaseViewModel
    {
        #region EventMannagers
        /// <summary>
        /// The AsyncAwaitBestPractices weak event manager holds subscribers weakly, so a page that
        /// subscribes is not kept alive by this view model.
        /// </summary>
        readonly WeakEventManager _operacionCerrarCompletadoEventManager = new();

        public event EventHandler OperacionCerrarCompletado
        {
            add => _operacionCerrarCompletadoEventManager.AddEventHandler(value);
            remove => _operacionCerrarCompletadoEventManager.RemoveEventHandler(value);
        }

        /// <summary>
        /// Only referenced by name in the refresh error path below.
        /// </summary>
        void OnOperacionCerrarCompletado() => _operacionCerrarCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(OperacionCerrarCompletado));
        #endregion

        #region Private
        string _idUsuarioAutenticado = string.Empty;
        string _textoLabel = string.Empty;
        bool _controlesVisibles = false;
        List<Hogar> _hogaresLoc = new();
        #endregion

        #region Publics
        public string IdUsuarioAutenticado
        {
            get => _idUsuarioAutenticado;
            set => SetProperty(ref _idUsuarioAutenticado, value);
        }

        public string TextoLabel
        {
            get => _textoLabel;
            set => SetProperty(ref _textoLabel, value);
        }

        public bool ControlesVisibles
        {
            get => _controlesVisibles;
            set => SetProperty(ref _controlesVisibles, value);
        }

        public List<Hogar> HogaresLoc
        {
            get => _hogaresLoc;
            set => SetProperty(ref _hogaresLoc, value);
        }

        public ICommand RefrescarListaCommand { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// This overload leaves RefrescarListaCommand null and the user id empty.
        /// </summary>
        public ModoViewModel() { }
        public ModoViewModel(string idUsuarioAutenticado)
        {
            IdUsuarioAutenticado = idUsuarioAutenticado;
            // The command wraps the async method so a binding can invoke it without awaiting.
            RefrescarListaCommand = new Command(async () => await EjecutarRefrescarListaCommand());

            TextoLabel = "Verificando sesión...";

            Titulo = ConstApp.NombreApp;
            Subtitulo = ConstApp.LabelHola;
        }
        #endregion

        #region Metodos 
        async Task EjecutarRefrescarListaCommand()
        {
            // A second invocation while a refresh is running is ignored rather than queued.
            if (IsBusy)
                return;

            string msgComplementoErr = "cargar los grupos almacenados de forma local en este dispositivo";

            IsBusy = true;
            try
            {
                Subtitulo = "Modo de uso";

                ControlesVisibles = true;

                TextoLabel = "2. Agrega un movimiento sin conexión, selecciona el hogar:";

                // The awaits resume on the UI thread, so the property setters below raise change
                // notifications there.
                List<Hogar> hogaresLoc = await App.LocalDb.GetHogaresAsync();

                // NumGastos is set before the list is assigned to HogaresLoc, since Hogar does not
                // announce its change, so the views bind the counts.
                foreach (Hogar hogarLoc in hogaresLoc)
                {
                    // One query per home, so the refresh time grows with the number of local
                    // homes.
                    List<Gasto> gastos = await App.LocalDb.GetGastosHogarAsync(hogarLoc.Id);
                    hogarLoc.NumGastos = gastos.Count;
                }
                // The sorted copy is a new list, so SetProperty sees a changed reference and
                // notifies.
                HogaresLoc = hogaresLoc.OrderBy(x => x.Nombre).ToList();
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrException, msgComplementoErr + ": " + ex.Message, Utils.GetDEVM(this, nameof(OnOperacionCerrarCompletado)));
            }
            finally
            {
                // Cleared in finally so a failed load does not leave the command blocked.
                IsBusy = false;
            }
        }
        #endregion
    }
}
