/*
 * Binds the page to a ModoViewModel built for the authenticated user id, and reloads its list each
 * time the page appears. Closing the view-model or tapping Iniciar pushes a new MainPage. Choosing
 * a Hogar opens DetalleGastoPage with a fresh Gasto, unless that Hogar has reached the offline
 * movement limit. Both user handlers do nothing while the view-model is busy.
 */
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Pages;

public partial class ModoPage : ContentPage
{
    readonly ModoViewModel _viewModel;

    public ModoPage(string idUsuarioAutenticado)
    {
        InitializeComponent();

        _viewModel = new ModoViewModel(idUsuarioAutenticado);

        // The general-finish event goes to a shared App handler, while closing is handled on this
        // page, where its Navigation is available.
        _viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;
        _viewModel.OperacionCerrarCompletado += Handle_OperacionCerrarCompletado;

        BindingContext = _viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // This runs on every appearance, so returning from a pushed page reloads the list.
        _viewModel.RefrescarListaCommand.Execute(false);
    }


    #region EVENTOS DE LA CLASE VIEWMODEL

    private void Handle_OperacionCerrarCompletado(object sender, EventArgs e)
        => Dispatcher.DispatchAsync(async () =>
        {
            await Navigation.PushAsync(new MainPage(false, false));
        });

    #endregion



    private void Iniciar_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        Dispatcher.DispatchAsync(async () =>
        {
            await Navigation.PushAsync(new MainPage(false, false));
        });
    }

    private void Hogares_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        // Clearing the selection raises this event with an empty CurrentSelection, and returning
        // here avoids indexing element 0.
        if (e.CurrentSelection.Count==0)
            return;

        Hogar hogarLoc = (Hogar)e.CurrentSelection[0];

        // The comparison is inclusive. With a limit of 5, a Hogar holding 5 movements shows the
        // alert instead of opening a new Gasto.
        if (hogarLoc.NumGastos>= ConstApp.MaximoMovimientosOffline)
        {
            Dispatcher.DispatchAsync(async () =>
            {
                await DisplayAlert(ConstApp.AlertTituloValidacion, $"Puedes agregar máximo { ConstApp.MaximoMovimientosOffline } movimientos sin conexión por grupo, conéctate e ingresa al grupo para sincronizar los movimientos.", ConstApp.AlertOkCaption);
            });
        }
        else
        {
            Gasto gastoCrear = new Gasto();

            Dispatcher.DispatchAsync(async () =>
            {
                await Navigation.PushAsync(new DetalleGastoPage(_viewModel.IdUsuarioAutenticado, hogarLoc, gastoCrear, true, true));
            });
        }
    }
}
