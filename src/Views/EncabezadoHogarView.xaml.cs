/*
 * Code-behind for the group header, which turns button clicks into changes on the HogarViewModel
 * found in BindingContext. Each handler returns early while the view model is busy. Alerts and
 * navigation are queued on the Dispatcher and not awaited, so a handler returns before the user
 * answers. Adding a movement is checked in order: historic or read-only group, fewer than two
 * members, movement limit; only then is the detail page opened.
 */
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Pages;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Views;

public partial class EncabezadoHogarView : ContentView
{
    /// <summary>
    /// Set only by the BindingContextChanged handler; every click handler dereferences it without a
    /// null check.
    /// </summary>
    HogarViewModel _viewModel;
    /// <summary>
    /// Captured once at construction, so all dialogs show on whatever MainPage was current then.
    /// </summary>
    readonly Page PageAux = Application.Current.MainPage;

    public EncabezadoHogarView()
    {
        InitializeComponent();

        BindingContextChanged += EncabezadoHogarView_BindingContextChanged;
    }

    private void EncabezadoHogarView_BindingContextChanged(object sender, EventArgs e)
    {
        // The "as" cast yields null for any context that is not a HogarViewModel.
        _viewModel = (BindingContext as HogarViewModel);
    }

    private void CambioBalanceMovimientos_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy) return;

        _viewModel.VistaEnMovimientos = !_viewModel.VistaEnMovimientos;
    }

    private void CrearHogarBalanceActual_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy) return;

        // The command runs only when the user picks "Sí"; any other answer does nothing.
        Dispatcher.DispatchAsync(async () =>
        {            
           if (await PageAux.DisplayAlert(ConstApp.AlertTituloConfirmacion, $"Se creará un nuevo grupo con el balance actual. El grupo existente se marcará como histórico. ¿Deseas continuar?", "Sí", "No"))
                _viewModel.CrearHogarBalanceCommand.Execute(null);
        });
    }

    private void LimpiarBusqueda_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy) return;

        _viewModel.TextMovimientoBuscar = "";
    }
    private void NuevoGasto_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy) return;

        _viewModel.MenuVisible = false;

        bool esSoloLectura = Utils.UsuarioEsSoloLecturaDeHogar(App.UsuarioAutenticado,_viewModel.Hogar);

        // Read-only is tested first for the message, so a group that is both read-only and
        // historic reports read-only.
        if (_viewModel.Hogar.Historico || esSoloLectura)
        {
            string motivo = esSoloLectura? "estás en modo de sólo lectura en este grupo, esto fue configurado por el propietario del grupo" : "está marcado como histórico";
            Dispatcher.DispatchAsync(() => PageAux.DisplayAlert(ConstApp.AlertTituloInfo, $"No puedes agregar movimientos a este grupo, {motivo}.", ConstApp.AlertOkCaption));

            return;
        }

        // Movements need at least two members; the user may instead add one through the parent
        // HogarPage, inviting by email or adding by name.
        if (_viewModel.Hogar.IdsUsuarios.Count < 2)
        {
            Dispatcher.DispatchAsync(async () =>
            {
                if (await PageAux.DisplayAlert(ConstApp.AlertTituloConfirmacion, $"No puedes agregar movimientos a este grupo, se requieren mínimo 2 integrantes en éste. ¿Deseas agregar un integrante ahora mismo?", "Sí", "No, lo haré después"))
                {
                    var parentPage = (Parent as HogarPage);

                    string invitar = "Invitar a alguien a unirse";
                    string agregar = "Agregar directamente";

                    string respuesta = await PageAux.DisplayActionSheet("¿Que tipo de integrante\ndeseas agregar?", ConstApp.AlertCancelarCaption, null, invitar, agregar);

                    // DisplayActionSheet returns null when the sheet is dismissed, which is
                    // treated like Cancel.
                    if(!(respuesta == ConstApp.AlertCancelarCaption || respuesta==null))
                    {
                        if(respuesta == invitar)
                        {
                            parentPage.IngresarEmailNuevoIntegrante("");
                        }
                        else if (respuesta == agregar)
                        {                         
                            parentPage.IngresarNombreIntegrante("");
                        }
                    }                        
                }
            });

            return;
        }

        // A group at the limit cannot take more; the message points to creating a new group from
        // the current balance.
        if (_viewModel.Gastos.Count >= ConstApp.MaximoMovimientosPorHogar)
        {
            Dispatcher.DispatchAsync(() => PageAux.DisplayAlert(ConstApp.AlertTituloValidacion, $"Este grupo ha llegado al máximo de movimientos permitidos ({ConstApp.MaximoMovimientosPorHogar}), crea un nuevo grupo con el balance actual para seguir llevando tus cuentas.", ConstApp.AlertOkCaption));

            return;
        }

        var gastoCrear = new Gasto();

        // Passes the descriptions of the group's other movements, leaving out the initial-balance
        // entry, to the new empty Gasto's detail page.
        Dispatcher.DispatchAsync(()=> Navigation.PushAsync(new DetalleGastoPage(App.UsuarioAutenticado.Id, _viewModel.Hogar, gastoCrear, nuevo: true, nombresOtrosGastosHogar:
            _viewModel.Gastos.Select(x=>x.Descripcion).Where(y=>!new string[] { ConstApp.NombreMovimientoBalanceInicial }.Contains(y)).ToList() 
             ),true));     
    }
}
