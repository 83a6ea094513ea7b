/*
 * Keeps app-wide static state: a lazily created LocalDb, the signed-in user, that user's homes,
 * and an expense list for each home. It also turns view-model outcome events into alert dialogs.
 * The constructor forces the light theme, subscribes to a BaseViewModel's FinalizadoGeneral event,
 * and opens MainPage inside a NavigationPage. It also records certain pages in LocalDb as the
 * session page whenever they appear. The static helpers edit the shared lists in place, so those
 * lists must be loaded before the helpers are called. After an alert is dismissed,
 * Handle_FinalizadoGeneral can call a view model method by name.
 */
using Microsoft.Maui.Controls;
using System.Net.NetworkInformation;
using CuentasClaras.Services;
using CuentasClaras.Generales;
using CuentasClaras.ViewModels;
using CuentasClaras.Pages;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.ClasesAux;
using CuentasClaras.Models.Local;
using Microsoft.Maui.Networking;

namespace CuentasClaras
{
    public partial class App : Application
    {
        /// <summary>
        /// Held only to keep the FinalizadoGeneral subscription made in the constructor; the
        /// handler itself is static.
        /// </summary>
        private readonly BaseViewModel _baseViewModel;
        public static bool GlobalVersionNoEstaVigente { get; set; }
        private static LocalDb database;
        public static LocalDb LocalDb
        {
            get
            {
                // Created on first access, with the file placed in the per-user
                // LocalApplicationData folder; later calls reuse the same instance.
                if (database == null)
                {
                    database = new LocalDb(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gastoshogar.db3"));
                }

                return database;
            }
        }

        public static Models.Usuario UsuarioAutenticado { get; set; } = new Models.Usuario();
        public static List<Models.Hogar> HogaresUsuarioAutenticado { get; set; } = new List<Models.Hogar>();
        public static List<IdHogarGastos> IdsHogaresGastos { get; set; } = new List<IdHogarGastos>();

        public App()
        {
            InitializeComponent();
            Application.Current.UserAppTheme = AppTheme.Light; // app funciona solo con tema light

            _baseViewModel = new BaseViewModel();
            _baseViewModel.FinalizadoGeneral += Handle_FinalizadoGeneral; // subscribirse

            MainPage = new NavigationPage(new MainPage(true, false));

            // suscribir unico evento para guardar pagina activa
            Application.Current.PageAppearing += Current_PageAppearing;
        }

        protected override Window CreateWindow(IActivationState activationState)
        {
            return base.CreateWindow(activationState);
        }

        public static void ActualizarHogar_HogaresUsuarioAutenticado(Models.Hogar hogarActualizar)
        {
            // FindIndex returns -1 when no home has this Id, and indexing the list with -1 throws,
            // so the home must already be in HogaresUsuarioAutenticado.
            HogaresUsuarioAutenticado[HogaresUsuarioAutenticado.FindIndex(x => x.Id == hogarActualizar.Id)] = hogarActualizar;
        }

        public static void ActualizarGasto_IdsHogaresGastos(Models.Gasto gasto)
        {
            // If no entry exists for the expense's home, nothing is stored and the method returns
            // without error.
            var idHogarGasto = IdsHogaresGastos.Find(x => x.IdHogar == gasto.IdHogar);

            if (idHogarGasto != null)
            {
                // An existing expense with the same Id is replaced where it sits, so the list
                // order is unchanged.
                if (idHogarGasto.Gastos.FindIndex(x => x.Id == gasto.Id) > -1)
                {
                    idHogarGasto.Gastos[idHogarGasto.Gastos.FindIndex(x => x.Id == gasto.Id)] = gasto;
                }
                else
                {
                    // A new expense is appended and the whole list is re-sorted, since the
                    // appended item would otherwise sit at the end.
                    idHogarGasto.Gastos.Add(gasto);
                    idHogarGasto.Gastos = Utils.OrdenarGastos(idHogarGasto.Gastos);
                    // This sort puts the newest Fecha first, and TimeStamp breaks ties. For
                    // example, two expenses on the same date with TimeStamps 10 and 20 end up 20,
                    // then 10. LINQ ordering is stable, so any remaining ties keep the order
                    // OrdenarGastos produced.
                    idHogarGasto.Gastos = 
                        idHogarGasto.Gastos
                        .OrderByDescending(x => x.Fecha)
                            .ThenByDescending(x => x.TimeStamp)
                        .ToList();
                }
            }
        }

        private void Current_PageAppearing(object? sender, Page e)
        {
            // The database write is queued on the dispatcher, so the PageAppearing handler returns
            // without waiting for it.
            Dispatcher.DispatchAsync(async () =>
            {
                // filtrar paginas que se guardaran en sesion segun tipo
                bool guardarPagActivaEnSesion = false;
                guardarPagActivaEnSesion = guardarPagActivaEnSesion || e is InicioPage;
                guardarPagActivaEnSesion = guardarPagActivaEnSesion || e is NotificacionesPage;
                guardarPagActivaEnSesion = guardarPagActivaEnSesion || e is AdministradorPage;
                guardarPagActivaEnSesion = guardarPagActivaEnSesion || e is ListaHogaresPage;
                guardarPagActivaEnSesion = guardarPagActivaEnSesion || e is HogarPage;

                // Only the five page types checked above are saved. Each is stored by its full
                // type name under the PageSesion key, overwriting the previous value.
                if (!(e is NavigationPage || e is MainPage) && guardarPagActivaEnSesion)
                {
                    await LocalDb.SaveParamAsync(Parametro.LlaveParam.PageSesion, e.GetType().FullName);
                }
            });
        }

        public static void Handle_FinalizadoGeneral(object sender, FinalizadoGeneralEventArgs e)
        {
            string tituloAlert;
            string? mensaje = e.Mensaje;
            bool mostrarSuffixNoPosible = false;

            // Each error kind picks a title. Exception, database, e-mail and browser errors also
            // turn on the "No fue posible" prefix, so callers pass a message that completes that
            // sentence.
            if (e.TipoFinalizado == FinalizadoGeneralEventArgs.TiposFinalizado.ErrException)
            {
                tituloAlert = ConstApp.AlertTituloErrGeneral;
                mostrarSuffixNoPosible = true;
            }
            else if (e.TipoFinalizado == FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd)
            {
                tituloAlert = "Error en operación de base datos";
                mostrarSuffixNoPosible = true;
            }
            else if (e.TipoFinalizado == FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd)
            {
                tituloAlert = "Error accediendo a la base de datos";
                mostrarSuffixNoPosible = true;
            }
            else if (e.TipoFinalizado == FinalizadoGeneralEventArgs.TiposFinalizado.ErrInternet)
            {
                tituloAlert = "No tienes conexión a internet";
            }
            else if (e.TipoFinalizado == FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion)
            {
                tituloAlert = ConstApp.AlertTituloValidacion;
            }
            else if (e.TipoFinalizado == FinalizadoGeneralEventArgs.TiposFinalizado.ErrEmail)
            {
                tituloAlert = "Error al intentar enviar e-mail";
                mostrarSuffixNoPosible = true;
            }
            else if (e.TipoFinalizado == FinalizadoGeneralEventArgs.TiposFinalizado.ErrBrowser)
            {
                tituloAlert = "Error al intentar abrir el navegador";
                mostrarSuffixNoPosible = true;
            }
            else
            {
                // Any kind not matched above is shown as a success.
                tituloAlert = "¡Listo!";
            }

            if (mostrarSuffixNoPosible)
            {
                mensaje = "No fue posible " + mensaje;
            }

            // With no MainPage, neither the alert nor the pending follow-up method runs.
            if (Current.MainPage != null)
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Unless the error is already the internet one, a connection hint is prepended
                    // whenever Utils.ConInternet reports no connection. Awaiting the alert makes
                    // the follow-up below run only after it is dismissed.
                    await Current.MainPage.DisplayAlert(tituloAlert, (e.TipoFinalizado != FinalizadoGeneralEventArgs.TiposFinalizado.ErrInternet && !Utils.ConInternet() ? "Revisa tu conexión a internet. " : "") + mensaje, ConstApp.AlertOkCaption);

                    // si hay un datosEvento pendiente ejecutar evento
                    if (e.DatosEventoViewModelDespues != null)
                    {
                        var datosEvento = e.DatosEventoViewModelDespues;
                        // The method is looked up by name on the view model. If the lookup returns
                        // null, the null-conditional skips the call.
                        var informacionMetodo = Utils.GetMethodInfo(datosEvento.ViewModel, datosEvento.NombreMetodo);
                        informacionMetodo?.Invoke(datosEvento.ViewModel, datosEvento.ParametrosMetodo);
                    }
                });
            }
        }
    }
}
