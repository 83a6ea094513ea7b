/*
 * Shows a list of notifications whose buttons run commands on the NotificacionesViewModel taken
 * from the binding context. Each click handler reads the clicked Notificacion from its button's
 * binding context, ignores clicks while the view model is busy, and runs the command through the
 * dispatcher.
 */
using CuentasClaras.ModelsPages;
using CuentasClaras.ViewModels;
using System.Runtime.CompilerServices;

namespace CuentasClaras.Views;

public partial class ListaNotificacionesView : ContentView
{
	private NotificacionesViewModel _viewModel;
	/// <summary>
	/// Captured once at construction, so alerts use whichever main page existed then.
	/// </summary>
	private readonly Page PageAux = Microsoft.Maui.Controls.Application.Current.MainPage;

    public ListaNotificacionesView()
	{
		InitializeComponent();
		BindingContextChanged += OnBindingContextChanged;
    }

	private void OnBindingContextChanged(object sender, System.EventArgs e)
	{
		// The as-cast leaves the field null when the context is another type.
		_viewModel = BindingContext as NotificacionesViewModel;
	}

	void AceptarNotificacionButton_Clicked(System.Object sender, System.EventArgs e)
	{
		if (_viewModel.IsBusy)
			return;

        Button btn = (Button)sender;
        Notificacion notificacion = (Notificacion)btn.BindingContext;

        Dispatcher.Dispatch(() =>
        {
            // Only Solicitud notifications are accepted; other types do nothing.
            if (notificacion.Tipo == TipoNotificacion.Solicitud)
                _viewModel.ValidarHogarSolicitudAceptarCommand.Execute(notificacion);
        });
    }

    void BorrarNotificacionButton_Clicked(System.Object sender, System.EventArgs e)
    {
		if (_viewModel.IsBusy)
			return;

		Dispatcher.DispatchAsync(async () =>
		{
            Button btn = (Button)sender;
            Notificacion notificacion = (Notificacion)btn.BindingContext;

			// Defaults to true, so the delete runs without a prompt unless the notification's
			// label marks a rejection.
			bool respuesta = true;

			//Si es una solicitud rechazada mostramos alerta
			if (notificacion.LabelBorrar == _viewModel.LabelBorrarNotificacionRechazar)
				respuesta = await PageAux.DisplayAlert(Generales.ConstApp.AlertTituloConfirmacion, "¿Estás seguro que deseas rechazar la invitación?", "Sí", "No");

			if (respuesta)
				_viewModel.BorrarNotificacionCommand.Execute(notificacion);
        });
    }
}
