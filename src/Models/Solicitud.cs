/*
 * A request kept in a user's Solicitudes list. It names a group, the requesting user's name and
 * e-mail, the IdUsuarioHogarRegistrar entry and a date. Only the requester's id is optional; every
 * other property is required and must be set at construction.
 */
using Newtonsoft.Json;
using System;

namespace CuentasClaras.Models;

public class Solicitud
{
    [JsonProperty("idHogar")]
    public required string IdHogar { get; set; }

    [JsonProperty("nombreHogar")]
    public required string NombreHogar { get; set; }

    [JsonProperty("idUsuarioSolicitante")]
    public string? IdUsuarioSolicitante { get; set; }

    [JsonProperty("nombreUsuarioSolicitante")]
    public required string NombreUsuarioSolicitante { get; set; }

    [JsonProperty("emailUsuarioSolicitante")]
    public required string EmailUsuarioSolicitante { get; set; }

    [JsonProperty("idUsuarioHogarRegistrar")]
    public required string IdUsuarioHogarRegistrar { get; set; }

    [JsonProperty("fecha")]
    public required DateTime Fecha { get; set; }
}
