// Plain stand-in for what a phone's MAUI platform supplies to the app: a main thread and its
// dispatcher, secure storage kept in a file, connectivity with a switch to no network, device
// info (Android), named font sizes, version tracking, a browser that records what it was asked
// to open, and a clipboard in memory. The app itself does not reference it; the example and the
// tests do.
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;

namespace Plataforma;

public static class Dispositivo
{
    /// <summary>Switch of the connectivity stand-in: true means no network.</summary>
    public static bool SinRed { get; set; }

    /// <summary>Exceptions that an action on the main thread let escape (a phone's app would stop).</summary>
    public static System.Collections.Concurrent.ConcurrentQueue<Exception> Errores { get; } = new();

    public static NavegadorLocal Navegador { get; } = new();
    public static PortapapelesLocal Portapapeles { get; } = new();

    /// <summary>Sets every device service of MAUI's Essentials to the stand-ins here.</summary>
    public static void Install(Assembly assemblyApp)
    {
        DispatcherProvider.SetCurrent(new ProveedorDispatcher());
        DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new TamanosFuente());
        Establecer(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => HiloPrincipal.EsActual), (Action<Action>)HiloPrincipal.Encolar);
        Establecer(typeof(SecureStorage), "SetDefault", new AlmacenSeguroEnArchivo());
        Establecer(typeof(Connectivity), "SetCurrent", new ConectividadLocal());
        Establecer(typeof(DeviceInfo), "SetCurrent", new InfoDispositivo());
        Establecer(typeof(VersionTracking), "SetDefault", new Versiones(assemblyApp.GetName().Version!.ToString(3)));
        Establecer(typeof(Browser), "SetDefault", Navegador);
        Establecer(typeof(Clipboard), "SetDefault", Portapapeles);
    }

    /// <summary>As the platform starts the built app: it creates the app's window with its first page.</summary>
    public static Window CrearVentana(MauiApp mauiApp) =>
        (Window)mauiApp.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));

    static void Establecer(Type tipo, string metodo, params object[] args) =>
        tipo.GetMethod(metodo, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    /// <summary>
    /// The app's main thread, as a phone's UI thread: one thread that runs queued actions in order,
    /// with a synchronization context so that awaits begun on it come back to it.
    /// </summary>
    static class HiloPrincipal
    {
        static readonly System.Collections.Concurrent.BlockingCollection<Action> Cola = new();
        public static readonly Thread Hilo = new(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new Contexto());
            foreach (var accion in Cola.GetConsumingEnumerable())
            {
                try { accion(); }
                catch (Exception ex) { Errores.Enqueue(ex); Console.Error.WriteLine("Error en el hilo principal: " + ex); }
            }
        }) { IsBackground = true, Name = "Hilo principal" };

        static HiloPrincipal() => Hilo.Start();

        public static bool EsActual => Thread.CurrentThread == Hilo;
        public static void Encolar(Action accion) => Cola.Add(accion);

        class Contexto : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => Encolar(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>Runs the work on the app's main thread, as the platform runs the app.</summary>
    public static Task<T> EnHiloPrincipal<T>(Func<T> trabajo)
    {
        var resultado = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        HiloPrincipal.Encolar(() =>
        {
            try { resultado.SetResult(trabajo()); }
            catch (Exception ex) { resultado.SetException(ex); }
        });
        return resultado.Task;
    }

    class ProveedorDispatcher : IDispatcherProvider
    {
        readonly DispatcherPrincipal _dispatcher = new();
        public IDispatcher? GetForCurrentThread() => _dispatcher;
    }

    class DispatcherPrincipal : IDispatcher
    {
        public bool IsDispatchRequired => !HiloPrincipal.EsActual;
        public bool Dispatch(Action action) { HiloPrincipal.Encolar(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => HiloPrincipal.Encolar(action));
            return true;
        }
        public IDispatcherTimer CreateTimer() => new Temporizador();
    }

    /// <summary>The named font sizes of an Android phone.</summary>
    class TamanosFuente : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small or NamedSize.Header => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body or NamedSize.Subtitle => 16,
            NamedSize.Title => 24,
            NamedSize.Caption => 12,
            _ => 14,
        };
    }

    class Temporizador : IDispatcherTimer
    {
        System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;
        public void Start() => _timer = new System.Threading.Timer(_ =>
        {
            if (!IsRepeating) Stop();
            HiloPrincipal.Encolar(() => Tick?.Invoke(this, EventArgs.Empty));
        }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        public void Stop() { _timer?.Dispose(); _timer = null; }
    }

    /// <summary>Kept in a file under the user's local application data, like a phone's store.</summary>
    class AlmacenSeguroEnArchivo : ISecureStorage
    {
        static readonly object Bloqueo = new();
        static string Archivo => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "securestorage.json");

        static Dictionary<string, string> Leer() => File.Exists(Archivo)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Archivo)) ?? new()
            : new();

        static void Escribir(Dictionary<string, string> valores)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Archivo)!);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(valores));
        }

        public Task<string?> GetAsync(string key)
        {
            lock (Bloqueo) return Task.FromResult(Leer().TryGetValue(key, out var v) ? v : null);
        }

        public Task SetAsync(string key, string value)
        {
            lock (Bloqueo) { var d = Leer(); d[key] = value; Escribir(d); }
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            lock (Bloqueo) { var d = Leer(); var r = d.Remove(key); Escribir(d); return r; }
        }

        public void RemoveAll()
        {
            lock (Bloqueo) Escribir(new());
        }
    }

    class ConectividadLocal : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => SinRed ? [] : [ConnectionProfile.Ethernet];
        public NetworkAccess NetworkAccess => SinRed ? NetworkAccess.None : NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    class InfoDispositivo : IDeviceInfo
    {
        public string Model => "Stand-in";
        public string Manufacturer => "Stand-in";
        public string Name => Environment.MachineName;
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    class Versiones(string version) : IVersionTracking
    {
        public void Track() { }
        public bool IsFirstLaunchForVersion(string version) => false;
        public bool IsFirstLaunchForBuild(string build) => false;
        public bool IsFirstLaunchEver => false;
        public bool IsFirstLaunchForCurrentVersion => false;
        public bool IsFirstLaunchForCurrentBuild => false;
        public string CurrentVersion => version;
        public string CurrentBuild => version;
        public string? PreviousVersion => null;
        public string? PreviousBuild => null;
        public string? FirstInstalledVersion => version;
        public string? FirstInstalledBuild => version;
        public IReadOnlyList<string> VersionHistory => [version];
        public IReadOnlyList<string> BuildHistory => [version];
    }
}

/// <summary>Records the last address it was asked to open.</summary>
public class NavegadorLocal : IBrowser
{
    public Uri? UltimaUri { get; private set; }

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        UltimaUri = uri;
        return Task.FromResult(true);
    }
}

/// <summary>Holds the text in memory.</summary>
public class PortapapelesLocal : IClipboard
{
    string? _texto;
    public bool HasText => !string.IsNullOrEmpty(_texto);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task SetTextAsync(string? text)
    {
        _texto = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task<string?> GetTextAsync() => Task.FromResult(_texto);
}
