/*
 * One user's share of an expense: user id, display name and amount, each notifying bindings when
 * it changes, with no key of its own.
 */
using Newtonsoft.Json;

namespace CuentasClaras.Models;

public class DistribucionUsuario : BaseBaseModel
{
  private string _idUsuario = string.Empty;
  [JsonProperty("idUsuario")]
  public string IdUsuario
  {
    get => _idUsuario;
    set
    {
      if (_idUsuario == value)
        return;
      _idUsuario = value;
      HandlePropertyChanged();
    }
  }

  private string _nombreUsuario = string.Empty;
  [JsonProperty("nombreUsuario")]
  public string NombreUsuario
  {
    get => _nombreUsuario;
    set
    {
      if (_nombreUsuario == value)
        return;
      _nombreUsuario = value;
      HandlePropertyChanged();
    }
  }

  private double _valorUsuario;
  [JsonProperty("valorUsuario")]
  public double ValorUsuario
  {
    get => _valorUsuario;
    set
    {
      // This is an exact double comparison; NaN never equals itself, so assigning NaN again still
      // raises a notification.
      if (_valorUsuario == value)
        return;
      _valorUsuario = value;
      HandlePropertyChanged();
    }
  }

  /// <summary>
  /// Names the two kinds of distribution, payments and benefits.
  /// </summary>
  public enum TipoDistribucionUsuario
  {
    Pagos,
    Beneficios,
  }
}
