/*
 * Two flags: whether the Hogar was deleted and whether movement details are included.
 */
namespace CuentasClaras.ClasesAux;

class ParamsEnviarEmailBalance
{
	public bool HogarBorrado { get; set; }
	public bool IncluirDetalleMovimientos { get; set; }
}
