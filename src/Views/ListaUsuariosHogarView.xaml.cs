/*
 * Turns taps on each group member's action labels into prompts, confirmations and commands on the
 * DetalleHogarViewModel taken from the binding context. Each tap handler reads the member from the
 * tapped label's binding context and checks that action's visibility flag. It returns early while
 * the view model is busy, then plays a click effect. Dialogs run through the dispatcher on the
 * page captured at construction. The rename and e-mail prompts reopen themselves with an error
 * line when input fails validation, until the user cancels.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.Generales;
using CuentasClaras.ModelsPages;
using CuentasClaras.ViewModels;
using System.Runtime.CompilerServices;

namespace CuentasClaras.Views;

public partial class ListaUsuariosHogarView : ContentView
{
	/// <summary>
	/// Set only by the binding-context handler and used by every handler, so the view must be bound
	/// to a DetalleHogarViewModel before any tap.
	/// </summary>
	private DetalleHogarViewModel _viewModel;
	/// <summary>
	/// Captured once when the view is built; every prompt and alert is shown on this page.
	/// </summary>
	private readonly Page PageAux = Application.Current.MainPage;

	public ListaUsuariosHogarView()
	{
		InitializeComponent();

		this.BindingContextChanged += OnBindingContextChanged;
	}

	private void OnBindingContextChanged(object sender, EventArgs e)
	{
		// A binding context of any other type leaves this null.
		_viewModel = this.BindingContext as DetalleHogarViewModel;
	}

	/// <summary>
	/// Retries call back in with msgError set, and StdPromptTextError formats it into the prompt
	/// text.
	/// </summary>
	void IngresarNombreUsuarioCambiar(string idUsuario, string msgError = "")
	{
		Dispatcher.DispatchAsync(async () =>
		{
			var nombreActual = _viewModel.UsuariosEnHogar.Find(x => x.Id == idUsuario);
			// The three wordings differ only by whether the member being renamed is the signed-in
			// user.
			var msg = idUsuario == App.UsuarioAutenticado.Id ? "Cambia tu nombre para este grupo" : "Cambia el nombre del integrante seleccionado";
			var msgExtra = idUsuario == App.UsuarioAutenticado.Id ? "Tu nombre principal de la App no cambiará. " : "";
			var integranteTieneOperaciones = idUsuario == App.UsuarioAutenticado.Id ? "tengas" : "el integrante tenga";
			msgError = Utils.StdPromptTextError(msgError);
			var nuevoNombre = await PageAux.DisplayPromptAsync(msg, $"{msgExtra}Esta operación puede tardar un poco dependiendo del número de movimientos que {integranteTieneOperaciones} en este grupo{msgError}", ConstApp.AlertOkCaption, ConstApp.AlertCancelarCaption, null, ConstApp.MaxCaracteresNombre, Keyboard.Chat, nombreActual.Nombre);
			// Null means the prompt was cancelled, which ends the retry chain.
			if (nuevoNombre == null)
			{
				return;
			}

			nuevoNombre = nuevoNombre.Trim();
			if (Utils.IsValidName(nuevoNombre))
			{

				// Renaming to the identical name sends no command; a case-only change goes on to the
				// duplicate check below.
				if (nombreActual.Nombre != nuevoNombre)
				{
					// Case-insensitive across the other members, so "ana" to "Ana" is allowed.
					var yaExiste = _viewModel.UsuariosEnHogar.Any(x => x.Id != idUsuario && string.Equals(x.Nombre, nuevoNombre, StringComparison.OrdinalIgnoreCase));
					if (yaExiste)
					{
						// Reopens the prompt with the error instead of looping here, so each retry
						// is a fresh dispatched prompt prefilled with the current name.
						IngresarNombreUsuarioCambiar(idUsuario, $"Ya existe un integrante llamado '{nuevoNombre}' en el grupo, usa otro nombre.");
					}
					else
						_viewModel.CambiarNombreUsuarioCommand.Execute(new UsuarioIdNombre { Id = idUsuario, Nombre = nuevoNombre });
				}
			}
			else
			{
				IngresarNombreUsuarioCambiar(idUsuario, "Ingresa un nombre válido");
			}


		});
	}


	void CambiarNombreUsuario_Clicked(object sender, EventArgs e)
	{
		var sel = sender as Label;
		var usuarioEnHogar = sel?.BindingContext as UsuarioEnHogar;
		// The flag gates the action, so the tap does nothing unless renaming is offered for this
		// member.
		if (usuarioEnHogar.RenombrarVisible)
		{
			if (_viewModel.IsBusy) return;

			if (sel != null)
				Utils.SimularClickLabel(sel);

			IngresarNombreUsuarioCambiar(usuarioEnHogar.Id);
		}
	}

	void IngresarEmailIntegranteRegistrar(string idUsuarioExistenteNoRegistrado, string msgError = "")
	{
		Dispatcher.DispatchAsync(async () =>
		{
			msgError = Utils.StdPromptTextError(msgError);
			var emailIntegrante = await PageAux.DisplayPromptAsync("¿A quién deseas registrar como el usuario seleccionado?", $"Ingresa el e-mail de la persona a la que se le asignará este usuario. Si ya está registrada en la App podrá aceptar tu invitación directamente, de lo contrario se le enviará una invitación para instalar la App y registrarse.{msgError}", ConstApp.AlertOkCaption, ConstApp.AlertCancelarCaption, null, 100, Keyboard.Email, "");
			if (emailIntegrante != null)
			{
				emailIntegrante = emailIntegrante.ToLower().Trim();
				if (Utils.IsValidEmail(emailIntegrante))
				{
					// Tuple order is e-mail first, then the id of the existing member the request
					// is for.
					var tupla = new Tuple<string, string>(emailIntegrante, idUsuarioExistenteNoRegistrado);
					_viewModel.EnviarSolicitudCommand.Execute(tupla);
				}
				else
				{
					IngresarEmailIntegranteRegistrar(idUsuarioExistenteNoRegistrado, "Ingresa un e-mail válido");
				}
			}
		});
	}

	void RegistroUsuario_Clicked(object sender, EventArgs e)
	{
		var sel = sender as Label;
		var usuarioEnHogar = sel?.BindingContext as UsuarioEnHogar;
		if (usuarioEnHogar.RegistroVisible)
		{
			if (_viewModel.IsBusy) return;

			if (sel != null)
				Utils.SimularClickLabel(sel);

			// The same label toggles: with a pending registration request, the tap cancels it
			// without confirmation; otherwise it asks for an e-mail.
			if (usuarioEnHogar.SolicitudRegistroExistente)
			{
				_viewModel.CancelarSolicitudRegistroCommand.Execute(usuarioEnHogar.Id);
			}
			else
				IngresarEmailIntegranteRegistrar(usuarioEnHogar.Id);
		}

	}

	void BorrarUsuario_Clicked(object sender, EventArgs e)
	{
		var sel = sender as Label;
		var usuarioEnHogar = sel?.BindingContext as UsuarioEnHogar;
		if (usuarioEnHogar.BorrarVisible)
		{
			if (_viewModel.IsBusy) return;
			if (sel != null)
				Utils.SimularClickLabel(sel);

			Dispatcher.DispatchAsync(async () =>
			{
				// The member is deleted only on "Sí"; "No" leaves it untouched.
				var ret = await PageAux.DisplayAlert(ConstApp.AlertTituloConfirmacion, $"¿Estás seguro de querer borrar este integrante?'", "Sí", "No");
				if (ret)
				{
					_viewModel.BorrarUsuarioCommand.Execute(usuarioEnHogar.Id);
				}
			});
		}
	}

	void SoloLectura_Clicked(object sender, EventArgs e)
	{
		var sel = sender as Label;
		var usuarioEnHogar = sel?.BindingContext as UsuarioEnHogar;
		if (usuarioEnHogar.OperacionSoloLecturaVisible)
		{
			if (_viewModel.IsBusy) return;

			if (sel != null)
				Utils.SimularClickLabel(sel);

			// Toggling read-only has no confirmation, and the command receives just the member id.
			Dispatcher.DispatchAsync(() =>
			{
				_viewModel.InvertirSoloLecturaCommand.Execute(usuarioEnHogar.Id);
			});
		}
	}

	private void AyudaSoloLectura_Clicked(object sender, EventArgs e)
	{
		// The busy check comes first here because this handler needs no member data.
		if (_viewModel.IsBusy) return;

		var sel = sender as Label;
		if (sel != null)
			Utils.SimularClickLabel(sel);

		Dispatcher.DispatchAsync(async () =>
		{
			await PageAux.DisplayAlert(ConstApp.AlertTituloInfo, ConstApp.DefSoloLectura, ConstApp.AlertOkCaption);
		});
	}
}
