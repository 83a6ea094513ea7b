namespace CuentasClaras.ClasesAux;

class Validacion
{
	/// <summary>
	/// Mensaje tells why the validation failed; it can be empty when Validado is true.
	/// </summary>
	public bool Validado { get; set; }
	public string? Mensaje { get; set; }
}
