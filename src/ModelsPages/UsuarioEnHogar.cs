/*
 * Holds per-member display state for a group, extending UsuarioIdNombre. It adds an optional
 * e-mail, plus visibility flags and labels for the rename, registration, read-only and delete
 * actions. The rename column span is required and must be set when an instance is created.
 */
using CuentasClaras.ClasesAux;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace CuentasClaras.ModelsPages;

class UsuarioEnHogar : UsuarioIdNombre
{
    public string? Email { get; set; }
    public bool RenombrarVisible { get; set; }
    public bool RegistroVisible { get; set; }
    public string? RegistroLabel { get; set; }
    public bool SolicitudRegistroExistente { get; set; }
    public bool OperacionSoloLecturaVisible { get; set; }
    public string? SoloLecturaLabel { get; set; }
    public bool BorrarVisible { get; set; }
    public required int RenombrarColumnSpan { get; set; }
    public bool SinOperacionVisible { get; set; }
}
