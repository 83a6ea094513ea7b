/*
 * View model for a simple text page. It shows the title, subtitle and paragraphs passed to its
 * constructor. A command opens the developer's web page in the browser and reports a failure to
 * open it as a browser error. IsBusy stops repeated taps from launching the browser twice.
 */
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.ModelsPages;
using CuentasClaras.Services;

namespace CuentasClaras.ViewModels
{
    public class ParrafosViewModel : BaseViewModel
    {
        #region Private
        List<string> _parrafos = new();
        #endregion

        #region Publics
        public List<string> Parrafos
        {
            get => _parrafos;
            set => SetProperty(ref _parrafos, value);
        }

        public System.Windows.Input.ICommand ContactarDesarrolladorCommand { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// This overload leaves ContactarDesarrolladorCommand null and Parrafos empty.
        /// </summary>
        public ParrafosViewModel()
        { }
        public ParrafosViewModel(string titulo, string subtitulo, List<string> parrafos)
        {
            Parrafos = parrafos;

            Titulo = titulo;
            Subtitulo = subtitulo;

            ContactarDesarrolladorCommand = new Command(async () => await EjecutarContactarDesarrolladorCommand());
        }
        #endregion

        #region Metodos
        async Task EjecutarContactarDesarrolladorCommand()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // The busy flag stays set while the browser launch is awaited.
                await BrowserServices.OpenBrowser(ConstApp.UriDesarrollador);
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrBrowser, "ir a la página WEB: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion
    }
}
