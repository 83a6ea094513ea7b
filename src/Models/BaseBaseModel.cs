/*
 * Raises INotifyPropertyChanged notifications for derived models; setters call
 * HandlePropertyChanged, which fills in the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CuentasClaras.Models;

public  class BaseBaseModel : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

  protected void HandlePropertyChanged([CallerMemberName] string propertyName = "")
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
}
