/*
 * Holds the paid-by and beneficiaries label texts built by
 * Utils.GetLabelsPagadoPorAndBeneficiados.
 */
namespace CuentasClaras.ClasesAux;

class LabelsPagadoPorAndBeneficiados
{
	public required string PagadoPor { get; set; }
	public required string Beneficiados { get; set; }
}
