using CuentasClaras.ViewModels;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Pages;

namespace CuentasClaras.Views;

public partial class ListaHogaresView : ContentView
{
	#region Atributos
	/// <summary>
	/// Reassigned on every BindingContext change by a soft cast, so it is null whenever the context
	/// is not a ListaHogaresViewModel.
	/// </summary>
	private ListaHogaresViewModel _viewModel;

    /// <summary>
    /// Two-way list of homes; each new value is forwarded to the inner CollectionView by
    /// OnItemsSourceChanged.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource),
        typeof(List<Hogar>),
        typeof(ListaHogaresView),
        defaultValue: null,
        defaultBindingMode: BindingMode.TwoWay,
        propertyChanged: OnItemsSourceChanged
    );

    private readonly CollectionView miCollectionView;

    #endregion

    #region Propiedades
    public List<Hogar> ItemsSource
    {
        get => (List<Hogar>)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (ListaHogaresView)bindable;
        // Runs only when a different value is set, so adding to the same List instance does not
        // refresh the view.
        control.miCollectionView.ItemsSource = (List<Hogar>)newValue;
    }

	public string HogaresRender { get; set; } = string.Empty;

	/// <summary>
	/// The main page is captured once at construction and used to show the restore prompt.
	/// </summary>
	private readonly Page PageAux = Application.Current.MainPage;
	#endregion

	#region Constructor
	public ListaHogaresView()
	{
		InitializeComponent();
        BindingContextChanged += OnBindingContextChanged;
        // The lookup must follow InitializeComponent, which creates the element named
        // ListGenerica.
        miCollectionView = (CollectionView)FindByName("ListGenerica");
    }
	#endregion

	#region Metodos
	private void OnBindingContextChanged(object sender, EventArgs e)
	{
		_viewModel = BindingContext as ListaHogaresViewModel;
	}

	private void Hogares_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
        if(_viewModel.IsBusy)
		{
			return;
		}
        // Clearing the selection raises this event with an empty list.
        if (e.CurrentSelection.Count == 0)
        {
            return;
        }
        var data = (Hogar)e.CurrentSelection[0];
		// A deleted home asks to be restored instead of opening its page.
		if(data.Borrado == true)
		{
			Dispatcher.DispatchAsync(async () =>
			{
                var restaurar = await PageAux.DisplayAlert(ConstApp.AlertTituloConfirmacion
                , "¿Deseas restaurar este grupo?"
                , "Sí"
                , "No");
                if (restaurar)
                {
                    // The selected Hogar is passed as the command parameter, only after the user
                    // confirms.
                    _viewModel.RestaurarHogarCommand.Execute(data);
                }
            });
		}
        else
        {
			Dispatcher.DispatchAsync(async () =>
			{
				await Navigation.PushAsync(new HogarPage(data));
			});
		}
    }
    #endregion
}
