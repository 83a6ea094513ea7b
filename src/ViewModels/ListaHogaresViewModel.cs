/*
 * Backs the groups list by splitting App.HogaresUsuarioAutenticado into active, historical and
 * deleted lists, each sorted by Nombre, and lets the user restore a deleted group. A
 * user-triggered refresh first reloads that cache from CosmosDb; an automatic one only re-splits
 * what is cached. Restoring reads the group's current record, clears Borrado, writes it back,
 * updates the App cache, raises RestaurarHogarCompletado and then re-splits the list without
 * reloading. Both commands share IsBusy as a reentry guard.
 */
using AsyncAwaitBestPractices;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Models;
using CuentasClaras.Services;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using WeakEventManager = AsyncAwaitBestPractices.WeakEventManager;

namespace CuentasClaras.ViewModels
{
    class ListaHogaresViewModel : BaseViewModel
    {
        #region ListaHogaresViewModel: Eventos
        public event EventHandler RestaurarHogarCompletado
        {
            add => _RestaurarHogarCompletadoEventManager.AddEventHandler(value);
            remove => _RestaurarHogarCompletadoEventManager.RemoveEventHandler(value);
        }
        readonly WeakEventManager _RestaurarHogarCompletadoEventManager = new WeakEventManager();
        void OnRestaurarHogarCompletado() => _RestaurarHogarCompletadoEventManager.RaiseEvent(this, EventArgs.Empty, nameof(RestaurarHogarCompletado));
        #endregion

        #region ListaHogaresViewModel: Parámetros capturados, calculados o predeterminados por el usuario
        #endregion

        #region ListaHogaresViewModel: Propiedades
        private List<Hogar> _hogares = new List<Hogar>();
        public List<Hogar> Hogares { get => _hogares; set => SetProperty(ref _hogares, value); }

        private List<Hogar> _hogaresHistoricos = new List<Hogar>();
        public List<Hogar> HogaresHistoricos { get => _hogaresHistoricos; set => SetProperty(ref _hogaresHistoricos, value); }

        private List<Hogar> _hogaresBorrados = new List<Hogar>();
        public List<Hogar> HogaresBorrados { get => _hogaresBorrados; set => SetProperty(ref _hogaresBorrados, value); }

        private string _textEstadoLista = string.Empty;
        public string TextEstadoLista { get => _textEstadoLista; set => SetProperty(ref _textEstadoLista, value); }

        private bool _visibleEstadoLista;
        public bool VisibleEstadoLista { get => _visibleEstadoLista; set => SetProperty(ref _visibleEstadoLista, value); }
        #endregion

        #region ListaHogaresViewModel: Comandos
        public ICommand RefrescarListaCommand { get; }
        public ICommand RestaurarHogarCommand { get; }
        #endregion

        public ListaHogaresViewModel()
        {
            //Textos iniciales
            TextEstadoLista = "Cargando la lista de grupos...";

            //Comandos
            RefrescarListaCommand = new Command<bool>(async (x) => await EjecutarRefrescarListaCommand(x));
            // The command parameter is the group the user chose to restore; it must not be null,
            // since its Nombre and Id are read.
            RestaurarHogarCommand = new Command<Hogar>(async (x) => await EjecutarRestaurarHogarCommand(x));

            //Títulos
            Titulo = "Grupos";
            Subtitulo = "Tus grupos";
        }

        async Task EjecutarRefrescarListaCommand(bool porUsuario)
        {
            //Verificar parámetros de entrada
            if (IsBusy)
                return;

            string msgComplementoErr = "cargar los grupos";
            if (!ValidarInternet(msgComplementoErr, porUsuario) && porUsuario)
                return;

            IsBusy = true;
            try
            {
                // Only a user-triggered refresh hits the database; with false the existing cache
                // is regrouped as it is.
                if (porUsuario)
                    App.HogaresUsuarioAutenticado = await CosmosDb.GetHogaresUsuario(App.UsuarioAutenticado.Id).ConfigureAwait(false);

                // The filters overlap: a group with both Historico and Borrado set appears in
                // HogaresHistoricos and in HogaresBorrados, while Hogares holds only groups with
                // neither flag.
                Hogares = App.HogaresUsuarioAutenticado.Where(x => !x.Historico && !x.Borrado).OrderBy(x => x.Nombre).ToList();
                HogaresHistoricos = App.HogaresUsuarioAutenticado.Where(x => x.Historico).OrderBy(x => x.Nombre).ToList();
                HogaresBorrados = App.HogaresUsuarioAutenticado.Where(x => x.Borrado).OrderBy(x => x.Nombre).ToList();
                // The status message is shown only when all three lists are empty.
                if (Hogares.Count + HogaresHistoricos.Count + HogaresBorrados.Count > 0)
                {
                    VisibleEstadoLista = false;
                }
                else
                {
                    TextEstadoLista = "No perteneces a ningún grupo, agrega uno nuevo o espera a que alguien te invite a alguno.";
                    VisibleEstadoLista = true;
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrException,
                    msgComplementoErr + ": " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        async Task EjecutarRestaurarHogarCommand(Hogar hogar)
        {
            if (IsBusy)
                return;

            string msgComplementoErr = "restaurar el grupo '" + hogar.Nombre + "'";
            if (!ValidarInternet(msgComplementoErr))
                return;

            IsBusy = true;
            try
            {
                // The group's Id is passed both as item id and as the second key argument.
                var hogarEncontrado = await CosmosDb.GetItemDetalleEncontrado<Hogar>(hogar.Id, hogar.Id).ConfigureAwait(false);
                bool refresarLista = false;
                if (hogarEncontrado.Encontrado)
                {
                    hogarEncontrado.BaseModel.Borrado = false;
                    // The value returned by ActualizarItem is handed to
                    // App.ActualizarHogar_HogaresUsuarioAutenticado, so the cache holds what was
                    // written.
                    App.ActualizarHogar_HogaresUsuarioAutenticado(await CosmosDb.ActualizarItem(hogarEncontrado.BaseModel, hogarEncontrado.BaseModel.Id).ConfigureAwait(false));
                    OnRestaurarHogarCompletado();

                    refresarLista = true;
                }
                else
                {
                    // OtroErrorLectura separates a failed read from a missing record; on a failed
                    // read the cache is left as is and the list is not refreshed.
                    if (hogarEncontrado.OtroErrorLectura)
                    {
                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrRwBd,
                            "obtener los datos actuales del grupo.");
                    }
                    else
                    {
                        refresarLista = true;
                        // The group no longer exists, so it is dropped from the cache to keep the
                        // regrouped list from showing it.
                        App.HogaresUsuarioAutenticado.RemoveAt(App.HogaresUsuarioAutenticado.FindIndex(x => x.Id == hogar.Id));

                        OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion,
                            "El grupo ya no existe en la base de datos");
                    }
                }

                if (refresarLista)
                {
                    // IsBusy is cleared first because EjecutarRefrescarListaCommand returns at
                    // once while busy; false regroups the cache without another database read.
                    IsBusy = false;
                    await EjecutarRefrescarListaCommand(false);
                }
            }
            catch (Exception ex)
            {
                OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrException,
                    msgComplementoErr + ": " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
