/*
 * Code-behind for a page that creates a new household ("Hogar") or shows an existing one, turning
 * view-model events into alerts and navigation. The constructor builds the view model, subscribes
 * to its events and sets it as binding context. The view model keeps the original name,
 * description and BeneficiosRep, and these decide whether the Save toolbar item is shown and
 * whether leaving needs confirmation. The leave, mark-historic and delete menu actions ask for
 * confirmation before running view-model commands. Their completion events send the user back past
 * the page below this one.
 */
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Models;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Pages;

public partial class DetalleHogarPage
{
    /// <summary>
    /// Owns the Hogar, its original values, the member list and the commands; every handler reads
    /// its state.
    /// </summary>
    private readonly DetalleHogarViewModel _viewModel;

    public DetalleHogarPage(bool nuevo, Hogar hogar, List<Gasto> gastos = null)
    {
        InitializeComponent();
        _viewModel = new DetalleHogarViewModel(nuevo, hogar, gastos);
        _viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;
        _viewModel.HogarEliminadoEnBdOrMarcadoHistorico += Handle_HogarEliminadoEnBdOrMarcadoHistorico;
        _viewModel.CambioPrevioEnBdHogar += Handle_CambioPrevioEnBdHogar;
        _viewModel.RefrescarListaCompletado += Handle_RefrescarListaCompletado;
        _viewModel.GuardarCompletado += Handle_GuardarCompletado;
        _viewModel.FaltanDatos += Handle_FaltanDatos;
        _viewModel.BorrarCompletado += Handle_BorrarCompletado;
        _viewModel.SalirCompletado += Handle_SalirCompletado;
        _viewModel.InvertirHistoricoCompletado += Handle_InvertirHistoricoCompletado;
        // Watching the Hogar itself lets the Save button follow each edit as it happens.
        _viewModel.Hogar.PropertyChanged += Handle_HogarPropertyChanged;
        // An existing household starts unchanged, so Save is hidden until an edit; a new one keeps
        // Save because creating it needs that button.
        if (!_viewModel.Nuevo)
        {
            ToolbarItems.Remove((ToolbarItem)FindByName("ToolBarItemGuardar"));
        }
        
        BindingContext = _viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // A new household has nothing to leave or delete, and a historic one is read-only, so the
        // options menu goes; otherwise the member list is loaded, and the result arrives through
        // RefrescarListaCompletado.
        if (_viewModel.Nuevo || _viewModel.Hogar.Historico)
        {
            // nuevo o es Historico, al ver el grupo, no puede editar (salir o borrar) 
            ToolbarItems.Remove((ToolbarItem)FindByName("ToolBarItemMenuOpciones"));
        }
        else
        {
            _viewModel.RefrescarListaCommand.Execute(null);
        }
    }
    
    /// <summary>
    /// Returning true cancels the default back navigation; the dispatched block decides whether to
    /// pop, because the alert can't be awaited in this synchronous override.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Dispatcher.DispatchAsync(async () =>
        {
            if (DatosHanPermanecido())
            {
                // vuelvo a la lista de movimientos
                await Navigation.PopAsync();
            }
            else if (await DisplayAlert(Generales.ConstApp.AlertTituloConfirmacion
                         , "¿Deseas salir sin guardar cambios?"
                         , "Sí"
                         , "No"))
            {
                // Restores the originals so the Hogar object doesn't keep the discarded edits.
                _viewModel.Hogar.Nombre = _viewModel.NombreOriginal;
                _viewModel.Hogar.Descripcion = _viewModel.DescripcionOriginal;
                _viewModel.Hogar.BeneficiosRep = _viewModel.BeneficiosRepOriginal;
                await Navigation.PopAsync();
            }
        });

        return true;
    }

    private bool DatosHanPermanecido()
    {
        // Name and description are trimmed before comparing, so "Casa  " against an original
        // "Casa" counts as unchanged; BeneficiosRep is compared as is.
        return _viewModel.Hogar.Nombre.Trim() == _viewModel.NombreOriginal &&
               _viewModel.Hogar.Descripcion.Trim() == _viewModel.DescripcionOriginal &&
               _viewModel.Hogar.BeneficiosRep == _viewModel.BeneficiosRepOriginal;

    }

    private void Handle_HogarEliminadoEnBdOrMarcadoHistorico(object sender, EventArgs e)
    {
        // vuelvo a la page anterior a elegir un hogar
        Dispatcher.DispatchAsync(async () =>
        {
            // Index Count-2 is the page just under this one; removing it and popping lands two
            // levels back, e.g. [List, Hogar, Detail] becomes [List].
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            await Navigation.PopAsync();
        });
    }
    
    private void Handle_CambioPrevioEnBdHogar(object sender, EventArgs e)
    {
        // vuelvo a cargar el hogar
        Dispatcher.DispatchAsync(async () =>
        {
            // Reloads by putting a fresh page for the same Hogar and Gastos under this one and
            // popping, so the rebuilt page shows without a push animation.
            Navigation.InsertPageBefore(new DetalleHogarPage(_viewModel.Nuevo, _viewModel.Hogar, _viewModel.Gastos), this);
            await Navigation.PopAsync();
        });
    }

    private void Handle_RefrescarListaCompletado(object sender, bool noCargada)
    {
        Dispatcher.Dispatch(() =>
        {
            // When the list could not be loaded, the user is told editing isn't possible and the
            // page closes.
            if (noCargada)
            {
                Dispatcher.DispatchAsync(async () =>
                {
                    await DisplayAlert(Generales.ConstApp.AlertTituloValidacion
                        , "No puedes editar el grupo"
                        , Generales.ConstApp.AlertOkCaption);

                    // vuelvo a la page anterior
                    await Navigation.PopAsync();
                });
            }

            // Hidden whether or not loading succeeded.
            LabelListaVacia.IsVisible = false;
        });
    }

    private void Handle_FaltanDatos(object sender, EventArgs e)
    {
        Dispatcher.DispatchAsync(async () =>
        {
            // The wording depends on whether the household is being created or edited.
            var mensaje = _viewModel.Nuevo
                ? "Debes ingresar un nombre y una descripción para poder crear el nuevo grupo."
                : "El grupo debe tener un nombre y una descripción.";
            await DisplayAlert(Generales.ConstApp.AlertTituloValidacion
                , mensaje
                , Generales.ConstApp.AlertOkCaption);
        });
    }

    private void Handle_GuardarCompletado(object sender, EventArgs e)
    {
        // ingreso o cambio de datos del hogar en BD exitoso
        Dispatcher.DispatchAsync(async () =>
        {
            // After creating, this page is swapped for the HogarPage of the new household: insert
            // it below, then pop.
            if (_viewModel.Nuevo)
            {
                await DisplayAlert(Generales.ConstApp.AlertOkCaption
                    , "Se ha creado el grupo correctamente."
                    , Generales.ConstApp.AlertOkCaption);
                
                // muestro la nueva créacion del hogar
                Navigation.InsertPageBefore(new HogarPage(_viewModel.Hogar), this);
                await Navigation.PopAsync();
            }
            else
            {
                // actualizo las vars.
                _viewModel.NombreOriginal = _viewModel.Hogar.Nombre;
                // The saved values become the new baseline, so DatosHanPermanecido is true again
                // until the next edit.
                _viewModel.DescripcionOriginal = _viewModel.Hogar.Descripcion;
                _viewModel.BeneficiosRepOriginal  = _viewModel.Hogar.BeneficiosRep;
                
                // Handle_HogarPropertyChanged brings Save back on the next change.
                ToolbarItems.Remove((ToolbarItem)FindByName("ToolBarItemGuardar"));
            }
            
        });
    }

    /// <summary>
    /// Shared by delete, mark-historic and leave: each ends by returning to the household list,
    /// using the same two-level jump as above.
    /// </summary>
    private void VolverToListaHogares()
    {
        Dispatcher.DispatchAsync(async () =>
        {
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            await Navigation.PopAsync();
        });
    }

    private void Handle_BorrarCompletado(object sender, EventArgs e)
    {
        // hogar borrado en BD exitoso
        VolverToListaHogares();
    }
		
    private void Handle_InvertirHistoricoCompletado(object sender, EventArgs e)
    {
        // hogar marcado como Historico en BD exitoso
        VolverToListaHogares();
    }

    private void Handle_SalirCompletado(object sender, EventArgs e)
    {
        // me acabo de salir del hogar en la BD exitosamente
        VolverToListaHogares();
    }

    /// <summary>
    /// Runs on every Hogar property change; only existing households toggle Save, since a new one
    /// always keeps it.
    /// </summary>
    private void Handle_HogarPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Dispatcher.Dispatch(() =>
        {
            if (!_viewModel.Nuevo)
            {
                // The item is looked up by name each time so the same instance can be removed and
                // put back.
                var toolBarItemGuardar = (ToolbarItem)FindByName("ToolBarItemGuardar");

                if (DatosHanPermanecido())
                {
                    ToolbarItems.Remove(toolBarItemGuardar);
                }
                else
                {
                    // The Contains check prevents a second copy when several properties change in
                    // a row.
                    if (!ToolbarItems.Contains(toolBarItemGuardar))
                        ToolbarItems.Insert(0, toolBarItemGuardar);
                }
            }
        });
    }
    
    private void Salir_Clicked(object sender, EventArgs e)
    {
        // Taps are ignored while a command is running; the menu is closed before the async work
        // starts.
        if (_viewModel.IsBusy)
        { return; }
        
        _viewModel.MenuVisible = false;
        // Members whose Email differs from Hogar.Id are counted; a count of exactly 1 blocks
        // leaving. For example, a list with one such member shows the alert, while two go on to
        // confirmation. A new household just pops.
        Dispatcher.DispatchAsync(async () =>
        {
            // tengo que hacer quedar bien al usuario, si es el único integrante de un hogar de más de un integrante
            // no puede salirse, tiene que borrar el hogar.
            // si es Nuevo el hogar, el usr es el único integrante

            if (_viewModel.Nuevo)
            {
                // me voy a la página anterior
                await Navigation.PopAsync();
            }
            else if (_viewModel.UsuariosEnHogar
                         .Count(x => x.Email != _viewModel.Hogar.Id) == 1)
            {
                // hay un sólo integrante: yo

                await DisplayAlert(Generales.ConstApp.AlertTituloValidacion
                    , "No puedes darte de baja de este grupo, eres el único "
                      + "integrante registrado en éste, puedes borrarlo si lo deseas."
                    , Generales.ConstApp.AlertOkCaption);
            }
            else if (await DisplayAlert(Generales.ConstApp.AlertTituloConfirmacion
                         , "¿Estás seguro de querer darte de baja del grupo '" +
                           _viewModel.Hogar.Nombre + "'?"
                         , "Sí"
                         , "No"))
            {
                // Completion comes back through SalirCompletado.
                _viewModel.SalirCommand.Execute(null);
            }
        });
    }
    
    private void MarcarHistorico_Clicked(object sender, EventArgs e)
    {
        // Same busy guard and menu closing as the other options.
        if (_viewModel.IsBusy)
        { return; }
        
        _viewModel.MenuVisible = false;
        Dispatcher.DispatchAsync(async () =>
        {
            // InvertirHistoricoCommand toggles the flag, but the menu is only reachable for
            // non-historic households, so the text speaks only of marking.
            if (await DisplayAlert(Generales.ConstApp.AlertTituloConfirmacion
                , "Vas a marcar este grupo como histórico"
                                                  + ". Esto quiere decir que no se podrán agregar más movimientos y quedará sólo para consulta. "
                                                  + "Esta operación la puedes revertir. "
                                                  + "¿Deseas continuar?"
                , "Sí"
                , "No"))
            {
                // Completion comes back through InvertirHistoricoCompletado.
                _viewModel.InvertirHistoricoCommand.Execute(null);
            }
        });
    }

    private void Borrar_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
        { return; }
        
        _viewModel.MenuVisible = false;
        Dispatcher.DispatchAsync(async () =>
        {
            // The reverse of leaving: more than one member whose Email differs from Hogar.Id
            // blocks deletion. For example, a count of 3 shows the alert, while a count of 1 goes
            // on to confirmation. A new household just pops.
            if (_viewModel.Nuevo)
            {
                // me voy a la página anterior
                await Navigation.PopAsync();
            }
            else if (_viewModel.UsuariosEnHogar
                         .Count(x => x.Email != _viewModel.Hogar.Id) > 1)
            {
                // hay más de un integrante
                await DisplayAlert(Generales.ConstApp.AlertTituloValidacion
                    , "No puedes borrar el grupo, hay otros integrantes registrados"
                      + " en éste, puedes darte de baja si lo deseas."
                    , Generales.ConstApp.AlertOkCaption);
            }
            else if (await DisplayAlert(Generales.ConstApp.AlertTituloConfirmacion
                         , "¿Estás seguro de querer borrar el grupo '" +
                           _viewModel.Hogar.Nombre + "'?"
                         , "Sí"
                         , "No"))
            {
                // Completion comes back through BorrarCompletado.
                _viewModel.BorrarCommand.Execute(null);
            }
        });
    }
}
