/*
 * Code-behind for the home page: it creates the view model, wires its events and turns each button
 * tap into either a page push or a view-model command. Every tap handler returns early while the
 * view model is busy, and UI work is queued through the Dispatcher. When sign-out completes, the
 * page replaces itself in the navigation stack with a new MainPage that carries the user's email.
 * The rename prompt keeps reopening with an error message until the trimmed input is valid,
 * unchanged or cancelled.
 */
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Pages;

public partial class InicioPage : ContentPage
{
    private readonly InicioViewModel _viewModel;
    public InicioPage()
	{
		InitializeComponent();

        _viewModel = new InicioViewModel();
        // Completion of general operations is routed to the application-wide handler on App rather
        // than handled on this page.
        _viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;
        _viewModel.CerrarSesionCompletado += Handle_CerrarSesionCompletado;

        BindingContext = _viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Runs on every appearance, including when returning from a pushed page, so notifications
        // are refreshed after each visit elsewhere.
        _viewModel.RefrescarNotificacionesCommand.Execute(false);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the hardware back press, so the user cannot leave the home page
        // that way.
        return true;
    }

    private void Handle_CerrarSesionCompletado(object sender, string email)
    {
        // The new MainPage is inserted beneath this page first, so the pop that follows reveals it
        // and removes this page.
        Dispatcher.DispatchAsync(async () => {
            // Marcando la página como "raiz", al hacerlo en el código
            // el "back button" no se despliega, usando un valor "por defecto"
            Navigation.InsertPageBefore(new MainPage(false, true, email), // Restaurando el email correspondiente
                this);
            await Navigation.PopAsync();
        });

    }

    private void CerrarSesion_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        Dispatcher.DispatchAsync(async () => {
            if (await DisplayAlert(ConstApp.AlertTituloConfirmacion,
                "¿Deseas cerrar sesión en este dispositivo?",
                "Sí", "No"))
            {
                // The sign-out command runs only after the user confirms with "Sí".
                _viewModel.CerrarSesionCommand.Execute(null);
            }
        });
    }
    private void Administrador_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        Dispatcher.DispatchAsync(async () => {
            await Navigation.PushAsync(new AdministradorPage());
        });
    }
    private void Acerca_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        List<string> parrafos = ConstApp.ParrafosAcercaDe;
        Dispatcher.DispatchAsync(async () => {
            await Navigation.PushAsync(new ParrafosPage(ConstApp.NombreApp,
                ConstApp.NombreBotonTerminosUso, parrafos));
        });
    }
    private void ButtonIrToHogares_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        Dispatcher.DispatchAsync(async () => {
            await Navigation.PushAsync(new ListaHogaresPage());
        });

    }
    private void ButtonNotificaciones_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        Dispatcher.DispatchAsync(async () => {
            NotificacionesPage notificacionesPage = new ();
            await Navigation.PushAsync(notificacionesPage);
        });
    }

    private void IngresarNombreUsuarioCambiar(string msgError = "")
    {
        Dispatcher.DispatchAsync(async () =>
        {
            // Any error text from a previous failed attempt is appended to the prompt message.
            msgError = Utils.StdPromptTextError(msgError);

            string title = "Cambia tu nombre";
            string message = "Ingresa tu nombre principal para la App. Tu nombre en los grupos ya creados no se cambiará, podrás hacerlo para cada grupo de forma independiente." + msgError;
            string accept = ConstApp.AlertOkCaption;
            string cancel = ConstApp.AlertCancelarCaption;
            string nombre = App.UsuarioAutenticado!.Nombre;
            // The prompt starts with the current name and is limited to MaxCaracteresNombre
            // characters.
            var nombreNvo = await DisplayPromptAsync(title, message,
                accept, cancel, null, ConstApp.MaxCaracteresNombre, Keyboard.Chat, nombre);

            // A null result means the prompt was cancelled. Input identical to the current name is
            // ignored; this comparison uses the untrimmed text.
            if (nombreNvo != null && nombreNvo != App.UsuarioAutenticado!.Nombre)
            {
                nombreNvo = nombreNvo.Trim();
                if (Utils.IsValidName(nombreNvo))
                {
                    _viewModel.CambiarNombreCommand.Execute(nombreNvo);
                }
                else
                {
                    // Reopens the same prompt with an error. Each invalid entry starts a new cycle
                    // until a valid name is entered or the user cancels.
                    IngresarNombreUsuarioCambiar("Ingresa un nombre válido");
                }
            }
        });
    }

    private void CambiarNombre_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        IngresarNombreUsuarioCambiar();
    }
}
