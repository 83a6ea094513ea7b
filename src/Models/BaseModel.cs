/*
 * Gives each stored and serialized model a string key, an etag and a timestamp, each raising a
 * change notification only when the new value differs.
 */
using Newtonsoft.Json;
using SQLite;

namespace CuentasClaras.Models;

public class BaseModel : BaseBaseModel
{
	/// <summary>
	/// Each new instance gets a fresh GUID string, so an unsaved object already has a unique key
	/// before anything is assigned.
	/// </summary>
	private string _id = Guid.NewGuid().ToString();
  
  [PrimaryKey]
  [JsonProperty("id")]
  public string Id
  {
    get => _id;
    set
    {
      if (_id == value)
        return;
      _id = value;
      HandlePropertyChanged();
    }
  }

  private string _etag = string.Empty;
  [JsonProperty("_etag")]
  public string Etag
  {
    get => _etag;
    set
    {
      if (_etag == value)
        return;
      _etag = value;
      HandlePropertyChanged();
    }
  }

  private int _timeStamp;
  [JsonProperty(PropertyName = "_ts")]
  public virtual int TimeStamp
  {
    get => _timeStamp;
    set
    {
      if (_timeStamp == value)
        return;
      _timeStamp = value;
      HandlePropertyChanged();
    }
  }
}
