/*
 * Carries an operation's outcome: a TiposFinalizado kind, either Ok or one of several error
 * categories, and a required message. It can also carry a view model, method name and arguments
 * bundled as DatosEventoViewModel.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.Models;
using CuentasClaras.ModelsPages;
using System.Text.Json.Serialization;
using static CuentasClaras.ClasesEventArgs.FinalizadoGeneralEventArgs;

namespace CuentasClaras.ClasesEventArgs;

public class FinalizadoGeneralEventArgs
{
	public enum TiposFinalizado
	{
		Ok,
		ErrValidacion,
		ErrException,
		ErrRwBd,
		ErrExceptionBd,
		ErrInternet,
		ErrEmail,
		ErrBrowser
	}
	public required TiposFinalizado TipoFinalizado { get; set; }
	public required string Mensaje { get; set; }

	public DatosEventoViewModel? DatosEventoViewModelDespues { get; set; }
}
