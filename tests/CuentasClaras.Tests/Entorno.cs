namespace CuentasClaras.Tests;

/// <summary>
/// Does the platform's part once for all tests, as the example does: a fresh local data folder,
/// the device stand-in, and the app built by MauiProgram with its window.
/// </summary>
static class Entorno
{
    static readonly Lazy<Window> Ventana = new(() =>
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("cuentasclaras").FullName);
        Plataforma.Dispositivo.Install(typeof(App).Assembly);
        return EnHiloPrincipal(() => Plataforma.Dispositivo.CrearVentana(MauiProgram.CreateMauiApp()));
    });

    public static Window Preparar() => Ventana.Value;

    /// <summary>Sets the current version for Android through the administrator's command.</summary>
    public static void FijarVersion(string valor)
    {
        var administrador = new ViewModels.AdministradorViewModel();
        Flujo.Ejecutar(administrador, administrador.CambiarVersionCommand, new ClasesAux.CambiarVersionParametros { Plataforma = "Android", Valor = valor });
    }

    /// <summary>A navigation page holding the page, not shown yet.</summary>
    public static NavigationPage Navegacion(Func<Page> crear) => EnHiloPrincipal(() => new NavigationPage(crear()));

    /// <summary>Shows the navigation page as the app's root, as App does with MainPage; the page gets Appearing.</summary>
    public static void Mostrar(NavigationPage navegacion) => Preparar().Page = navegacion;

    /// <summary>Shows the page and waits until what its Appearing started is done.</summary>
    public static NavigationPage Abrir(Func<Page> crear)
    {
        var navegacion = Navegacion(crear);
        Flujo.Ejecutar((ViewModels.BaseViewModel)navegacion.CurrentPage.BindingContext, () => Mostrar(navegacion));
        return navegacion;
    }

    /// <summary>The pages in the navigation stack, bottom first.</summary>
    public static string[] Pila(NavigationPage navegacion) =>
        EnHiloPrincipal(() => navegacion.Navigation.NavigationStack.Select(p => p.GetType().Name).ToArray());

    /// <summary>Runs the work on the app's main thread and waits for it and what it queued before.</summary>
    public static T EnHiloPrincipal<T>(Func<T> trabajo)
    {
        var resultado = Plataforma.Dispositivo.EnHiloPrincipal(trabajo).GetAwaiter().GetResult();
        Plataforma.Dispositivo.EnHiloPrincipal(() => 0).Wait();
        return resultado;
    }
}
