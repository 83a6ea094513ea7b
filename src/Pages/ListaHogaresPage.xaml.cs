/*
 * Code-behind for a page that shows one of three household lists (active, historic or deleted) at
 * a time. It does this by toggling list visibility and reassigning the tab-button style resources.
 * The constructor builds the view model, hooks its events, selects the active tab and binds the
 * view model. Every time the page appears it returns to the active tab, refreshes the data and
 * clears each list's selection. The new and manual-refresh actions do nothing while the view model
 * is busy.
 */
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.ViewModels;
using CuentasClaras.Views;

namespace CuentasClaras.Pages;

public partial class ListaHogaresPage : ContentPage
{
    private readonly ListaHogaresViewModel _viewModel;

    public ListaHogaresPage()
    {
        InitializeComponent();

        _viewModel = new ListaHogaresViewModel();

        //Se subscribe a un evento de la ViewModel
        _viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;

        // When a restore finishes, the handler dispatches to the UI thread and switches back to
        // the active tab.
        _viewModel.RestaurarHogarCompletado += Handle_RestaurarHogarCompletado;

        ActivarActivos();

        BindingContext = _viewModel;        
    }

    private void LimpiarCollectionView(string nombreCv)
    {        
        // Assumes the named element is a ListaHogaresView holding a CollectionView named
        // ListGenerica; otherwise the cast fails.
        var cv = (CollectionView)((ListaHogaresView)FindByName(nombreCv)).FindByName("ListGenerica");
        // Clearing the selection lets the same item be tapped again after returning to this page.
        cv.SelectedItem = null;
        cv.Focus();        
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        ActivarActivos();

        // Passes false here, while the user-triggered refresh passes true.
        _viewModel.RefrescarListaCommand.Execute(false);

        LimpiarCollectionView("ListaHogaresActivos");
        LimpiarCollectionView("ListaHogaresHistoricos");
        LimpiarCollectionView("ListaHogaresBorrados");
    }
    
    private void Handle_RestaurarHogarCompletado(object sender, EventArgs e)
    {
        Dispatcher.Dispatch(() => { ActivarActivos(); });
    }

    private void Nuevo_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        // A new household starts with BeneficiosRep set to true before the detail page opens.
        var hogarCrear = new Models.Hogar() { BeneficiosRep = true };
        
        Dispatcher.DispatchAsync(async () => { await Navigation.PushAsync(new DetalleHogarPage(true, hogarCrear, null)); });        
    }
    
    private void ActivarActivos()
    {
        // Reassigning these keys swaps the styles the tab buttons use, highlighting only the
        // active tab.
        Resources["estiloBotonActivos"] = Resources["estiloBotonLinkResaltado"];
        Resources["estiloBotonHistoricos"] = Resources["estiloBotonLinkSinResaltar"];
        Resources["estiloBotonBorrados"] = Resources["estiloBotonLinkSinResaltar"];

        ListaHogaresActivos.IsVisible = true;
        ListaHogaresHistoricos.IsVisible = false;
        ListaHogaresBorrados.IsVisible = false;
    }

    private void Activos_Clicked(object sender, EventArgs e)
    {
        ActivarActivos();
    }

    private void Historicos_Clicked(object sender, EventArgs e)
    {
        Resources["estiloBotonActivos"] = Resources["estiloBotonLinkSinResaltar"];
        Resources["estiloBotonHistoricos"] = Resources["estiloBotonLinkResaltado"];
        Resources["estiloBotonBorrados"] = Resources["estiloBotonLinkSinResaltar"];

        ListaHogaresActivos.IsVisible = false;
        ListaHogaresHistoricos.IsVisible = true;
        ListaHogaresBorrados.IsVisible = false;
    }

    private void Borrados_Clicked(object sender, EventArgs e)
    {
        Resources["estiloBotonActivos"] = Resources["estiloBotonLinkSinResaltar"];
        Resources["estiloBotonHistoricos"] = Resources["estiloBotonLinkSinResaltar"];
        Resources["estiloBotonBorrados"] = Resources["estiloBotonLinkResaltado"];

        ListaHogaresActivos.IsVisible = false;
        ListaHogaresHistoricos.IsVisible = false;
        ListaHogaresBorrados.IsVisible = true;
    }

    private void RefrescarByUsuario_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
            return;

        Dispatcher.Dispatch(() => { _viewModel.RefrescarListaCommand.Execute(true); });
    }
}
