/*
 * Plain JSON contract for a household confirmation: the required modifiers force all seven
 * properties to be set when the object is created, and it raises no change notifications.
 */
using Newtonsoft.Json;

namespace CuentasClaras.Models;

public class Confirmacion
{
	 [JsonProperty("idHogar")]
	public required string IdHogar { get; set; }
    
    [JsonProperty("nombreHogar")]
    public required string NombreHogar { get; set; }

    [JsonProperty("idNuevoUsuario")]
    public required string IdNuevoUsuario { get; set; }
    
    [JsonProperty("nombreNuevoUsuario")]
    public required string NombreNuevoUsuario { get; set; }
    
    [JsonProperty("emailNuevoUsuario")]
    public required string EmailNuevoUsuario { get; set; }
    
    [JsonProperty("fecha")]
    public required DateTime Fecha { get; set; }
    
    [JsonProperty("tipo")]
    public required TipoConfirmacion Tipo { get; set; }
    
    public enum TipoConfirmacion
    {
      /// <summary>
      /// Explicit values fix the numbers written to JSON, since Newtonsoft serializes enums as
      /// integers unless a string converter is used.
      /// </summary>
      AceptacionHogar = 0,
      SalidaHogar = 1,
    }
}
