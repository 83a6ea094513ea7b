using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Input;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Models;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Tests;

/// <summary>What a command raised: the view model's named events and its messages.</summary>
class Resultado
{
    public List<string> Eventos { get; } = [];
    public List<FinalizadoGeneralEventArgs> Avisos { get; } = [];
    public bool Ocurrio(string evento) => Eventos.Contains(evento);
    public FinalizadoGeneralEventArgs Aviso => Assert.Single(Avisos);
}

/// <summary>
/// Runs a view model's command on the app's main thread, as a button does, and waits until one of
/// the named events or a message (FinalizadoGeneral) is raised, or the view model is idle; then
/// lets the main thread run what the pages queued.
/// </summary>
static class Flujo
{
    class Escucha(Resultado resultado, SemaphoreSlim senal)
    {
        public void Evento(string nombre)
        {
            lock (resultado) resultado.Eventos.Add(nombre);
            senal.Release();
        }
        public void Aviso(object sender, FinalizadoGeneralEventArgs e)
        {
            lock (resultado) resultado.Avisos.Add(e);
            senal.Release();
        }
    }

    class Adaptador<T>(Escucha escucha, string nombre)
    {
        public void Manejar(object sender, T args) => escucha.Evento(nombre);
    }

    public static Resultado Ejecutar(BaseViewModel viewModel, ICommand comando, object parametro = null, params string[] eventos) =>
        Ejecutar(viewModel, () => comando.Execute(parametro), eventos);

    /// <summary>Runs a page's or view's handler (a button's Clicked) on the main thread.</summary>
    public static Resultado Pulsar(Element elemento, string manejador, object remitente = null) =>
        Ejecutar((BaseViewModel)elemento.BindingContext, () => elemento.GetType()
            .GetMethod(manejador, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(elemento, [remitente, EventArgs.Empty]));

    public static Resultado Ejecutar(BaseViewModel viewModel, Action accion, params string[] eventos)
    {
        var resultado = new Resultado();
        var senal = new SemaphoreSlim(0);
        var escucha = new Escucha(resultado, senal);
        var suscripciones = new List<(EventInfo, Delegate)>();
        foreach (var nombre in eventos)
        {
            var evento = viewModel.GetType().GetEvent(nombre)!;
            var tipoArgs = evento.EventHandlerType!.GetMethod("Invoke")!.GetParameters()[1].ParameterType;
            var adaptador = Activator.CreateInstance(typeof(Adaptador<>).MakeGenericType(tipoArgs), escucha, nombre)!;
            var manejador = Delegate.CreateDelegate(evento.EventHandlerType, adaptador, "Manejar");
            evento.AddEventHandler(viewModel, manejador);
            suscripciones.Add((evento, manejador));
        }
        viewModel.FinalizadoGeneral += escucha.Aviso;

        Entorno.EnHiloPrincipal(() => { accion(); return 0; });
        // Until something is raised, or the view model has stayed idle for half a second; then
        // until it is no longer busy (a few seconds at most: some paths leave it busy).
        var limite = DateTime.UtcNow.AddSeconds(30);
        for (var quieto = 0; quieto < 25 && DateTime.UtcNow < limite && !senal.Wait(20);)
            quieto = viewModel.IsBusy ? 0 : quieto + 1;
        limite = DateTime.UtcNow.AddSeconds(3);
        while (viewModel.IsBusy && DateTime.UtcNow < limite)
            Thread.Sleep(20);
        Esperar();

        viewModel.FinalizadoGeneral -= escucha.Aviso;
        foreach (var (evento, manejador) in suscripciones)
            evento.RemoveEventHandler(viewModel, manejador);
        return resultado;
    }

    /// <summary>Lets the main thread run what was queued, and what that queued in turn.</summary>
    public static void Esperar()
    {
        for (int i = 0; i < 5; i++)
        {
            Entorno.EnHiloPrincipal(() => 0);
            Thread.Sleep(20);
        }
    }

    public static T VistaModelo<T>(Page pagina) => (T)pagina.BindingContext;

    /// <summary>The six-digit code of the newest mail the address received.</summary>
    public static string UltimoCodigo(string email) =>
        Regex.Match(Correos.Para(email).Last().Cuerpo, @"<b>(\d{6})</b>").Groups[1].Value;

    /// <summary>Signs in through MainPage with the code mailed to the address, registering it first when new.</summary>
    public static Usuario Ingresar(string nombre, string email) =>
        Services.CosmosDb.GetItemByPartitionKey<Usuario>(email).Result == null ? Registrar(nombre, email) : ConCodigo(true, email);

    /// <summary>Registers a new user through MainPage, as a person does, and leaves them signed in.</summary>
    public static Usuario Registrar(string nombre, string email = null) =>
        ConCodigo(false, email ?? $"{nombre.ToLowerInvariant()}-{Guid.NewGuid():N}@correo.example", nombre);

    /// <summary>"Send code" on MainPage, then the code from the mail, as a person signs in or registers.</summary>
    static Usuario ConCodigo(bool iniciarSesion, string email, string nombre = null)
    {
        Entorno.Preparar();
        Plataforma.Dispositivo.SinRed = false;
        var navegacion = Entorno.Abrir(() => new MainPage(false, true));
        var vm = VistaModelo<MainPageViewModel>(navegacion.CurrentPage);
        (iniciarSesion ? vm.Usuario : vm.UsuarioNuevo).Email = email;
        vm.UsuarioNuevo.Nombre = nombre;
        Assert.True(Ejecutar(vm, vm.EnviarCodigoCommand, iniciarSesion, "EnviarCodigoCompletado").Ocurrio("EnviarCodigoCompletado"));
        vm.CodigoActivacionDigitado = UltimoCodigo(email);
        var resultado = Ejecutar(vm, vm.ValidarCodigoCommand, null, "ValidarCodigoCompletado");
        Assert.True(resultado.Ocurrio("ValidarCodigoCompletado"), string.Join("; ", resultado.Avisos.Select(a => a.Mensaje)));
        Assert.Equal(["InicioPage"], Entorno.Pila(navegacion));
        return App.UsuarioAutenticado;
    }
}
