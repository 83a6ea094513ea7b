/*
 * A user document holding a name, an e-mail, a password field, Solicitud entries, confirmations
 * and IdUsuarioSolicitudRegistroEnviada. As in Hogar, setters notify only on a change, and list
 * setters compare references. Changing Solicitudes or Confirmaciones in place therefore raises no
 * notification.
 */
using CuentasClaras.Generales;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CuentasClaras.Models;

public class Usuario : BaseModel
{

    private string _nombre = string.Empty;
    [JsonProperty("nombre")]
    public string Nombre
    {
        get => _nombre;
        set
        {
            if (_nombre == value)
                return;

            _nombre = value;
            HandlePropertyChanged(nameof(Nombre));
        }
    }

    private string _email = string.Empty;
    [JsonProperty("email")]
    public string Email
    {
        get => _email;
        set
        {
            if (_email == value)
                return;

            _email = value;
            HandlePropertyChanged(nameof(Email));
        }
    }

    private string _password = string.Empty;
    /// <summary>
    /// Stored and serialized as given; this class does not hash or encrypt the value.
    /// </summary>
    [JsonProperty("password")]
    public string Password
    {
        get => _password;
        set
        {
            if (_password == value)
                return;

            _password = value;
            HandlePropertyChanged(nameof(Password));
        }
    }

    private List<Solicitud> _solicitudes = [];
    [JsonProperty("solicitudes")]
    public List<Solicitud> Solicitudes
    {
        get => _solicitudes;
        set
        {
            if (_solicitudes == value)
                return;

            _solicitudes = value;
            HandlePropertyChanged(nameof(Solicitudes));
        }
    }

    private List<Confirmacion> _confirmaciones = [];
    [JsonProperty("confirmaciones")]
    public List<Confirmacion> Confirmaciones
    {
        get => _confirmaciones;
        set
        {
            if (_confirmaciones == value)
                return;

            _confirmaciones = value;
            HandlePropertyChanged(nameof(Confirmaciones));
        }
    }

    /// <summary>
    /// Unlike the other string fields this one has no initializer, so it is null until assigned
    /// even though its type is non-nullable.
    /// </summary>
    private string _idUsuarioSolicitudRegistroEnviada;
    [JsonProperty("idUsuarioSolicitudRegistroEnviada")]
    public string IdUsuarioSolicitudRegistroEnviada
    {
        get => _idUsuarioSolicitudRegistroEnviada;
        set
        {
            if (_idUsuarioSolicitudRegistroEnviada == value)
                return;

            _idUsuarioSolicitudRegistroEnviada = value;
            HandlePropertyChanged(nameof(IdUsuarioSolicitudRegistroEnviada));
        }
    }
}
