using Microsoft.Extensions.DependencyInjection;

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
        return EnHiloPrincipal(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var app = mauiApp.Services.GetRequiredService<IApplication>();
            return (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
        });
    });

    public static Window Preparar() => Ventana.Value;

    /// <summary>Runs the work on the app's main thread and waits for it and what it queued before.</summary>
    public static T EnHiloPrincipal<T>(Func<T> trabajo)
    {
        var resultado = Plataforma.Dispositivo.EnHiloPrincipal(trabajo).GetAwaiter().GetResult();
        Plataforma.Dispositivo.EnHiloPrincipal(() => 0).Wait();
        return resultado;
    }
}
