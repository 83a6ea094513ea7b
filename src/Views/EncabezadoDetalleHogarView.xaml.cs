/*
 * Runs the household detail header's two buttons, each talking to the user through alerts on the
 * app's main page. The view model is picked up on every binding context change; one handler asks
 * for confirmation before running the command that toggles the group's historical mark, the other
 * only explains the automatic distribution option.
 */
using CuentasClaras.Generales;
using CuentasClaras.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace CuentasClaras.Views;

public partial class EncabezadoDetalleHogarView : ContentView
{
	/// <summary>
	/// Null until the binding context is a DetalleHogarViewModel.
	/// </summary>
	private DetalleHogarViewModel _viewModel;

    /// <summary>
    /// Captured once at construction, so alerts go to whatever page was main then.
    /// </summary>
    private readonly Page PageAux = Application.Current.MainPage;

    public EncabezadoDetalleHogarView()
	{
		InitializeComponent();

        this.BindingContextChanged += EncabezadoHogarView_BindingContextChanged;
    }

    private void EncabezadoHogarView_BindingContextChanged(object sender, EventArgs e)
    {
        _viewModel = BindingContext as DetalleHogarViewModel;
    }

    void NoHistorico_Clicked(object sender, EventArgs e)
    {
        // A tap while the view model reports busy does nothing.
        if (_viewModel.IsBusy)
            return;

        // The dialog runs through the dispatcher; the handler returns without waiting for the
        // answer.
        Dispatcher.DispatchAsync(async () =>
        {
            if (await PageAux.DisplayAlert(ConstApp.AlertTituloConfirmacion, $"Vas a quitar la marca de histórico de este grupo. Esto quiere decir que podrás usarlo como un grupo activo. Ten en cuenta que posiblemente este grupo se marcó como histórico automáticamente cuando se creó un nuevo grupo para seguir llevando las cuentas. ¿Deseas continuar?", "Sí", "No"))
            {
                // Runs only when the user picks "Sí", passing no parameter.
                _viewModel.InvertirHistoricoCommand.Execute(null);
            }
        });
    }

    void DetalleOpcionDistAut_Clicked(object sender, System.EventArgs e)
    {
        Dispatcher.DispatchAsync(async () =>
        {
            // Informational only: one OK button and no state change.
            await PageAux.DisplayAlert(ConstApp.AlertTituloInfo, $"Activa esta opción cuando el grupo es para llevar las cuentas de gastos compartidos.{Environment.NewLine}" +
                $"{Environment.NewLine}" +
                $"Cuando creas un movimiento nuevo e ingresas el valor, en los valores de '{ConstApp.LabelPagadoPor}' se asigna siempre automáticamente el valor total a tu nombre.{Environment.NewLine}" +
                $"{Environment.NewLine}" +
                $"Adicionalmente, si esta opción está activa, los valores de '{ConstApp.LabelFavorDe}' se distribuirán uniformemente entre todos los integrantes del grupo. En grupos de 2 integrantes, si esta opción está desactivada, el valor será asignado al otro integrante.{Environment.NewLine}" +
                $"{Environment.NewLine}" +
                $"Lo anterior hace referencia a un llenado automático, podrás ingresar los valores que desees cuando estés creando el movimiento.", ConstApp.AlertOkCaption);
        });
    }
}
