/*
 * Models a group that is stored as a JSON document and in a local SQLite table. Through the base
 * class, it raises change notifications only when a property's value actually changes. SQLite
 * ignores the list properties and stores them through string companions that hold each list as
 * JSON. Those companions are hidden from the JSON document, so the lists are not written twice.
 * ActualizarDesde copies writable public properties from another instance into this one, so
 * existing references to this object keep working.
 */
using CuentasClaras.Generales;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CuentasClaras.Models;

public class Hogar : BaseModel
{
    private bool _borrado;
    [JsonProperty("borrado")]
    public bool Borrado
    {
        get => _borrado;
        set
        {
            // Each setter returns early on an equal value, so HandlePropertyChanged fires only on
            // a real change.
            if (_borrado == value)
                return;

            _borrado = value;
            HandlePropertyChanged(nameof(Borrado));
        }
    }

    private bool _historico;
    [JsonProperty("historico")]
    public bool Historico
    {
        get => _historico;
        set
        {
            if (_historico == value)
                return;

            _historico = value;
            HandlePropertyChanged(nameof(Historico));
        }
    }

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

    private string _descripcion = string.Empty;
    [JsonProperty("descripcion")]
    public string Descripcion
    {
        get => _descripcion;
        set
        {
            if (_descripcion == value)
                return;

            _descripcion = value;
            HandlePropertyChanged(nameof(Descripcion));
        }
    }

    private bool _beneficiosRep;
    [JsonProperty("beneficiosRep")]
    public bool BeneficiosRep
    {
        get => _beneficiosRep;
        set
        {
            if (_beneficiosRep == value)
                return;

            _beneficiosRep = value;
            HandlePropertyChanged(nameof(BeneficiosRep));
        }
    }

    [SQLite.Ignore]
    [JsonProperty("idsUsuarios")]
    public List<string> IdsUsuarios
    {
        get => _idsUsuarios;
        set
        {
            // List setters compare references. Adding to or removing from the current list in
            // place never raises a notification; only assigning a different list does.
            if (_idsUsuarios == value)
                return;

            _idsUsuarios = value;
            HandlePropertyChanged(nameof(IdsUsuarios));
        }
    }

    [SQLite.Ignore]
    [JsonProperty("nombresUsuarios")]
    public List<string> NombresUsuarios
    {
        get => _nombresUsuarios;
        set
        {
            if (_nombresUsuarios == value)
                return;

            _nombresUsuarios = value;
            HandlePropertyChanged(nameof(NombresUsuarios));
        }
    }

    /// <summary>
    /// Both lists start empty, so their getters return null only if null is assigned.
    /// </summary>
    private List<string> _idsUsuarios = [];
    private List<string> _nombresUsuarios = [];

    private string _idUsuarioPropietario = string.Empty;
    [SQLite.Ignore]
    [JsonProperty("idUsuarioPropietario")]
    public string IdUsuarioPropietario
    {
        get => _idUsuarioPropietario;
        set
        {
            if (_idUsuarioPropietario == value)
                return;

            _idUsuarioPropietario = value;
            HandlePropertyChanged(nameof(IdUsuarioPropietario));
        }
    }

    private List<string> _idsUsuariosSoloLectura = [];
    [SQLite.Ignore]
    [JsonProperty("idsUsuariosSoloLectura")]
    public List<string> IdsUsuariosSoloLectura
    {
        get => _idsUsuariosSoloLectura;
        set
        {
            if (_idsUsuariosSoloLectura == value)
                return;

            _idsUsuariosSoloLectura = value;
            HandlePropertyChanged(nameof(IdsUsuariosSoloLectura));
        }
    }

    private List<string> _reemplazosIdUsuarioEnProceso = [];
    [SQLite.Ignore]
    [JsonProperty("reemplazosIdUsuarioEnProceso")]
    public List<string> ReemplazosIdUsuarioEnProceso
    {
        get => _reemplazosIdUsuarioEnProceso;
        set
        {
            if (_reemplazosIdUsuarioEnProceso == value)
                return;

            _reemplazosIdUsuarioEnProceso = value;
            HandlePropertyChanged(nameof(ReemplazosIdUsuarioEnProceso));
        }
    }


    /// <summary>
    /// The getter writes the list as a JSON array, such as ["a","b"]. The setter turns null, an
    /// empty string or the JSON literal null into an empty list, and malformed JSON throws from
    /// DeserializeObject.
    /// </summary>
    [JsonIgnore]
    public string IdsUsuariosJson
    {
        get => JsonConvert.SerializeObject(IdsUsuarios);
        set => IdsUsuarios = !string.IsNullOrEmpty(value) ? JsonConvert.DeserializeObject<List<string>>(value) ?? [] : [];
    }

    [JsonIgnore]
    public string NombresUsuariosJson
    {
        get => JsonConvert.SerializeObject(NombresUsuarios);
        set => NombresUsuarios = !string.IsNullOrEmpty(value) ? JsonConvert.DeserializeObject<List<string>>(value) ?? [] : [];
    }

    [JsonIgnore]
    public string IdsUsuariosSoloLecturaJson
    {
        get => JsonConvert.SerializeObject(IdsUsuariosSoloLectura);
        set => IdsUsuariosSoloLectura = !string.IsNullOrEmpty(value) ? JsonConvert.DeserializeObject<List<string>>(value) ?? [] : [];
    }

    [JsonIgnore]
    public string ReemplazosIdUsuarioEnProcesoJson
    {
        get => JsonConvert.SerializeObject(ReemplazosIdUsuarioEnProceso);
        set => ReemplazosIdUsuarioEnProceso = !string.IsNullOrEmpty(value) ? JsonConvert.DeserializeObject<List<string>>(value) ?? [] : [];
    }

    /// <summary>
    /// Excluded from both JSON and SQLite, so it holds a value only when set at run time and is
    /// null otherwise.
    /// </summary>
    [JsonIgnore]
    [SQLite.Ignore]
    public int? NumGastos { get; set; }

    public void ActualizarDesde(Hogar otroHogar)
    {
        // Inherited public properties, the Json companions and NumGastos are copied too, so each
        // list may be assigned twice: once directly and once by reparsing its JSON. The last
        // assignment wins, and GetProperties does not guarantee an order. A list assigned directly
        // is the same instance as otroHogar's, so later in-place changes show in both objects.
        foreach (var prop in typeof(Hogar).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (prop.CanWrite)
            {
                var value = prop.GetValue(otroHogar);
                prop.SetValue(this, value);
            }
        }
    }
}
