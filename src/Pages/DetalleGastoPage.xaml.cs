using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Converters;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.ViewModels;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CuentasClaras.Pages;

public partial class DetalleGastoPage : ContentPage
{
    /// <summary>
    /// Serves as the binding context and holds the shared state every handler reads and writes:
    /// Gasto, Hogar, Nuevo, Sugerencia and the two change flags.
    /// </summary>
    private readonly DetalleGastoViewModel _viewModel;
    public DetalleGastoPage(string idUsuarioAutenticado, Hogar hogar, Gasto gasto, bool nuevo,
        bool offline = false, List<string> nombresOtrosGastosHogar = null)
    {
        InitializeComponent();

        _viewModel = new DetalleGastoViewModel(idUsuarioAutenticado, hogar, gasto, nuevo,
            offline, nombresOtrosGastosHogar ?? new List<string>());
        _viewModel.FinalizadoGeneral += App.Handle_FinalizadoGeneral;
        _viewModel.HogarEliminadoEnBdOrMarcadoHistorico += Handle_HogarEliminadoEnBdOrMarcadoHistorico;
        _viewModel.GuardarCompletado += Handle_GuardarCompletado;
        _viewModel.BorrarCompletado += Handle_BorrarCompletado;
        _viewModel.SugerenciaCompletado += Handle_SugerenciaCompletado;

        // Every change on the expense or on one of its distribution items marks the page as having
        // unsaved changes. Only items present in the lists at this point receive the handler.
        _viewModel.Gasto.PropertyChanged += Handle_GastoPropertyChanged;
        foreach (DistribucionUsuario pago in _viewModel.Gasto.Pagos)
        {
            pago.PropertyChanged += Handle_PagoOrGastoChanged;
        }
        foreach (DistribucionUsuario beneficio in _viewModel.Gasto.Beneficios)
        {
            beneficio.PropertyChanged += Handle_PagoOrGastoChanged;
        }

        // The entries created below use binding paths rooted at Gasto, so they resolve against
        // this view model.
        BindingContext = _viewModel;

        ProcesarPagosOrBeneficios(GridPagos, _viewModel.Gasto.Pagos, DistribucionUsuario.TipoDistribucionUsuario.Pagos);
        ProcesarPagosOrBeneficios(GridBeneficios, _viewModel.Gasto.Beneficios, DistribucionUsuario.TipoDistribucionUsuario.Beneficios);

        if (nuevo)
        {
            // A new expense has nothing stored to delete, so its delete toolbar item is removed.
            ToolbarItems.Remove((ToolbarItem)FindByName("ToolbarItemBorrar"));
        }
    }

    /// <summary>
    /// Returning true cancels the default back navigation, so ConfirmarSalida must pop the page
    /// itself.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        ConfirmarSalida();

        return true;
    }

    private void Handle_HogarEliminadoEnBdOrMarcadoHistorico(object sender, EventArgs e)
    {
        Dispatcher.DispatchAsync(async () =>
        {
            // Removes the page just below this one and then pops this page, which takes the user
            // back two levels. There must be at least two pages on the stack.
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            await Navigation.PopAsync();
        });
    }

    private async void Handle_GuardarCompletado(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void Handle_BorrarCompletado(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private void Handle_SugerenciaCompletado(object sender, EventArgs e)
    {
        Dispatcher.Dispatch(() =>
        {
            // Shows the suggestion only when the view model produced a non-blank one.
            _viewModel.SugerenciaVisible = !string.IsNullOrWhiteSpace(_viewModel.Sugerencia);
        });
    }

    private void Borrar_Clicked(object sender, EventArgs e)
    {
        if(IsBusy)
        {
            return;
        }

        Dispatcher.DispatchAsync(async () =>
        {
            // Deleting a new expense simply leaves the page. An existing expense needs
            // confirmation first, and BorrarCommand's completion raises BorrarCompletado, which
            // pops the page.
            if(_viewModel.Nuevo)
            {
                await Navigation.PopAsync();
            }
            else
            {
                if (await DisplayAlert(ConstApp.AlertTituloConfirmacion, "¿Estás seguro de querer borrar este movimiento?", "Sí", "No"))
                {
                    _viewModel.BorrarCommand.Execute(null);
                }
            }
        });
    }

    private void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {
        Dispatcher.Dispatch(() => {
            Entry entry = (Entry)sender;
            // Acts only while the entry has focus, so text pushed in by bindings to other entries
            // is ignored. Typing in any entry except EntryValor counts as a manual distribution
            // edit, and that stops the automatic fill in Handle_GastoPropertyChanged.
            if (entry.IsFocused)
            {
                entry.CursorPosition = entry.Text.Length;
                if (!entry.Equals(EntryValor))
                {
                    _viewModel.CambiosRealizadosEnPagosOrGastos = true;
                }
            }
        });
    }

    private void Entry_Focused(object sender, FocusEventArgs e)
    {
        Dispatcher.Dispatch(() =>
        {
            Entry entry = (Entry)sender;
            // Selects all text on focus so typing replaces it. The description entry is skipped
            // while it is blank.
            if (!entry.Equals(EntryDescripcion) || !string.IsNullOrWhiteSpace(entry.Text))
            {
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text.Length;
            }
        });
    }

    private void Handle_GastoPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        Dispatcher.Dispatch(() =>
        {
            if (e.PropertyName == nameof(Gasto.Valor))
            {
                // Automatic fill runs only for a new expense with a positive value and no manual
                // distribution edits. Example: with value 100, two users and BeneficiosRep off,
                // the signed-in user pays 100 and the other user pays 0. The other user then
                // benefits 100 and the signed-in user benefits 0.
                if (_viewModel.Gasto.Valor > 0 && _viewModel.Nuevo && !_viewModel.CambiosRealizadosEnPagosOrGastos)
                {
                    _viewModel.Gasto.Pagos.FirstOrDefault(x => x.IdUsuario == _viewModel.IdUsuarioAutenticado).ValorUsuario = _viewModel.Gasto.Valor;
                    _viewModel.Gasto.Pagos.Where(x => x.IdUsuario != _viewModel.IdUsuarioAutenticado).ToList().ForEach(x => { x.ValorUsuario = 0; });
                    if (_viewModel.Hogar.BeneficiosRep)
                    {
                        DistribuirValor(_viewModel.Gasto.Beneficios);
                    }
                    else
                    {
                        // When BeneficiosRep is off and the household has any count other than two
                        // users, the benefits are left unchanged.
                        if (_viewModel.Hogar.IdsUsuarios.Count == 2)
                        {
                            _viewModel.Gasto.Beneficios.FirstOrDefault(x => x.IdUsuario != _viewModel.IdUsuarioAutenticado).ValorUsuario = _viewModel.Gasto.Valor;
                            _viewModel.Gasto.Beneficios.FirstOrDefault(x => x.IdUsuario == _viewModel.IdUsuarioAutenticado).ValorUsuario = 0;
                        }
                    }

                }
            }
            // Any expense property change marks unsaved changes, not only a change to Valor.
            _viewModel.CambiosRealizados = true;
        });
    }

    private void Handle_PagoOrGastoChanged(object sender, PropertyChangedEventArgs e)
    {
        // Sets only a flag, so no dispatch is needed here.
        _viewModel.CambiosRealizados = true;
    }

    private void Descripcion_TextChanged(object sender, TextChangedEventArgs e)
    {
        Dispatcher.Dispatch(() =>
        {
            // A blank description hides the suggestion. Otherwise SugerenciaCommand looks one up,
            // and its completion raises SugerenciaCompletado to update visibility.
            if (string.IsNullOrWhiteSpace(_viewModel.Gasto.Descripcion))
            {
                _viewModel.SugerenciaVisible = false;
            }
            else
            {
                _viewModel.SugerenciaCommand.Execute(null);
            }
        });
    }

    private void PasarSugerencia_Tapped(object sender, EventArgs e)
    {
        if(_viewModel.IsBusy)
        {
            return;
        }

        Dispatcher.Dispatch(() =>
        {
            // Copies the suggestion into the description, then clears and hides it. The
            // description change triggers Descripcion_TextChanged again.
            _viewModel.Gasto.Descripcion = _viewModel.Sugerencia;
            _viewModel.Sugerencia = "";
            _viewModel.SugerenciaVisible = false;
        });
    }

    private void LabelTodo_Tapped(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        Utils.SimularClickLabel((Label)sender);

        Dispatcher.Dispatch(() => {
            Label label = (Label)sender;
            // AutomationId is the list type name followed by the item index, as set in
            // ProcesarPagosOrBeneficios. Example: "Pagos1" takes the Pagos branch and parses index
            // 1. All amounts in that list are zeroed, then the tapped user gets the whole value.
            if (label.AutomationId.StartsWith(DistribucionUsuario.TipoDistribucionUsuario.Pagos.ToString()))
            {
                foreach (DistribucionUsuario pago in _viewModel.Gasto.Pagos)
                {
                    pago.ValorUsuario = 0;
                }
                int posicion = Convert.ToInt32(label.AutomationId.Substring(DistribucionUsuario.TipoDistribucionUsuario.Pagos.ToString().Length,
                    label.AutomationId.Length - DistribucionUsuario.TipoDistribucionUsuario.Pagos.ToString().Length));
                _viewModel.Gasto.Pagos[posicion].ValorUsuario = _viewModel.Gasto.Valor;

                // With two payers, posicion * -1 + 1 maps 0 to 1 and 1 to 0. The other user
                // therefore receives the whole benefit and the payer receives none.
                if(_viewModel.Nuevo && !_viewModel.Hogar.BeneficiosRep)
                {
                    if(_viewModel.Gasto.Pagos.Count == 2)
                    {
                        _viewModel.Gasto.Beneficios[posicion].ValorUsuario = 0;
                        _viewModel.Gasto.Beneficios[posicion * -1 + 1].ValorUsuario = _viewModel.Gasto.Valor;
                    }
                }
            }
            else
            {
                foreach (DistribucionUsuario beneficio in _viewModel.Gasto.Beneficios)
                {
                    beneficio.ValorUsuario = 0;
                }
                _viewModel.Gasto.Beneficios[Convert.ToInt32(label.AutomationId.Substring(DistribucionUsuario.TipoDistribucionUsuario.Beneficios.ToString().Length,
                    label.AutomationId.Length - DistribucionUsuario.TipoDistribucionUsuario.Beneficios.ToString().Length))].ValorUsuario = _viewModel.Gasto.Valor;
            }
        });
    }

    private void ButtonTodosPagos_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        Utils.SimularClickLabel((Label)sender);

        DistribuirValor(_viewModel.Gasto.Pagos);

        // Splitting the payments counts as a manual edit, so later value changes no longer
        // overwrite the distributions.
        _viewModel.CambiosRealizadosEnPagosOrGastos = true;
    }

    private void ButtonTodosBeneficios_Clicked(object sender, EventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        Utils.SimularClickLabel((Label)sender);

        DistribuirValor(_viewModel.Gasto.Beneficios);
    }

    private void DistribuirValor(ObservableCollection<DistribucionUsuario> distribucionesUsuarios)
    {
        // Splits the value into whole units and gives the remainder one each to the first items.
        // Example: 100 over 3 gives cantidad 33 and resto 1, so the amounts become 34, 33 and 33,
        // which sum to 100.
        double cantidad = Math.Truncate(_viewModel.Gasto.Valor / distribucionesUsuarios.Count);
        int resto = Convert.ToInt32(_viewModel.Gasto.Valor % distribucionesUsuarios.Count);

        for (int i = 0; i < distribucionesUsuarios.Count; i++)
        {
            if (i <= resto - 1)
            {
                distribucionesUsuarios[i].ValorUsuario = cantidad + 1;
            }
            else
            {
                distribucionesUsuarios[i].ValorUsuario = cantidad;
            }
        }
    }

    private void ProcesarPagosOrBeneficios(Grid grid, ObservableCollection<DistribucionUsuario> distribucionesUsuarios,
        DistribucionUsuario.TipoDistribucionUsuario tipoDistribucionUsuario)
    {
        int numFilas = 3;

        // Añadir definiciones de columna
        foreach (var _ in Enumerable.Range(0, ConstApp.NumColumnasGastosUsuarios))
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        // Layout starts at the signed-in user so that user appears first. If the user is not
        // found, IndexOf returns -1 and Math.Max turns it into 0.
        int posicion = Math.Max(0, distribucionesUsuarios.IndexOf(distribucionesUsuarios.Where(x => x.IdUsuario ==
            _viewModel.IdUsuarioAutenticado).FirstOrDefault()));
        int iFilaEncabezado = 0;
        int iColumna = 0;
        int numFilasAgregadas;
        int numUsuariosFila;

        // Añadir definiciones de fila
        {
            // Example: 5 users with 3 columns need ceil(5/3) = 2 blocks, which is 6 rows.
            numFilasAgregadas = (int)Math.Ceiling((double)distribucionesUsuarios.Count / ConstApp.NumColumnasGastosUsuarios);
            for (int i = 0; i < (numFilasAgregadas * numFilas); i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
        }

        int iUsuario = 0;
        for (int k = posicion; k < distribucionesUsuarios.Count + posicion; k++)
        {
            // j wraps the display position back into the list, so j is the real item index used by
            // the binding and the AutomationId, while iColumna follows display order.
            int j = k % distribucionesUsuarios.Count;
            iUsuario += 1;

            if (iColumna == ConstApp.NumColumnasGastosUsuarios)
            {
                iColumna = 0;
            }

            // Gives the first row of the block for the iUsuario-th placed user. Example: with 3
            // columns, user 4 gets 3 * ceil(4/3) - 3 = 3.
            iFilaEncabezado = (numFilas * (int)Math.Ceiling((double)iUsuario / ConstApp.NumColumnasGastosUsuarios) - numFilas);

            string labelText = distribucionesUsuarios[j].NombreUsuario;
            if (distribucionesUsuarios[j].IdUsuario == _viewModel.IdUsuarioAutenticado)
            {
                labelText += ConstApp.SufijoTu;
            }

            Label label = new Label { Text = labelText };
            grid.Children.Add(label);
            grid.SetColumn(label, iColumna);
            grid.SetRow(label, iFilaEncabezado);

            iFilaEncabezado += 1;

            // The initial text uses currency format with no decimals, and the binding set below
            // keeps it in sync through CurrencyConverter.
            Entry entry = new Entry
            {
                Text = distribucionesUsuarios[j].ValorUsuario.ToString("C0")
            };
            entry.Focused += Entry_Focused;
            entry.TextChanged += Entry_TextChanged;

            CurrencyConverter currencyConverter = new CurrencyConverter();

            // The path indexes by j, for example "Gasto.Beneficios[2].ValorUsuario".
            entry.SetBinding(Entry.TextProperty, new Binding("Gasto." + tipoDistribucionUsuario.ToString() + "["
                + j.ToString() + "].ValorUsuario", converter: currencyConverter));
            entry.Keyboard = Keyboard.Numeric;
            entry.MaxLength = ConstApp.MaxCaracteresValorGasto;
            grid.Children.Add(entry);
            grid.SetColumn(entry, iColumna);
            grid.SetRow(entry, iFilaEncabezado);

            iFilaEncabezado += 1;

            Label labelTodo = new Label { Text = "Todo" };
            labelTodo.Style = Application.Current.Resources["estiloLabelBoton"] as Style;
            labelTodo.FontSize = 12;
            // LabelTodo_Tapped decodes this type-plus-index value.
            labelTodo.AutomationId = tipoDistribucionUsuario.ToString() + j.ToString();
            labelTodo.Margin = new Thickness(0, 0, 0, 5);
            TapGestureRecognizer tgr = new TapGestureRecognizer();
            tgr.Tapped += LabelTodo_Tapped;
            labelTodo.GestureRecognizers.Add(tgr);
            grid.Children.Add(labelTodo);
            grid.SetColumn(labelTodo, iColumna);
            grid.SetRow(labelTodo, iFilaEncabezado);

            iColumna += 1;
        }
    }

    private void ConfirmarSalida()
    {
        Dispatcher.DispatchAsync(async () => {
            // Leaving without changes pops immediately. With changes, the user must confirm first.
            if (_viewModel.CambiosRealizados)
            {
                if(await DisplayAlert(ConstApp.AlertTituloConfirmacion, "¿Deseas salir sin guardar cambios?",
                    "Sí", "No"))
                {
                    // Edits were applied directly to the shared Gasto object, so an existing
                    // expense gets its description, value, date and per-user amounts copied back
                    // from ValoresGastoOriginal. The loop indexes both lists by the count of
                    // Pagos.
                    if (!_viewModel.Nuevo)
                    {
                        _viewModel.Gasto.Descripcion = _viewModel.ValoresGastoOriginal.Descripcion;
                        _viewModel.Gasto.Valor = _viewModel.ValoresGastoOriginal.Valor;
                        _viewModel.Gasto.Fecha = _viewModel.ValoresGastoOriginal.Fecha;
                        for (int i = 0; i < _viewModel.Gasto.Pagos.Count; i++ )
                        {
                            _viewModel.Gasto.Pagos[i].ValorUsuario = _viewModel.ValoresGastoOriginal.Pagos[i].ValorUsuario;
                            _viewModel.Gasto.Beneficios[i].ValorUsuario = _viewModel.ValoresGastoOriginal.Beneficios[i].ValorUsuario;
                        }
                    }
                    await Navigation.PopAsync();
                }
            }
            else
            {
                await Navigation.PopAsync();
            }
        });
    }
}
