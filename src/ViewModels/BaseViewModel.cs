/*
 * Base view model that provides change notification through `SetProperty` and a weakly held
 * `FinalizadoGeneral` event. Operations report their outcome type, a message and optional
 * follow-up data through that event. It also holds title, subtitle, busy and menu-visibility
 * state, plus two menu commands that do nothing while `IsBusy` is true. `ValidarInternet` reports
 * a missing connection through the same event.
 */
using AsyncAwaitBestPractices;
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private readonly WeakEventManager _finalizadoGeneralEventManager = new WeakEventManager();
        public event EventHandler<FinalizadoGeneralEventArgs> FinalizadoGeneral
        {
            add => _finalizadoGeneralEventManager.AddEventHandler(value);
            remove => _finalizadoGeneralEventManager.RemoveEventHandler(value);
        }

        /// <summary>
        /// When no follow-up data is given, null is passed through despite the null-forgiving
        /// operator, so listeners must handle a null `DatosEventoViewModelDespues`.
        /// </summary>
        protected void OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado tipoFinalizado, string mensaje, DatosEventoViewModel? datosEventoViewModelDespues = null)
        {
            _finalizadoGeneralEventManager.RaiseEvent(this, new FinalizadoGeneralEventArgs
            {
                Mensaje = mensaje,
                TipoFinalizado = tipoFinalizado,
                DatosEventoViewModelDespues = datosEventoViewModelDespues!
            }, nameof(FinalizadoGeneral));
        }

        private string _titulo = "";
        public string Titulo
        {
            get => _titulo;
            set { SetProperty(ref _titulo, value); }
        }

        private string _subTitulo = "";
        public string Subtitulo
        {
            get => _subTitulo;
            set { SetProperty(ref _subTitulo, value); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                SetProperty(ref _isBusy, value);
            }
        }

        private bool _menuVisible = false;
        public bool MenuVisible
        {
            get
            {
                return _menuVisible;

            }
            set
            {
                SetProperty(ref _menuVisible, value);
            }
        }

        /// <summary>
        /// Sets the property value and triggers the PropertyChanged event
        /// </summary>
        protected void SetProperty<T>(ref T backingStore, T value, Action? onChanged = null, [CallerMemberName] string propertyName = "")
        {
            // Equal values cause neither a store nor an event. For reference types such as lists,
            // the default comparer usually compares references.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return;

            backingStore = value;

            // `onChanged` runs after the new value is stored but before `PropertyChanged` is
            // raised.
            if (onChanged != null)
                onChanged();

            HandlePropertyChanged(propertyName);
        }

        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        protected void HandlePropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        //Usar siempre debajo de un IsBusy
        protected bool ValidarInternet(string msgComplemento, bool conMensaje = true, DatosEventoViewModel? datosEventoViewModelDespuesMensaje = null)
        {
            // With `conMensaje` false, a missing connection just returns false without raising any
            // event.
            if (!Utils.ConInternet())
            {
                if (conMensaje)
                {
                    // Example: `msgComplemento` "realizar la invitación" produces "No es posible
                    // realizar la invitación."
                    OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrInternet, "No es posible " + msgComplemento + ".", datosEventoViewModelDespuesMensaje);
                }
                return false;
            }

            return true;
        }


        public ICommand CambiarVisibilidadMenuCommand { get; }
        public ICommand OcultarMenuCommand { get; }

        public BaseViewModel()
        {
            // Both commands are .NET MAUI `Command` objects created once per instance, so bindings
            // can rely on the same command object.
            CambiarVisibilidadMenuCommand = new Microsoft.Maui.Controls.Command(() => { EjecutarCambiarVisibilidadMenu(); });
            OcultarMenuCommand = new Microsoft.Maui.Controls.Command(() => { EjecutarOcultarMenuCommand(); });
        }

        void EjecutarCambiarVisibilidadMenu()
        {
            if (IsBusy)
                return;

            // Toggles visibility, but is ignored while an operation is busy so the menu cannot
            // open during it.
            MenuVisible = !MenuVisible;
        }
        void EjecutarOcultarMenuCommand()
        {
            if (IsBusy)
                return;

            MenuVisible = false;
        }
    }
}
