/*
 * Shows a title, subtitle and list of paragraphs by handing them to a ParrafosViewModel that
 * becomes the page's binding context.
 */
using CuentasClaras.ViewModels;

namespace CuentasClaras.Pages;

public partial class ParrafosPage : ContentPage
{
    private readonly ParrafosViewModel _viewModel;
    public ParrafosPage(string titulo, string subtitulo, List<string> parrafos)
    {
        InitializeComponent();
        _viewModel = new ParrafosViewModel(titulo, subtitulo, parrafos);
        this.BindingContext = _viewModel;
    }
}
