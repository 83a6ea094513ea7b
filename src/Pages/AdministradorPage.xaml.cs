/*
 * Code-behind for an admin page that creates its view model, binds it, and puts confirmation
 * dialogs in front of the view model's commands. The three delete buttons share one handler that
 * picks a deletion set by the button's CommandParameter, warns when that set is empty and
 * otherwise asks for confirmation with the item count. The version button prompts for a version
 * string and passes non-blank input to a command. Selecting a log line copies it to the clipboard.
 */
using System.Windows.Input;
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Pages;

public partial class AdministradorPage : ContentPage
{
    /// <summary>
    /// Created in the constructor and set as the BindingContext, so the XAML bindings and these
    /// handlers share the same state.
    /// </summary>
    private readonly AdministradorViewModel _viewModel;

    public AdministradorPage()
    {
        InitializeComponent();
        _viewModel = new AdministradorViewModel();
        // Subscribes the app-level handler to the view model's FinalizadoGeneral event before
        // binding.
        _viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;
        BindingContext = _viewModel;
    }

    private void Borrar_Clicked(object sender, EventArgs e)
    {
        // Clicks while the view model is busy are ignored, so a second operation cannot start from
        // this page.
        if (_viewModel.IsBusy) return;

        Button botonRef = (Button)sender;

        Dispatcher.DispatchAsync(async () =>
        {
            int cantidadABorrar;
            ICommand commandEjecutar;
            string itemsNombre;
            bool calculaPrevio;

            // The parameter is compared with the view model's option strings, and any value other
            // than the first two falls through to the orphan-movement case.
            if ((string)botonRef.CommandParameter == _viewModel.opBorrarHogaresBorradosVencidos)
            {
                // calculaPrevio is true when the label still equals LabelCalcula; an empty set
                // then gets an added hint to run the calculation first.
                calculaPrevio = _viewModel.LabelHogaresBorradosVencidos == _viewModel.LabelCalcula;
                cantidadABorrar = _viewModel.HogaresBorradosVencidos.Count;
                commandEjecutar = _viewModel.BorrarHogaresBorradosVencidosCommand;
                itemsNombre = "grupos";
            }
            else if ((string)botonRef.CommandParameter == _viewModel.opBorrarUsuariosVencidos)
            {
                calculaPrevio = _viewModel.LabelUsuariosVencidos == _viewModel.LabelCalcula;
                cantidadABorrar = _viewModel.UsuariosVencidos.Count;
                commandEjecutar = _viewModel.BorrarUsuariosVencidosCommand;
                itemsNombre = "usuarios";
            }
            else
            {
                calculaPrevio = _viewModel.LabelGastosSinHogarBorrar == _viewModel.LabelCalcula;
                cantidadABorrar = _viewModel.GastosSinHogar.Count;
                commandEjecutar = _viewModel.BorrarGastosHuerfanosCommand;
                itemsNombre = "movimientos";
            }

            // Example: with 0 items and calculaPrevio true, the alert adds the calculation hint;
            // with 5 users, the confirmation reads "Se borrarán 5 usuarios".
            if (cantidadABorrar == 0)
            {
                string msg = "No hay " + itemsNombre + " para borrar";
                if (calculaPrevio)
                {
                    msg += ". Realiza el cálculo primero con el botón de la izquierda.";
                }
                await DisplayAlert(ConstApp.AlertTituloValidacion,
                    msg, ConstApp.AlertOkCaption);
            }
            else
            {
                var resp = await DisplayAlert(ConstApp.AlertTituloConfirmacion,
                    $"Se borrarán {cantidadABorrar} {itemsNombre}. ¿Deseas continuar?.",
                    "Sí", "No");
                if (resp)
                {
                    // The command runs only after the user answers "Sí", and its parameter is
                    // null.
                    commandEjecutar.Execute(null);
                }
            }

            return;
        });
    }

    private void ActualizarVersion_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy) return;

        Button botonRef = (Button)sender;

        Dispatcher.DispatchAsync(async () =>
        {

            string plataforma = (string)botonRef.CommandParameter;

            // Example: on Android with the Android suffix parameter, the prompt starts with
            // VersionTracking.CurrentVersion; on WinUI with that same parameter it starts empty.
            string versionAMostrar = (DeviceInfo.Platform == DevicePlatform.WinUI && plataforma == ConstCosmos.Parametro_VersionSufijoUwp)
                                    || (DeviceInfo.Platform == DevicePlatform.Android && plataforma == ConstCosmos.Parametro_VersionSufijoAndroid)
                                     ? VersionTracking.CurrentVersion : "";

            var result = await DisplayPromptAsync("Actualizar versión", "Ingresa el nombre actual de la versión UWP",
                        ConstApp.AlertOkCaption, ConstApp.AlertCancelarCaption, null, -1, Keyboard.Chat, versionAMostrar);

            // A null result means the prompt was cancelled, so nothing happens.
            if (result != null)
            {
                if (string.IsNullOrWhiteSpace(result))
                {
                    await DisplayAlert(ConstApp.AlertTituloValidacion,
                        "Ingresa una versión válida", ConstApp.AlertOkCaption);
                }
                else
                {
                    // Plataforma carries the button's parameter, not the device platform.
                    _viewModel.CambiarVersionCommand.Execute(new CambiarVersionParametros { Plataforma = plataforma, Valor = result });
                }
            }

        });
    }

    private void Logs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first selected item is copied, and an empty selection does nothing.
        if (e.CurrentSelection.Count > 0)
        {
            string? logSel = (string?)e.CurrentSelection[0];
            Dispatcher.DispatchAsync(async () =>
            {
                await Clipboard.Default.SetTextAsync(logSel);
            });
        }
    }

}
