// Does the platform's part and no more: installs the device stand-in, builds the app, lets it
// create its window and first page, sends that page Appearing (which runs the session check),
// and prints where the app landed.
using CuentasClaras;
using CuentasClaras.ViewModels;

Plataforma.Dispositivo.Install(typeof(App).Assembly);

var (navegacion, mainPage, viewModel) = await Plataforma.Dispositivo.EnHiloPrincipal(() =>
{
    var window = Plataforma.Dispositivo.CrearVentana(MauiProgram.CreateMauiApp());
    var navegacion = (NavigationPage)window.Page!;
    var mainPage = (MainPage)navegacion.CurrentPage;
    var viewModel = (MainPageViewModel)mainPage.BindingContext;
    viewModel.FinalizadoGeneral += (s, e) => Console.WriteLine($"Aviso ({e.TipoFinalizado}): {e.Mensaje}");

    mainPage.SendAppearing();
    return (navegacion, mainPage, viewModel);
});

var limite = DateTime.UtcNow.AddSeconds(60);
while (DateTime.UtcNow < limite && navegacion.CurrentPage == mainPage
       && (viewModel.IsBusy || !(viewModel.ValidacionFallida || viewModel.BotonValidarNuevamenteVisible)))
    await Task.Delay(100);

if (navegacion.CurrentPage != mainPage)
    Console.WriteLine("La app abrió: " + string.Join(" > ", navegacion.Navigation.NavigationStack.Select(p => p.GetType().Name)));
else if (viewModel.ValidacionFallida)
    Console.WriteLine("La app muestra las opciones de inicio de sesión y registro.");
else
    Console.WriteLine("La app no pudo preparar la sesión: " + viewModel.TextValidandoSesion.Replace(Environment.NewLine, " "));
