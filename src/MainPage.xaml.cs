/*
 * Drives the sign-in and registration screen by reacting to events raised by MainPageViewModel,
 * which the constructor creates, subscribes to and sets as the binding context. On appearing, the
 * page either runs session validation or just hides the validating indicator. The code-entry flow
 * switches frame visibility: sending a code shows the validation frame, and cancelling or
 * annulment brings back the choice between signing in and creating an account. Completion events
 * leave this screen by inserting the destination pages beneath it and then popping it. Every
 * handler for a view model event runs its work through the Dispatcher.
 */
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Pages;
using CuentasClaras.ViewModels;

namespace CuentasClaras
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Created once in the constructor; every handler reads its state and calls its commands.
        /// </summary>
        private readonly MainPageViewModel _viewModel;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="baseModoPage">Si se encuentra en modo base</param>
        /// <param name="noValidar">Si no se valida el inicio de sesión</param>
        /// <param name="emailUsuarioLlenar">Dato de email para llenar proactivamente, en caso de que tenga un equipo vinculado</param>
        public MainPage(bool baseModoPage, bool noValidar, string emailUsuarioLlenar = null)
        {
            InitializeComponent();
            _viewModel = new MainPageViewModel(baseModoPage, noValidar, emailUsuarioLlenar);

            // The general finalization event goes to a static handler on App, not to a handler on
            // this page.
            _viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;
            _viewModel.CodigoAnulado += Handle_CodigoAnulado;
            _viewModel.VersionNoVigente += Handle_VersionNoVigente;
            _viewModel.ValidarSesionCompletado += Handle_ValidarSesionCompletado;
            _viewModel.EnviarCodigoCompletado += Handle_EnviarCodigoCompletado;
            _viewModel.ValidarCodigoCompletado += Handle_ValidarCodigoCompletado;
            _viewModel.IrToModoPage += HandleIrToModoPage;

            // Both email objects are watched so that addresses are lowercased as they are typed.
            _viewModel.Usuario.PropertyChanged += Handle_UsuarioPropertyChange;
            _viewModel.UsuarioNuevo.PropertyChanged += Handle_UsuarioNuevoPropertyChange;

            BindingContext = _viewModel;
        }

        /// <summary>
        /// Se ejecuta cuando aparece la página en pantalla
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // After a failed validation, showing the page again does not retry; the retry button
            // calls RevalidarSesion_Clicked instead.
            if (!_viewModel.ValidacionFallida)
            {
                if (_viewModel.NoValidar)
                {
                    _viewModel.StackValidandoSesionVisible = false;
                }
                else
                {
                    _viewModel.ValidarSesionCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Indicar que no se puede navegar hacia atrás al presionar el botón físico
        /// o flecha de la parte superior
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the hardware or toolbar back action
            // cannot leave this screen.
            return true;
        }

        private void Handle_CodigoAnulado(object? sender, EventArgs e)
        {
            // Dispatching puts the visibility changes on the UI thread, whichever thread raised
            // the event.
            Dispatcher.Dispatch(() =>
            {
                FrameValidarCodigo.IsVisible = false;
                LabelEscogerOpcion.IsVisible = true;
                FrameIngresar.IsVisible = true;
                FrameNuevaCuenta.IsVisible = true;
            });
        }

        private void Handle_UsuarioNuevoPropertyChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                if (e.PropertyName == nameof(_viewModel.UsuarioNuevo.Email))
                {
                    if (_viewModel.UsuarioNuevo.Email.Any(char.IsUpper))
                    {
                        _viewModel.UsuarioNuevo.Email = _viewModel.UsuarioNuevo.Email.ToLower();
                    }
                }
            });
        }

        private void Handle_UsuarioPropertyChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                if (e.PropertyName == nameof(_viewModel.Usuario.Email))
                {
                    // Same lowercasing rule as for UsuarioNuevo, applied to the sign-in user's
                    // email.
                    if (_viewModel.Usuario.Email.Any(char.IsUpper))
                    {
                        _viewModel.Usuario.Email = _viewModel.Usuario.Email.ToLower();
                    }
                }
            });
        }

        private void Handle_VersionNoVigente(object? sender, EventArgs e)
        {
            Dispatcher.DispatchAsync(async () =>
            {
                bool respuesta = await DisplayAlert(ConstApp.AlertTituloConfirmacion, "Tú versión de la aplicación no coincide con la versión más actual, instala la nueva versión lo antes posible. ¿Deseas descargarla en este momento?", "Sí", "No, lo haré luego");

                // Only "Sí" opens the downloads; the other answer leaves the user on this screen.
                if (respuesta)
                {
                    _viewModel.IrToDescargasCommand.Execute(null);
                }
            });
        }

        private void Handle_ValidarSesionCompletado(object? sender, EventArgs e)
        {
            Dispatcher.DispatchAsync(async () =>
           {
               // InicioPage is inserted first, so it sits below any restored page and the back
               // action from that page leads to it.
               Navigation.InsertPageBefore(new InicioPage(), this);

               if (!string.IsNullOrWhiteSpace(_viewModel.PaginaSesion))
               {
                   // PaginaSesion holds a type name. If no type is found, only InicioPage is
                   // restored.
                   var tipo = Type.GetType(_viewModel.PaginaSesion);
                   if (tipo != null)
                   {
                       // A failure while creating or inserting the restored page is reported, and
                       // the flow still ends on InicioPage.
                       try
                       {
                           // HogarPage needs a constructor argument, so it cannot come from
                           // Activator. ListaHogaresPage goes beneath it so that back leads to the
                           // list and then to InicioPage. When HogarRedireccionar is null, no page
                           // is restored.
                           if (tipo.FullName == typeof(HogarPage).FullName)
                           {
                               if (_viewModel.HogarRedireccionar != null)
                               {
                                   Navigation.InsertPageBefore(new ListaHogaresPage(), this);
                                   Navigation.InsertPageBefore(new HogarPage(_viewModel.HogarRedireccionar), this);
                               }
                           }
                           else
                               Navigation.InsertPageBefore(Activator.CreateInstance(tipo) as Page, this);
                       }
                       catch (Exception ex)
                       {
                           await DisplayAlert(ConstApp.AlertTituloErrGeneral, "No fue posible reestablecer última pantalla visitada: " + ex.Message, ConstApp.AlertOkCaption);
                       }
                   }
               }

               // Popping this page shows the topmost page inserted beneath it, and MainPage leaves
               // the stack.
               await Navigation.PopAsync();
           });
        }

        private void Handle_EnviarCodigoCompletado(object? sender, EventArgs e)
        {
            Dispatcher.Dispatch(() =>
            {
                // Clears any earlier code so the new one is typed from scratch.
                _viewModel.CodigoActivacionDigitado = null;
                // The button label follows whether the code is for signing in or for registering.
                BotonValidarCodigo.Text = _viewModel.CodigoEsParaIniciarSesion ? "Inicia sesión" : "Regístrate";

                FrameIngresar.IsVisible = false;
                FrameNuevaCuenta.IsVisible = false;
                FrameValidarCodigo.IsVisible = true;
                LabelEscogerOpcion.IsVisible = false;
            });
        }

        private void Handle_ValidarCodigoCompletado(object? sender, EventArgs e)
        {
            Dispatcher.DispatchAsync(async () =>
            {
                // Same insert-then-pop pattern, with InicioPage as the only destination.
                Navigation.InsertPageBefore(new InicioPage(), this);
                await Navigation.PopAsync();
            });
        }

        private void HandleIrToModoPage(object sender, string idUsuario)
        {
            Dispatcher.DispatchAsync(async () =>
            {
                // The user id carried by the event is passed on to ModoPage.
                Navigation.InsertPageBefore(new ModoPage(idUsuario), this);
                await Navigation.PopAsync();
            });
        }

        private void RevalidarSesion_Clicked(object sender, EventArgs e)
        {
            // The IsBusy guard, repeated in each click handler, blocks new actions while a command
            // is running.
            if (_viewModel.IsBusy)
                return;

            // Hides the retry button and resets the status text before running the same command
            // that OnAppearing uses.
            _viewModel.BotonValidarNuevamenteVisible = false;
            _viewModel.TextValidandoSesion = _viewModel.TextValidandoSesionValidando;
            _viewModel.ValidarSesionCommand.Execute(null);
        }

        private void IrInicioSesion_Clicked(object sender, EventArgs e)
        {
            if (_viewModel.IsBusy)
                return;

            _viewModel.AccionesValidacionNoValidada();
        }

        private void Cancelar_Clicked(object sender, EventArgs e)
        {
            if (_viewModel.IsBusy)
                return;

            Dispatcher.DispatchAsync(async () =>
           {
               string proceso = _viewModel.CodigoEsParaIniciarSesion ? "el inicio de sesión" : "el registro en la App";
               var continuar = await DisplayAlert(ConstApp.AlertTituloConfirmacion, $"¿Deseas cancelar {proceso}?, se generará un nuevo código si deseas realizar el proceso posteriormente.", "Sí", "No");
               // On confirmation, restores the same layout as Handle_CodigoAnulado; view model
               // state such as the typed code is not changed here.
               if (continuar)
               {
                   FrameValidarCodigo.IsVisible = false;
                   LabelEscogerOpcion.IsVisible = true;
                   FrameIngresar.IsVisible = true;
                   FrameNuevaCuenta.IsVisible = true;
               }
           });
        }

        private void Terminos_Clicked(object sender, EventArgs e)
        {
            if (_viewModel.IsBusy)
                return;

            var parrafos = ConstApp.ParrafosAcercaDe;

            Dispatcher.DispatchAsync(async () =>
            {
                // Pushing keeps MainPage on the stack, so going back returns to this screen.
                await Navigation.PushAsync(new ParrafosPage(ConstApp.NombreApp, ConstApp.NombreBotonTerminosUso, parrafos));
            });
        }

        private void Entry_Focused(object sender, FocusEventArgs e)
        {
            // The cast assumes this handler is attached only to Entry controls.
            Entry entry = (Entry)sender;
            if (!string.IsNullOrWhiteSpace(entry.Text))
            {
                // Selecting the whole text lets typing replace it; empty or whitespace text is
                // left as it is.
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text.Length;
            }
        }
    }
}
