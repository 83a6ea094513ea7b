/*
 * Shows the view model's notifications and refreshes them whenever the page appears, then closes
 * the page once a refresh or a deletion leaves the list empty. Accepting a group request runs in
 * steps. The view model raises HogarValidado, the page decides whether the user needs a different
 * display name in that group, and then it executes AceptarSolicitudCommand. When acceptance
 * completes with a group, the group list page and that group's page are placed under this one
 * before it pops, so the user ends up on the group.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.ModelsPages;
using CuentasClaras.Services;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Pages;

public partial class NotificacionesPage : ContentPage
{
	/// <summary>
	/// Created in the constructor, which subscribes every event this page reacts to before the view
	/// model is set as the binding context.
	/// </summary>
	private readonly NotificacionesViewModel _viewModel;
	public NotificacionesPage()
	{
		InitializeComponent();
        _viewModel = new NotificacionesViewModel();
		_viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;
		_viewModel.RefrescarListaCompletado += Handle_RefrescarListaCompletado;
        _viewModel.HogarValidado += Handle_HogarValidado;
        _viewModel.AceptarSolicitudCompletado += Handle_AceptarSolicitudCompletado;
        _viewModel.BorrarNotificacionCompletado += Handle_BorrarNotificacionCompletado;
        BindingContext = _viewModel;
	}

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Passes false here, while the refresh button passes true.
        _viewModel.RefrescarListaCommand.Execute(false);
    }

    private void VerificarListaVacia()
    {
        // Reached after both a refresh and a deletion, so the page leaves as soon as no
        // notification remains.
        if (_viewModel.Notificaciones.Count == 0)
        {
            this.Dispatcher.DispatchAsync(async () =>
            {                
                await Navigation.PopAsync();
            });
        }
    }

    private void Handle_RefrescarListaCompletado(object sender, EventArgs e)
    {
        VerificarListaVacia();
    }

    private void Handle_BorrarNotificacionCompletado(object sender, EventArgs e)
    {
        VerificarListaVacia();
    }

    /// <summary>
    /// Re-prompts by calling itself with an error message until a valid, unused name is entered or
    /// the prompt is cancelled. For example, with "Ana" already in the group, " ana " is trimmed to
    /// "ana", matches ignoring case, and is asked again.
    /// </summary>
    private void ValidarNombreEnHogar(Notificacion notificacion, string mensaje = "")
    {
        this.Dispatcher.DispatchAsync(async () =>
        {
            var nuevoNombre = await DisplayPromptAsync("Ingresa tu nombre para el grupo", mensaje, ConstApp.AlertOkCaption, ConstApp.AlertCancelarCaption, maxLength: ConstApp.MaxCaracteresNombre, keyboard: Keyboard.Chat, initialValue: "");

            if (nuevoNombre != null)
            {
                nuevoNombre = nuevoNombre.Trim();
                if (!Utils.IsValidName(nuevoNombre))
                {
                    ValidarNombreEnHogar(notificacion, "Ingresa un nombre válido");
                }
                else if (_viewModel.HogarSolicitudAceptada.NombresUsuarios.Any(x => string.Equals(x, nuevoNombre, StringComparison.OrdinalIgnoreCase)))
                {
                    ValidarNombreEnHogar(notificacion, "El nombre que ingresaste ya está siendo usado en el grupo por otro integrante");
                }
                else
                {
                    _viewModel.AceptarSolicitudCommand.Execute(new NotificacionNombreUsuarioDiferente { Notificacion = notificacion, NombreUsuarioDiferente = nuevoNombre });
                }
            }
            else
            {
                // Cancel returns null, so nothing is accepted and the busy state that blocks
                // refreshes is cleared.
                _viewModel.IsBusy = false;
            }

        });
    }

    private void Handle_HogarValidado(object sender, Notificacion notificacion)
    {

        // An existing member is accepted with no alternate name, skipping the name check.
        if (_viewModel.HogarSolicitudAceptada.IdsUsuarios.Contains(App.UsuarioAutenticado.Id))
        {
            _viewModel.AceptarSolicitudCommand.Execute(new NotificacionNombreUsuarioDiferente { Notificacion = notificacion});
        }
        else if (_viewModel.HogarSolicitudAceptada.NombresUsuarios.Any(x => string.Equals(x, App.UsuarioAutenticado.Nombre, StringComparison.OrdinalIgnoreCase)) && !notificacion.SolicitudFromRegistrarExistente)
        {
            ValidarNombreEnHogar(notificacion, "Tu nombre principal de la APP coincide con el nombre de algún integrante del grupo, ingresa un nombre diferente para identificarte en este grupo.");
        }
        else
        {
            _viewModel.AceptarSolicitudCommand.Execute(new NotificacionNombreUsuarioDiferente { Notificacion = notificacion });
        }
    }

    private void Handle_AceptarSolicitudCompletado(object sender, Hogar hogar)
    {
        this.Dispatcher.DispatchAsync(async () =>
        {
            if (hogar != null)
            {
                // Both pages go under this one in this order, so after the pop the group page is
                // on top with the group list beneath it. With a null group, the pop alone happens.
                this.Navigation.InsertPageBefore(new ListaHogaresPage(), this);
                this.Navigation.InsertPageBefore(new HogarPage(hogar), this);
            }
            await Navigation.PopAsync();
        });
    }

    private void RefrescarByUsuario_Clicked(object sender, EventArgs e)
    {
        // Clicks are ignored while an operation is still busy.
        if (_viewModel.IsBusy) return;
        Dispatcher.Dispatch(() =>
        {
            _viewModel.RefrescarListaCommand.Execute(true);
        });
    }
}
