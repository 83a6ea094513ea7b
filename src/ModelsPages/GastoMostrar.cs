/*
 * A display-only row for one expense, keyed by its id. The date, amount, payer label and
 * beneficiary label arrive already formatted as text, and every property is required at
 * construction.
 */
using CuentasClaras.ModelsPages;

namespace CuentasClaras.ModelsPages;

class GastoMostrar
{
    public required string IdGasto { get; set; }
    public required string FechaFormat { get; set; }
    public required string Descripcion { get; set; }
    public required string ValorCurrency { get; set; }
    public required string PagadoPorLabel { get; set; }
    public required string BeneficiadosLabel { get; set; }
}
