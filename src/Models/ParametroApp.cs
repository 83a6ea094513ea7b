/*
 * One app parameter, stored as a code and a text value in the ParametrosApp container.
 */
using Newtonsoft.Json;

namespace CuentasClaras.Models;

class ParametroApp : BaseModel
{
    [JsonProperty("codigo")]
    public required string Codigo { get; set; }

    [JsonProperty("valor")]
    public required string Valor { get; set; }
}
