/*
 * Shows one household group's movements and balance, bound to a HogarViewModel built from the
 * Hogar passed in. The constructor subscribes to view-model events, and their handlers react on
 * the UI thread: they show alerts, toggle menu buttons, pop back, or swap this page for a fresh
 * HogarPage. Search is debounced: every change to the search text cancels the pending filter and
 * schedules a new one 800 ms later. Each menu click handler returns early while the view model is
 * busy, hides the menu, then asks the user and passes the answer to a view-model command. Whether
 * the group is historic and whether the user is read-only decide which buttons show and which
 * movements open for editing.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.ModelsPages;
using CuentasClaras.ViewModels;
using CuentasClaras.Views;
using Microsoft.Maui.Graphics;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace CuentasClaras.Pages;

public partial class HogarPage : ContentPage
{
    /// <summary>
    /// The page never points this view model at another group; when the group must change or
    /// reload, the handlers below push a new page instead.
    /// </summary>
    private readonly HogarViewModel _viewModel;
    /// <summary>
    /// Holds the debounce delay for the current search; a new source replaces it on each change of
    /// the search text.
    /// </summary>
    private CancellationTokenSource _cts = new();

    public HogarPage(Hogar hogar)
    {
        InitializeComponent();

        _viewModel = new HogarViewModel(hogar);

        _viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;
        _viewModel.CambioPrevioEnBdHogar += Handle_CambioPrevioEnBdHogar;
        _viewModel.HogarEliminadoEnBdOrMarcadoHistorico += Handle_HogarEliminadoEnBdOrMarcadoHistorico;
        _viewModel.RefrescarListaCompletado += Handle_RefrescarListaCompletado;
        _viewModel.RefrescarListaNoLogrado += Handle_RefrescarListaNoLogrado;
        _viewModel.NuevoHogarConBalanceActualCreado += Handle_NuevoHogarConBalanceActualCreado;
        _viewModel.UsuarioAutenticadoRemovidoDeSoloLectura += Handle_UsuarioAutenticadoRemovidoDeSoloLectura;
        _viewModel.PropertyChanged += Handle_PropertyChanged;

        MyEncabezadoHogarView.Parent = this;
        this.BindingContext = _viewModel;
    }

    /// <summary>
    /// With resetearVisible true, all four menu buttons are first made visible, so buttons hidden
    /// earlier come back once the user regains write access. Then a historic group hides add and
    /// invite, and a read-only user also loses duplicate and more options. For example, a historic
    /// group viewed by a writer keeps only duplicate and more options. A name that FindByName does
    /// not find is skipped.
    /// </summary>
    private void RefrescarBotonesMenu(bool resetearVisible)
    {
        if (resetearVisible)
        {
            List<string> botonesMenu = new List<string> { nameof(BotonAgregarIntegrante), nameof(BotonInvitarAlguien), nameof(BotonDuplicarGrupo), nameof(BotonMasOpciones) };

            foreach (var btn in botonesMenu)
            {
                var button = this.FindByName(btn) as Button;

                if (button != null)
                    button.IsVisible = true;
            }
        }

        bool esUsuarioSoloLecturaHogar = Utils.UsuarioEsSoloLecturaDeHogar(App.UsuarioAutenticado, _viewModel.Hogar);

        if (_viewModel.Hogar.Historico || esUsuarioSoloLecturaHogar)
        {
            var botonesMenu = new List<string> { nameof(BotonAgregarIntegrante), nameof(BotonInvitarAlguien) };

            if (esUsuarioSoloLecturaHogar)
            {
                botonesMenu.AddRange(new List<string> { nameof(BotonDuplicarGrupo), nameof(BotonMasOpciones) });
            }

            foreach (var btn in botonesMenu)
            {
                var button = this.FindByName(btn) as Button;

                if (button != null)
                    button.IsVisible = false;
            }
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Runs on every appearance, including the return from the detail page. The menu is
        // refreshed without a reset, so buttons hidden before stay hidden.
        _viewModel.RefrescarListaCommand.Execute(false);
        RefrescarBotonesMenu(false);

        // Clearing the selection lets the user tap the same movement again after returning, which
        // would otherwise raise no SelectionChanged.
        CollectionGastos.SelectedItem = null;
        CollectionGastos.Focus();  //Obvia los errores con índice de fila arriba de 0 cuando se lanza la página de detalle desde el menú push, ya que ahí se usa el método Focus();
    }

    /// <summary>
    /// Builds the header texts from the counts. With an empty search and 3 of 10 movements still
    /// shown, it gives "10 Movimientos:". With a search matching 3 of 10 it gives "3 movimientos
    /// encontrados (10 en total):". With 10 of 10 shown it gives "10 movimientos:", and with no
    /// movements at all it gives "Movimientos:".
    /// </summary>
    private void CambiarTexts()
    {
        if (_viewModel.VistaEnMovimientos)
        {
            _viewModel.TextCambioBalanceMovimientos = "Ver el balance";

            if (string.IsNullOrWhiteSpace(_viewModel.TextMovimientoBuscar) && _viewModel.GastosMostrar.Count != _viewModel.Gastos.Count)
                _viewModel.TextMovimientosBalance = $"{_viewModel.Gastos.Count} Movimientos:";
            else
            {
                string frmtN = _viewModel.Gastos.Count > 0 ? $"{_viewModel.GastosMostrar.Count} movimiento{(_viewModel.GastosMostrar.Count == 1 ? "" : "s")}" : "Movimientos";
                _viewModel.TextMovimientosBalance = $"{frmtN}{(_viewModel.Gastos.Count <= _viewModel.GastosMostrar.Count ? ":" : $" encontrados ({_viewModel.Gastos.Count} en total):")}";
            }
        }
        else
        {
            _viewModel.TextCambioBalanceMovimientos = "Ver movimientos";
            _viewModel.TextMovimientosBalance = "Balance:";
        }
    }

    private void Handle_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(_viewModel.TextMovimientoBuscar))
        {
            // The searching text doubles as a marker. The shown list is emptied only on the first
            // change of a typing burst, while the label does not yet read this text.
            string TEXTO_BUSCANDO = "Buscando movimientos...";

            _viewModel.VistaEnMovimientos = true;

            if (_viewModel.TextMovimientosBalance != TEXTO_BUSCANDO)
                _viewModel.GastosMostrar = new System.Collections.ObjectModel.ObservableCollection<GastoMostrar>();

            // Assigned after the two assignments above. If their setters raise PropertyChanged,
            // CambiarTexts runs first and this text then replaces its result.
            _viewModel.TextMovimientosBalance = TEXTO_BUSCANDO;

            // Cancelar la tarea anterior si existe
            _cts?.Cancel();
            // Cancelling the previous source before creating a new one means only the last text
            // typed within 800 ms gets filtered. Typing "ca" then "cas" quickly filters just
            // "cas".
            _cts = new CancellationTokenSource();

            // Esperar brevemente por si el usuario sigue escribiendo
            Task.Delay(800, _cts.Token).ContinueWith(t =>  
            {
                // A cancelled delay still runs this continuation with a cancelled task, so the
                // check skips the stale filter. The scheduler is captured on the context that
                // raised PropertyChanged, so the collection is replaced there.
                if (!t.IsCanceled)
                {
                    _viewModel.GastosMostrar = Utils.GetGastosMostrar(_viewModel.Gastos, _viewModel.TextMovimientoBuscar);
                    CambiarTexts();
                }
            },
            TaskScheduler.FromCurrentSynchronizationContext());
        }
        else if (e.PropertyName == nameof(_viewModel.VistaEnMovimientos) ||
                 e.PropertyName == nameof(_viewModel.GastosMostrar) ||
                 e.PropertyName == nameof(_viewModel.Gastos))
        {
            // Keeps the header texts in step whenever the view switches or either list is
            // replaced.
            CambiarTexts();
        }
    }

    private async void Handle_HogarEliminadoEnBdOrMarcadoHistorico(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    /// <summary>
    /// Places a new page built from the current Hogar under this one and then pops this one. The
    /// stack depth stays the same and the user lands on a reloaded page.
    /// </summary>
    private void Handle_CambioPrevioEnBdHogar(object sender, EventArgs e)
    {
        Dispatcher.DispatchAsync(async () =>
        {
            Navigation.InsertPageBefore(new HogarPage(_viewModel.Hogar), this);
            await Navigation.PopAsync();
        });
    }

    /// <summary>
    /// The alert is awaited before popping, so the user sees why the page closes.
    /// </summary>
    private void Handle_RefrescarListaNoLogrado(object sender, EventArgs e)
    {
        Dispatcher.DispatchAsync(async () =>
        {
            await DisplayAlert(ConstApp.AlertTituloValidacion, "No puedes consultar el grupo", ConstApp.AlertOkCaption);
            await Navigation.PopAsync();
        });
    }

    /// <summary>
    /// Shows the limit banner when the count reaches the alert threshold and the group is not
    /// historic. Once the count also reaches the maximum, the wording switches from "approaching"
    /// to "reached". The labels are looked up by name inside the header view, and the casts do not
    /// check for a missing name.
    /// </summary>
    private void Handle_RefrescarListaCompletado(object sender, EventArgs e)
    {
        Dispatcher.Dispatch(() =>
        {
            EncabezadoHogarView view = (EncabezadoHogarView)this.FindByName("MyEncabezadoHogarView");
            StackLayout layoutAlerta = (StackLayout)view.FindByName("StackAlertaMovimientos");

            //En éste contexto GastosMostrar es lo mismo que Gastos:
            if (_viewModel.Gastos.Count >= ConstApp.NumMovimientosAlerta && !_viewModel.Hogar.Historico)
            {
                layoutAlerta.IsVisible = true;
                bool excedeMaximo = _viewModel.Gastos.Count >= ConstApp.MaximoMovimientosPorHogar;

                Label labelAlerta = (Label)view.FindByName("TextAlertaMovimientos");
                labelAlerta.Text = $"{(excedeMaximo ? "Has llegado" : "Estás llegando")} al límite de movimientos permitidos por grupo ({ConstApp.MaximoMovimientosPorHogar}), {(excedeMaximo ? "crea" : "puedes crear")} un nuevo grupo con el balance actual para seguir llevando tus cuentas:";
            }
            else
            {
                layoutAlerta.IsVisible = false;
            }
        });
    }

    /// <summary>
    /// Same replacement pattern as a reload, but with the newly created group, so going back skips
    /// the old group's page.
    /// </summary>
    private void Handle_NuevoHogarConBalanceActualCreado(object sender, Hogar hogar)
    {
        Dispatcher.DispatchAsync(async () =>
        {
            Navigation.InsertPageBefore(new HogarPage(hogar), this);
            await Navigation.PopAsync();
        });
    }

    private void Handle_UsuarioAutenticadoRemovidoDeSoloLectura(object sender, EventArgs e)
    {
        // Passes true because buttons hidden while the user was read-only must be shown again
        // before the rules are reapplied.
        Dispatcher.DispatchAsync(() => RefrescarBotonesMenu(true));
    }

    private void Gastos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        // Setting SelectedItem to null elsewhere raises this event again with an empty selection,
        // which ends here.
        if (e.CurrentSelection.Count == 0)
            return;

        bool esUsuarioSoloLecturaHogar = Utils.UsuarioEsSoloLecturaDeHogar(App.UsuarioAutenticado, _viewModel.Hogar);

        //Movimientos que se pueden editar:
        if (!_viewModel.Hogar.Historico && !esUsuarioSoloLecturaHogar)
        {
            Dispatcher.DispatchAsync(async () =>
            {
                GastoMostrar aux = e.CurrentSelection[0] as GastoMostrar;
                // The id of the shown row is matched back to its Gasto in the full list, so edits
                // work on the stored movement and not on the display copy.
                Gasto gasto = _viewModel.Gastos.Find(x => x.Id == aux.IdGasto);

                if (gasto.Pagos.Any(x => x.IdUsuario == App.UsuarioAutenticado.Id))
                {
                    if (gasto.Descripcion.Equals(ConstApp.NombreMovimientoBalanceInicial, StringComparison.OrdinalIgnoreCase))
                    {
                        await DisplayAlert(ConstApp.AlertTituloValidacion, "No puedes editar este movimiento, fue creado por el sistema.", ConstApp.AlertOkCaption);
                    }
                    else
                    {
                        await Navigation.PushAsync(new DetalleGastoPage(App.UsuarioAutenticado.Id, _viewModel.Hogar, gasto, false));
                    }
                }
                else
                {
                    await DisplayAlert(ConstApp.AlertTituloValidacion, "No puedes editar este movimiento, cuando fue creado no hacías parte de este grupo.", ConstApp.AlertOkCaption);
                }
            });
        }
        //Modo sólo lectura:
        else if (esUsuarioSoloLecturaHogar)
        {
            Dispatcher.DispatchAsync(async () =>
                 await DisplayAlert(ConstApp.AlertTituloInfo, "No puedes editar este movimiento, estás en modo de sólo lectura en este grupo, esto fue configurado por el propietario del grupo.", ConstApp.AlertOkCaption));
            (sender as CollectionView).SelectedItem = null;
        }
        else
            (sender as CollectionView).SelectedItem = null;
    }

    /// <summary>
    /// The count includes every id in the group. When it reaches the maximum, the alert is
    /// dispatched and false is returned at once, before the alert appears.
    /// </summary>
    private bool ValidarMaximoIntegrantes()
    {
        if (_viewModel.Hogar.IdsUsuarios.Count >= ConstApp.MaximoUsuariosPorHogar)
        {
            Dispatcher.DispatchAsync(async () =>
                await DisplayAlert(ConstApp.AlertTituloValidacion, $"Un grupo puede tener máximo {ConstApp.MaximoUsuariosPorHogar} integrantes", ConstApp.AlertOkCaption));

            return false;
        }

        return true;
    }

    /// <summary>
    /// A null result means Cancel was pressed. Otherwise the address is lower-cased and trimmed
    /// before validation. An invalid address opens the prompt again with an error line added, so
    /// the user can retry until the address is valid or they cancel. Input is capped at 100
    /// characters.
    /// </summary>
    public void IngresarEmailNuevoIntegrante(string msgError = "")
    {
        Dispatcher.DispatchAsync(async () =>
        {
            msgError = Utils.StdPromptTextError(msgError);

            string email = await DisplayPromptAsync("¿A quién deseas invitar a este grupo?", "Ingresa el e-mail de la persona que deseas invitar. Si ya está registrada en la App podrá aceptar tu invitación directamente, de lo contrario se le enviará una invitación para instalar la App y registrarse." + msgError, ConstApp.AlertOkCaption, ConstApp.AlertCancelarCaption, null, 100, Keyboard.Email);

            if (email != null) //Significa que NO pulso: CANCELAR
            {
                email = email.ToLower().Trim();
                if (Utils.IsValidEmail(email))
                {
                    _viewModel.EnviarSolicitudCommand.Execute(email);
                }
                else
                    IngresarEmailNuevoIntegrante("Ingresa un e-mail válido");
            }
        });
    }

    /// <summary>
    /// The name is trimmed, then rejected if blank or if it matches an existing member
    /// case-insensitively; for example "ana" is refused when "Ana" exists. On rejection the prompt
    /// reopens with the reason shown.
    /// </summary>
    public void IngresarNombreIntegrante(string msgError = "")
    {
        Dispatcher.DispatchAsync(async () =>
        {
            msgError = Utils.StdPromptTextError(msgError);

            string nombre = await DisplayPromptAsync("Agregar integrante no registrado", "Vas a agregar a este grupo un integrante que no podrá interactuar con la App, ingresa el nombre para identificarlo." + msgError, ConstApp.AlertOkCaption, ConstApp.AlertCancelarCaption, null, ConstApp.MaxCaracteresNombre, Keyboard.Text);

            if (nombre != null) //Significa que NO pulso: CANCELAR
            {
                nombre = nombre.Trim();
                string msgErrorNombre = "";

                if (string.IsNullOrWhiteSpace(nombre))
                    msgErrorNombre = "Ingresa un nombre válido";
                else if (_viewModel.Hogar.NombresUsuarios.Any(x => x.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
                    msgErrorNombre = $"Ya existe un integrante llamado '{nombre}' en el grupo, usa otro nombre.";

                if (string.IsNullOrEmpty(msgErrorNombre))
                {
                    _viewModel.AgregarUsuarioNoRegistradoCommand.Execute(nombre);
                }
                else
                    IngresarNombreIntegrante(msgErrorNombre);
            }
        });
    }

    /// <summary>
    /// Registered members are invited by e-mail, after the member limit check.
    /// </summary>
    private void NuevoIntegranteRegistrado_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        _viewModel.MenuVisible = false;

        if (ValidarMaximoIntegrantes())
            IngresarEmailNuevoIntegrante();
    }

    /// <summary>
    /// Unregistered members are added by name only, after the same member limit check.
    /// </summary>
    private void NuevoIntegrante_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        _viewModel.MenuVisible = false;

        if (ValidarMaximoIntegrantes())
            IngresarNombreIntegrante();
    }

    private void Duplicar_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        _viewModel.MenuVisible = false;

        Dispatcher.DispatchAsync(async () =>
        {
            // The duplicate command runs only after an explicit "Sí".
            if (await DisplayAlert(ConstApp.AlertTituloConfirmacion, "Se creará un nuevo grupo con los mismos integrantes de éste (sin movimientos). ¿Deseas continuar?", "Sí", "No"))
            {
                _viewModel.DuplicarCommand.Execute(null);
            }
        });
    }

    private void ModificarHogar_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        _viewModel.MenuVisible = false;

        Dispatcher.DispatchAsync(async () =>
        {
            // Passes false along with the current group and its movements to the detail page.
            await Navigation.PushAsync(new DetalleHogarPage(false, _viewModel.Hogar, _viewModel.Gastos));
        });
    }

    private void EmailBalance_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        _viewModel.MenuVisible = false;

        // A group with no movements cannot send a balance, so only an alert is shown.
        if (_viewModel.Gastos.Count < 1)
        {
            Dispatcher.DispatchAsync(async () =>
                   await DisplayAlert(ConstApp.AlertTituloValidacion, "No hay movimientos en el grupo", ConstApp.AlertOkCaption));
        }
        else
        {
            Dispatcher.DispatchAsync(async () =>
            {
                // On WinUI the question gets a line break inside it.
                string pregunta = DeviceInfo.Platform == DevicePlatform.WinUI ? $"¿Deseas incluir el detalle de{"\n"}todos los movimientos?" : $"¿Deseas incluir el detalle de todos los movimientos?";

                string answer = await DisplayActionSheet(pregunta, ConstApp.AlertCancelarCaption, null, "Sí", "No");

                // Both the cancel caption and null are treated as cancel, since iOS can report the
                // cancel button as null.
                if (answer != ConstApp.AlertCancelarCaption && answer != null) //Si NO se pulsa el botón de 'Cancelar', en Iphone se interpreta como 'Cancelar'
                {
                    // Any other answer than "Sí" means sending without movement details.
                    bool incluirDetalleMovimientos = (answer == "Sí"); //Si el botón pulsado es 'No', en Iphone se interpreta el null

                    _viewModel.EnviarEmailBalanceCommand.Execute(new ParamsEnviarEmailBalance() { IncluirDetalleMovimientos = incluirDetalleMovimientos });
                }
            });
        }
    }

    private void VerPropietario_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        _viewModel.MenuVisible = false;

        // The message is built before dispatch, comparing e-mails to say whether the current user
        // is the owner.
        string msj;
        if (_viewModel.DatosUsuarioPropietario != null)
        {
            msj = $"El integrante propietario de este grupo " + (_viewModel.DatosUsuarioPropietario.Email == App.UsuarioAutenticado.Email ? "eres tú" : "es") + $": {_viewModel.DatosUsuarioPropietario.Nombre} ({_viewModel.DatosUsuarioPropietario.Email})";
        }
        else
        {
            msj = "No hay un propietario definido para este grupo";
        }

        Dispatcher.DispatchAsync(async () =>
        {
            await DisplayAlert(ConstApp.AlertTituloValidacion, msj + "." + Environment.NewLine + Environment.NewLine + "El integrante propietario tiene la posibilidad de fijar en modo de 'Sólo lectura' a los demás usuarios registrados. " + ConstApp.DefSoloLectura, ConstApp.AlertOkCaption);

            //Si el actual usuario es quien creó el grupo...
            if (_viewModel.DatosUsuarioPropietario == null && _viewModel.Hogar.IdsUsuarios.FindIndex(x => x.Equals(App.UsuarioAutenticado.Id)) == 0)
            {
                if (await DisplayAlert(ConstApp.AlertTituloConfirmacion, "Puedes convertirte en el integrante propietario de este grupo, ¿deseas hacerlo en este momento?", "Sí", "No"))
                {
                    _viewModel.FijarUsuarioPropietarioCommand.Execute(null);
                }
            }

        });
    }
}
