/*
 * An expense in a household, stored in SQLite and exchanged as JSON. SQLite cannot hold the payer
 * and beneficiary collections, so they are marked Ignore and persisted through the PagosJson and
 * BeneficiosJson string columns. Those columns serialize the lists when read and rebuild them when
 * written. The two label properties are display-only and are left out of both storage and JSON.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using SQLite;

namespace CuentasClaras.Models;

public class Gasto : BaseModel
{
  private string _idHogar = string.Empty;
  [JsonProperty("idHogar")]
  public string IdHogar
  {
    get => _idHogar;
    set
    {
      if (_idHogar == value)
        return;
      _idHogar = value;
      HandlePropertyChanged();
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
      HandlePropertyChanged();
    }
  }
  
  private DateTime _fecha;
  [JsonProperty("fecha")]
  public DateTime Fecha
  {
    get => _fecha;
    set
    {
      if (_fecha == value)
        return;
      _fecha = value;
      HandlePropertyChanged();
    }
  }

  private double _valor;
  [JsonProperty("valor")]
  public double Valor
  {
    get => _valor;
    set
    {
      if (_valor == value)
        return;
      _valor = value;
      HandlePropertyChanged();
    }
  }
  
  private string _pagadoPorLabel = string.Empty;
  [Ignore]
  [JsonIgnore]
  public string PagadoPorLabel
  {
    get => _pagadoPorLabel;
    set
    {
      if (_pagadoPorLabel == value)
        return;
      _pagadoPorLabel = value;
      HandlePropertyChanged();
    }
  }

  private string _beneficiadosLabel = string.Empty;
  [Ignore]
  [JsonIgnore]
  public string BeneficiadosLabel
  {
    get => _beneficiadosLabel;
    set
    {
      if (_beneficiadosLabel == value)
        return;
      _beneficiadosLabel = value;
      HandlePropertyChanged();
    }
  }
  
  /// <summary>
  /// Starts empty rather than null, so until it is reassigned PagosJson yields "[]".
  /// </summary>
  private ObservableCollection<DistribucionUsuario> _pagos = new();
  [Ignore]
  [JsonProperty("pagos")]
  public ObservableCollection<DistribucionUsuario> Pagos
  {
    get => _pagos;
    set
    {
      // This is a reference comparison: assigning a different collection with the same items still
      // notifies, while adding to or removing from the current collection raises no notification
      // here.
      if (_pagos == value)
        return;
      _pagos = value;
      HandlePropertyChanged();
    }
  }
  
  private ObservableCollection<DistribucionUsuario> _beneficios = new();
  [Ignore]
  [JsonProperty("beneficios")]
  public ObservableCollection<DistribucionUsuario> Beneficios
  {
    get => _beneficios;
    set
    {
      if (_beneficios == value)
        return;
      _beneficios = value;
      HandlePropertyChanged();
    }
  }
  
  /// <summary>
  /// Carries no Ignore or JsonIgnore, so it becomes the SQLite column and is also written to JSON
  /// beside the pagos array.
  /// </summary>
  public string PagosJson { 
    get => JsonConvert.SerializeObject(Pagos); 
    // Null or empty text gives an empty list, as does the JSON text null, which deserializes to
    // null and hits the fallback; the result goes through the Pagos setter, so listeners are
    // notified.
    set => Pagos = !string.IsNullOrEmpty(value) ? (JsonConvert.DeserializeObject<ObservableCollection<DistribucionUsuario>>(value) ?? new ObservableCollection<DistribucionUsuario>()) : new ObservableCollection<DistribucionUsuario>();
  }
  /// <summary>
  /// Does the same round trip for beneficiaries; every read serializes the whole list again.
  /// </summary>
  public string BeneficiosJson { 
    get => JsonConvert.SerializeObject(Beneficios); 
    set => Beneficios = !string.IsNullOrEmpty(value) ? (JsonConvert.DeserializeObject<ObservableCollection<DistribucionUsuario>>(value) ?? new ObservableCollection<DistribucionUsuario>()) : new ObservableCollection<DistribucionUsuario>();
  }
}
