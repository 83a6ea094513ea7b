/*
 * Holds a lookup result of type T plus found and read-error flags.
 */
using CuentasClaras.Models;

namespace CuentasClaras.ClasesAux;

class BaseModelEncontrado<T>
{
	public T BaseModel { get; set; }

	public bool Encontrado { get; set; }
	public bool OtroErrorLectura { get; set; }
}
