/*
 * Static helpers for money formatting in the es-CO culture, random codes and passwords, input
 * checks, and display rows and labels built from Hogar and Gasto data. Many helpers read
 * App.UsuarioAutenticado, so it must be set first. Name lists put the current user first and mark
 * that user with ConstApp.SufijoTu. GetGastosMostrar builds GastoMostrar rows through
 * GetLabelsPagadoPorAndBeneficiados and FormatoMoneda.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.Models;
using CuentasClaras.ModelsPages;
using CuentasClaras.ViewModels;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;

namespace CuentasClaras.Generales;

class Utils
{
	/// <summary>
	/// Returns the params array itself, turning loose arguments into one object[].
	/// </summary>
	public static object[] GetParams(params object[] args) => args;
	public static DatosEventoViewModel GetDEVM(BaseViewModel viewModel, string nombreMetodo, params object[] args) => new() { ViewModel = viewModel, NombreMetodo = nombreMetodo, ParametrosMetodo = GetParams(args) };

	/// <summary>
	/// True only for full Internet access; constrained, local or no access all count as offline.
	/// </summary>
	public static bool ConInternet() => Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
	public static byte[] GenerateRandomBytes(int length)
	{
		byte[] bytes = new byte[length];
		RandomNumberGenerator.Fill(bytes);
		return bytes;
	}
	public static bool IsValidEmail(string email)
	{
		try
		{
			var addr = new System.Net.Mail.MailAddress(email);
			return addr.Address == email;
		}
		catch
		{
			return false;
		}
	}
	/// <summary>
	/// Four random bytes form a uint, which is reduced modulo 1,000,000 and zero-padded to six
	/// digits: 4213 becomes "004213".
	/// </summary>
	public static string GenerarCodigoAutenticacion()
	{
		byte[] valor = new byte[4];
		RandomNumberGenerator.Fill(valor);
		return (BitConverter.ToUInt32(valor, 0) % 1000000).ToString("D6");
	}
	/// <summary>
	/// Each character is a weighted draw in [0, sum of weights). Below probLetras it is an
	/// uppercase letter, below probLetras+probNumeros a digit, otherwise one of + * !. The defaults
	/// give 10/16, 4/16 and 2/16. If all weights are zero, the bound is clamped to 1 and every
	/// character is a symbol.
	/// </summary>
	public static string GenerarPassword(int largoMin = 15, int largoMax = 18, int probLetras = 10, int probNumeros = 4, int probSimbolos = 2)
	{
		string pass = "";
		string caracteres = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		string simbolos = "+*!";

		int prob1 = probLetras + probNumeros;
		int prob2 = prob1 + probSimbolos;

		// The length is one draw between largoMin and largoMax.
		int largo = RandomNumberGenerator.GetInt32(largoMin, largoMax + 1);
		for (int i = 0; i < largo; i++)
		{
			int probabilidad = RandomNumberGenerator.GetInt32(Math.Max(prob2, 1));
			if (probabilidad < probLetras)
				pass += caracteres.Substring(RandomNumberGenerator.GetInt32(caracteres.Length), 1);
			else if (probabilidad < prob1)
				pass += RandomNumberGenerator.GetInt32(10).ToString();
			else
				pass += simbolos.Substring(RandomNumberGenerator.GetInt32(simbolos.Length), 1);
		}

		return pass;
	}
	/// <summary>
	/// Finds only non-public instance methods on the runtime type, including non-private inherited
	/// ones; public or missing names yield null.
	/// </summary>
	public static MethodInfo GetMethodInfo(BaseViewModel viewModel, string nombreMetodo) => viewModel.GetType().GetMethod(nombreMetodo, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
	/// <summary>
	/// Formats the absolute value with no decimals and the symbol before the amount, so 1500 and
	/// -1500 give the same text and callers add any sign. A new CultureInfo is writable, so the
	/// pattern change stays local.
	/// </summary>
	public static string FormatoMoneda(double value)
	{
		CultureInfo cultura = new("es-CO");
		cultura.NumberFormat.CurrencyPositivePattern = 0;

		return decimal.Parse(Math.Abs(value) + "").ToString("C0", cultura);
	}
	/// <summary>
	/// Compares simple type names only; any other BaseModel type returns null.
	/// </summary>
	public static string GetNombreVisibleModelo<T>() where T : BaseModel
	{
		if (typeof(T).Name == nameof(Usuario)) return "Integrante";
		else if (typeof(T).Name == nameof(Hogar)) return "Grupo";
		else if (typeof(T).Name == nameof(Gasto)) return "Movimiento";
		else if (typeof(T).Name == nameof(ParametroApp)) return "Parametro";
		else return null;
	}
	/// <summary>
	/// Two line breaks separate the error from the prompt text; null or empty leaves the prompt
	/// unchanged.
	/// </summary>
	public static string StdPromptTextError(string msgError)
	{
		if (!string.IsNullOrEmpty(msgError))
			return Environment.NewLine + Environment.NewLine + msgError;
		else
			return "";
	}
	/// <summary>
	/// Rejects blank names and names containing the trimmed SufijoTu, the marker labels append to
	/// the current user. The name must not be null.
	/// </summary>
	public static bool IsValidName(string name)
	{
		if (name.Trim().Length == 0) return false;
		if (name.Contains(ConstApp.SufijoTu.Trim())) return false;
		return true;
	}
	/// <summary>
	/// Replaces only the first occurrence of idOld, in place; if idOld is absent, nothing changes.
	/// </summary>
	public static void ReemplazarIdUsuarioEnHogar(Hogar hogar, string idNew, string idOld)
	{
		for (int i = 0; i < hogar.IdsUsuarios.Count; i++)
		{
			if (hogar.IdsUsuarios[i] == idOld)
			{
				hogar.IdsUsuarios[i] = idNew;
				break;
			}
		}
	}
	/// <summary>
	/// Returns a new list, latest Fecha first, with later TimeStamp breaking ties.
	/// </summary>
	public static List<Gasto> OrdenarGastos(List<Gasto> gastos)
	{
		return gastos.OrderByDescending(x => x.Fecha).ThenByDescending(x => x.TimeStamp).ToList();
	}
	/// <summary>
	/// Role Usuario is the current user's row; role Hogar is the row whose email equals the Hogar
	/// Id. Rename shows for either role. Register and delete show only for the Hogar row, and
	/// delete is hidden when that row is read-only. The read-only toggle shows only for owners
	/// viewing any other row.
	/// </summary>
	public static UsuarioEnHogar GetUsuarioEnHogar(Hogar hogar, string idUsuario, string email, string nombre, string idUsuarioSolicitudRegistro)
	{
		bool rol_Usuario = idUsuario == App.UsuarioAutenticado.Id;
		bool rol_Hogar = email == hogar.Id;
		bool rol_HogarConSoliciRegistro = rol_Hogar && !string.IsNullOrWhiteSpace(idUsuarioSolicitudRegistro);

		UsuarioEnHogar usuarioEnHogar = new()
		{
			Id = idUsuario,
			Email = email,
			Nombre = nombre,
			RenombrarVisible = rol_Usuario || rol_Hogar,
			RegistroVisible = rol_Hogar,
			SolicitudRegistroExistente = rol_HogarConSoliciRegistro,
			OperacionSoloLecturaVisible = UsuarioEsPropietarioDeHogar(App.UsuarioAutenticado, hogar) && !rol_Hogar && !rol_Usuario,
			BorrarVisible = rol_Hogar && !IdUsuarioEsSoloLecturaDeHogar(idUsuario, hogar),
			RenombrarColumnSpan = rol_Usuario ? 3 : 1
		};

		if (usuarioEnHogar.RegistroVisible)
			usuarioEnHogar.RegistroLabel = rol_HogarConSoliciRegistro ? "Cancelar Registro" : "Registrar";

		// SinOperacionVisible is set only when nothing else applies, e.g. a non-owner viewing
		// another ordinary member.
		if (usuarioEnHogar.OperacionSoloLecturaVisible)
			usuarioEnHogar.SoloLecturaLabel = IdUsuarioEsSoloLecturaDeHogar(usuarioEnHogar.Id, hogar) ? "Quitar estado 'Sólo lectura'" : "Fijar estado 'Sólo lectura'";
		else if (!usuarioEnHogar.RegistroVisible && !usuarioEnHogar.BorrarVisible && !usuarioEnHogar.RenombrarVisible)
			usuarioEnHogar.SinOperacionVisible = true;

		return usuarioEnHogar;
	}
	/// <summary>
	/// Sums paid minus benefited per user, pairing Pagos[i] with Beneficios[i] by position, so both
	/// lists must align user by user. The ids list indexes usuarioValor. For example, 100 paid by A
	/// with 50 benefiting each of A and B gives A +50 and B -50. Empty input yields an empty list.
	/// </summary>
	public static List<UsuarioNombreValor> CalcularBalanceGastos(List<Gasto> gastos, bool conSufijoTu)
	{
		List<string> usuarios = [];
		List<UsuarioNombreValor> usuarioValor = [];

		foreach (var gasto in gastos)
		{
			for (int i = 0; i < gasto.Pagos.Count; i++)
			{
				double valorMenosPago = gasto.Pagos[i].ValorUsuario - gasto.Beneficios[i].ValorUsuario;

				int indexOfIdUsuario = usuarios.IndexOf(gasto.Pagos[i].IdUsuario);
				if (indexOfIdUsuario == -1)
				{
					usuarios.Add(gasto.Pagos[i].IdUsuario);
					usuarioValor.Add(new UsuarioNombreValor { Id = gasto.Pagos[i].IdUsuario, Nombre = gasto.Pagos[i].NombreUsuario, Valor = valorMenosPago });
				}
				else
					usuarioValor[indexOfIdUsuario].Valor += valorMenosPago;
			}
		}

		if (usuarios.Count > 0)
		{
			int indexOfIdUsuarioActual = usuarios.IndexOf(App.UsuarioAutenticado.Id);
			if (indexOfIdUsuarioActual > -1) //por si me cambiaron en el hogar
			{
				usuarioValor[indexOfIdUsuarioActual].Nombre += conSufijoTu? ConstApp.SufijoTu : "";

				if (indexOfIdUsuarioActual > 0)
				{
					UsuarioNombreValor usuarioActual = usuarioValor[indexOfIdUsuarioActual];
					usuarioValor.RemoveAt(indexOfIdUsuarioActual);
					usuarioValor.Insert(0, usuarioActual);
				}
			}
		}
		return usuarioValor;
	}
	/// <summary>
	/// Applies estiloLabelBotonAnimacion, then a one-shot 100 ms timer restores estiloLabelBoton.
	/// Elapsed runs off the UI thread, so the restore is posted back to the main thread.
	/// </summary>
	public static void SimularClickLabel(Label label)
	{
		label.Style = Microsoft.Maui.Controls.Application.Current.Resources["estiloLabelBotonAnimacion"] as Style;

		MainThread.BeginInvokeOnMainThread(() =>
		{
			var timer = new System.Timers.Timer(100);
			timer.Elapsed += (s, e) =>
			{
				MainThread.BeginInvokeOnMainThread(() =>
				{
					label.Style = Microsoft.Maui.Controls.Application.Current.Resources["estiloLabelBoton"] as Style;
				});
				timer.Stop();
				timer.Dispose();
			};
			timer.AutoReset = false;
			timer.Start();
		});
	}
	/// <summary>
	/// Lists names from the current user onward, wrapping around, or from index 0 if that user is
	/// absent. Names Ana, Beto, Caro with the user at 1 give "Beto" + suffix + ", Caro, Ana". Ids
	/// and names are parallel, and at least one name is needed for the [2..] cut.
	/// </summary>
	public static string LabelNombresUsuario(Hogar hogar)
	{
		string textoUsuarios = "";
		int start = Math.Max(0, hogar.IdsUsuarios.IndexOf(App.UsuarioAutenticado.Id));
		for (int i = start; i < hogar.NombresUsuarios.Count + start; i++)
		{
			int j = i % hogar.NombresUsuarios.Count;
			textoUsuarios += ", " + hogar.NombresUsuarios[j] + (hogar.IdsUsuarios[j] == App.UsuarioAutenticado.Id ? ConstApp.SufijoTu : "");
		}
		return textoUsuarios[2..];
	}
	/// <summary>
	/// Uses the same rotation, adding each signed Valor as es-CO currency without decimals; the
	/// list must not be empty.
	/// </summary>
	public static string LabelNombresAndValores(List<UsuarioNombreValor> usuariosNombreValor)
	{
		string texto = "";

		CultureInfo cultura = new("es-CO");
		cultura.NumberFormat.CurrencyPositivePattern = 0;

		int start = Math.Max(0, usuariosNombreValor.FindIndex(x => x.Id == App.UsuarioAutenticado.Id));
		for (int i = start; i < usuariosNombreValor.Count + start; i++)
		{
			int j = i % usuariosNombreValor.Count;
			texto += ", " + usuariosNombreValor[j].Nombre + (usuariosNombreValor[j].Id == App.UsuarioAutenticado.Id ? ConstApp.SufijoTu : "") + ": " + decimal.Parse(usuariosNombreValor[j].Valor + "").ToString("C0", cultura);
		}
		return texto[2..];
	}
	public static void CalcularLabelsGastoMostrar(GastoMostrar gastoMostrar, Gasto gasto)
	{
		if (!gasto.Pagos.Select(x => x.ValorUsuario).Any(x => Math.Abs(x - gasto.Pagos[0].ValorUsuario) > ConstApp.ValorDespreciarRedondeos))
			gastoMostrar.PagadoPorLabel = "Todos por igual";
		else
		{
			List<UsuarioNombreValor> pagos = gasto.Pagos.Where(x => x.ValorUsuario > 0).Select(x => new UsuarioNombreValor { Id = x.IdUsuario, Nombre = x.NombreUsuario, Valor = x.ValorUsuario }).ToList();
			gastoMostrar.PagadoPorLabel = LabelNombresAndValores(pagos);
		}

		if (!gasto.Beneficios.Select(x => x.ValorUsuario).Any(x => Math.Abs(x - gasto.Beneficios[0].ValorUsuario) > ConstApp.ValorDespreciarRedondeos))
			gastoMostrar.BeneficiadosLabel = "Todos por igual";
		else
		{
			List<UsuarioNombreValor> beneficios = gasto.Beneficios.Where(x => x.ValorUsuario > 0).Select(x => new UsuarioNombreValor { Id = x.IdUsuario, Nombre = x.NombreUsuario, Valor = x.ValorUsuario }).ToList();
			gastoMostrar.BeneficiadosLabel = LabelNombresAndValores(beneficios);
		}
	}
	/// <summary>
	/// Overlong results are cut to exactly MaxCaracteresNombreHogar: a prefix of nombre, "...",
	/// then the whole complemento, which plus three must fit.
	/// </summary>
	public static string GetNombreHogarConComplemento(string nombre, string complemento)
	{
		string tres_puntos = "...";
		if (nombre.Length + complemento.Length > ConstApp.MaxCaracteresNombreHogar)
			return nombre.Substring(0, ConstApp.MaxCaracteresNombreHogar - complemento.Length - tres_puntos.Length) + tres_puntos + complemento;
		else
			return nombre + complemento;
	}
	public static LabelsPagadoPorAndBeneficiados GetLabelsPagadoPorAndBeneficiados(Gasto gasto)
	{
		string pagadoPorLabel = string.Empty;
		string beneficiadosLabel = string.Empty;

		if (!gasto.Pagos.Select(x => x.ValorUsuario).Any(x => Math.Abs(x - gasto.Pagos[0].ValorUsuario) > ConstApp.ValorDespreciarRedondeos))
			pagadoPorLabel = "Todos por igual";
		else
		{
			List<UsuarioNombreValor> pagos = gasto.Pagos.Where(x => x.ValorUsuario > 0).Select(x => new UsuarioNombreValor { Id = x.IdUsuario, Nombre = x.NombreUsuario, Valor = x.ValorUsuario }).ToList();
			pagadoPorLabel = LabelNombresAndValores(pagos);
		}

		if (!gasto.Beneficios.Select(x => x.ValorUsuario).Any(x => Math.Abs(x - gasto.Beneficios[0].ValorUsuario) > ConstApp.ValorDespreciarRedondeos))
			beneficiadosLabel = "Todos por igual";
		else
		{
			List<UsuarioNombreValor> beneficios = gasto.Beneficios.Where(x => x.ValorUsuario > 0).Select(x => new UsuarioNombreValor { Id = x.IdUsuario, Nombre = x.NombreUsuario, Valor = x.ValorUsuario }).ToList();
			beneficiadosLabel = LabelNombresAndValores(beneficios);
		}

		return new LabelsPagadoPorAndBeneficiados() { PagadoPor = pagadoPorLabel, Beneficiados = beneficiadosLabel };
	}
	/// <summary>
	/// The date and description carry their own " - " and ": " separators; the amount is the
	/// unsigned FormatoMoneda text.
	/// </summary>
	static void AgregarGastoMostrarFromGasto(Gasto gasto, ObservableCollection<GastoMostrar> gastosMostrar)
	{
		LabelsPagadoPorAndBeneficiados pagosBenef = GetLabelsPagadoPorAndBeneficiados(gasto);

		gastosMostrar.Add(new GastoMostrar()
		{
			IdGasto = gasto.Id,
			FechaFormat = gasto.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " - ",
			Descripcion = gasto.Descripcion + ": ",
			ValorCurrency = FormatoMoneda(gasto.Valor),
			PagadoPorLabel = pagosBenef.PagadoPor,
			BeneficiadosLabel = pagosBenef.Beneficiados
		});
	}
	/// <summary>
	/// Keeps input order; a non-blank search keeps only descriptions containing the trimmed text,
	/// ignoring case.
	/// </summary>
	public static ObservableCollection<GastoMostrar> GetGastosMostrar(List<Gasto> gastos, string textMovimientoBuscar)
	{
		ObservableCollection<GastoMostrar> gastosMostrar = [];
		bool noFiltres = string.IsNullOrWhiteSpace(textMovimientoBuscar);

		for (int i = 0; i < gastos.Count; i++)
			if (noFiltres || gastos[i].Descripcion.Contains(textMovimientoBuscar.Trim(), StringComparison.OrdinalIgnoreCase))
				AgregarGastoMostrarFromGasto(gastos[i], gastosMostrar);

		return gastosMostrar;
	}
	/// <summary>
	/// For texto "ca" over Mercado, Casa, Carro, Mercado is taken first. Casa replaces it as a
	/// prefix match two longer, and Carro, three longer, loses. Exact matches are never chosen.
	/// </summary>
	public static string TextoMasParecido(string texto, List<string> textosComparar)
	{
		// Si el texto está vacío o la lista es nula o vacía, no hay nada que hacer.
		if (string.IsNullOrWhiteSpace(texto) || textosComparar == null || textosComparar.Count == 0)
			return "";

		// Guardamos la diferencia de longitud del candidato encontrado.
		int menorLongitud = int.MaxValue;
		string textoMasCercano = "";

		// Recorremos cada texto válido en la lista.
		foreach (var item in textosComparar)
		{
			// Comprobamos si el texto dado está contenido (ignorando mayúsculas y minúsculas) en la cadena actual.
			if (item.Contains(texto, StringComparison.OrdinalIgnoreCase))
			{
				// Si la cadena actual es igual al texto dado, se omite.
				if (!string.Equals(item, texto, StringComparison.OrdinalIgnoreCase))
				{
					int diferenciaDeCaracteres = item.Length - texto.Length;
					bool textoEmpiezaCandidatoNuevo = item.StartsWith(texto, StringComparison.OrdinalIgnoreCase);
					// The empty initial candidate never starts with the non-blank texto, so the
					// first containing item is always taken.
					bool textoEmpiezaCandidatoActual = textoMasCercano.StartsWith(texto, StringComparison.OrdinalIgnoreCase);

					// Se selecciona la cadena si:
					// - Empieza (ignorando mayúsculas/minúsculas) con el texto dado y el candidato actual no empieza con él o es más largo.
					//   (en caso de empate, conservar la primera encontrada, por eso se usa '<' en lugar de '<=')
					// - O, si el candidato actual no empieza con el texto y la cadena es más corta que cualquier candidato previo.
					if (textoEmpiezaCandidatoNuevo && (!textoEmpiezaCandidatoActual || diferenciaDeCaracteres < menorLongitud) ||
						!textoEmpiezaCandidatoActual && diferenciaDeCaracteres < menorLongitud)
					{
						menorLongitud = diferenciaDeCaracteres;
						textoMasCercano = item;
					}
				}
			}

			// Si ya hemos encontrado una cadena igual al texto dado, se termina la iteración.
			if (string.Equals(textoMasCercano, texto, StringComparison.OrdinalIgnoreCase))
				break;
		}
		return textoMasCercano;
	}

	/// <summary>
	/// Ownership is one id on the Hogar; read-only status is membership in IdsUsuariosSoloLectura.
	/// </summary>
	public static bool UsuarioEsPropietarioDeHogar(Usuario usuario, Hogar hogar) => usuario.Id == hogar.IdUsuarioPropietario;
	public static bool UsuarioEsSoloLecturaDeHogar(Usuario usuario, Hogar hogar) => hogar.IdsUsuariosSoloLectura.Contains(usuario.Id); 
	public static bool IdUsuarioEsSoloLecturaDeHogar(string idUsuario, Hogar hogar) => hogar.IdsUsuariosSoloLectura.Contains(idUsuario);
}
