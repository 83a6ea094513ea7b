/*
 * Backs an administrator maintenance screen that inspects and cleans data in a Cosmos DB store
 * through the `CosmosDb` service. Each bound command runs one private `Ejecutar...` method, and
 * every such method follows the same pattern: return if `IsBusy`, check connectivity with
 * `ValidarInternet`, set `IsBusy`, write progress lines to `Logs`, send any exception to
 * `OnFinalizadoGeneral` and clear `IsBusy` in `finally`. Cleanup takes two steps. A Get command
 * fills a candidate list (`UsuariosVencidos`, `HogaresBorradosVencidos` or `GastosSinHogar`) and
 * sets its label to "Borrar N" or "No hay". The matching Borrar command then deletes exactly the
 * items in that list, so it does nothing until the Get has run. Other commands only report
 * findings, update a version parameter, or migrate unregistered users to replacement records.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Services;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace CuentasClaras.ViewModels;

internal class AdministradorViewModel : BaseViewModel
{
    private bool _usuarioEsAdministrador;
    /// <summary>
    /// Set once in the constructor from the authenticated user's email; it also picks the subtitle
    /// text.
    /// </summary>
    public bool UsuarioEsAdministrador
    {
        get => _usuarioEsAdministrador;
        set => SetProperty(ref _usuarioEsAdministrador, value);
    }

    private ObservableCollection<string> _logs = [];

    /// <summary>
    /// Cleared at the start of every command, so it only ever shows the output of the latest run;
    /// each successful run ends with an empty line.
    /// </summary>
    public ObservableCollection<string> Logs
    {
        get => _logs;
        set => SetProperty(ref _logs, value);
    }

    private List<Usuario> _usuariosVencidos = [];

    /// <summary>
    /// Candidates found by `EjecutarGetUsuariosVencidosCommand`;
    /// `EjecutarBorrarUsuariosVencidosCommand` deletes exactly these entries and then empties the
    /// list.
    /// </summary>
    public List<Usuario> UsuariosVencidos
    {
        get => _usuariosVencidos;
        set => SetProperty(ref _usuariosVencidos, value);
    }

    /// <summary>
    /// Shows "&lt;- Calcula" until the matching Get runs, then "Borrar N" or "No hay", and returns
    /// to `LabelCalcula` after deletion.
    /// </summary>
    private string _labelUsuariosVencidos = LabelCalcula_Def;

    public string LabelUsuariosVencidos
    {
        get => _labelUsuariosVencidos;
        set => SetProperty(ref _labelUsuariosVencidos, value);
    }

    /// <summary>
    /// Soft-deleted homes older than the limit, filled by the Get command and consumed and emptied
    /// by the Borrar command.
    /// </summary>
    private List<Hogar> _hogaresBorradosVencidos = [];

    public List<Hogar> HogaresBorradosVencidos
    {
        get => _hogaresBorradosVencidos;
        set => SetProperty(ref _hogaresBorradosVencidos, value);
    }

    private string _labelHogaresBorradosVencidos = LabelCalcula_Def;

    public string LabelHogaresBorradosVencidos
    {
        get => _labelHogaresBorradosVencidos;
        set => SetProperty(ref _labelHogaresBorradosVencidos, value);
    }

    /// <summary>
    /// Expenses whose `IdHogar` points to a home that was not found; the Borrar command deletes
    /// them using that `IdHogar` as partition key.
    /// </summary>
    private List<Gasto> _gastosSinHogar = [];

    public List<Gasto> GastosSinHogar
    {
        get => _gastosSinHogar;
        set => SetProperty(ref _gastosSinHogar, value);
    }

    private string _labelGastosSinHogarBorrar = LabelCalcula_Def;

    public string LabelGastosSinHogarBorrar
    {
        get => _labelGastosSinHogarBorrar;
        set => SetProperty(ref _labelGastosSinHogarBorrar, value);
    }

    /// <summary>
    /// Only `CambiarVersionCommand` takes a parameter (`CambiarVersionParametros`); the other
    /// commands take none.
    /// </summary>
    public ICommand CambiarVersionCommand { get; }
    public ICommand GetHogaresSinUsuariosCommand { get; }
    public ICommand GetUsuariosVencidosCommand { get; }
    public ICommand BorrarUsuariosVencidosCommand { get; }
    public ICommand GetHogaresBorradosVencidosCommand { get; }
    public ICommand BorrarHogaresBorradosVencidosCommand { get; }
    public ICommand GetGastosHuerfanosCommand { get; }
    public ICommand BorrarGastosHuerfanosCommand { get; }
    public ICommand ActualizarUsuariosNoRegistradosCommand { get; }
    public ICommand GetUsuariosNoRegistradosSinHogarCommand { get; }
    public string opBorrarUsuariosVencidos = "opBorrarUsuariosVencidos";
    public string opBorrarHogaresBorradosVencidos = "opBorrarHogaresBorradosVencidos";
    public string opBorrarGastosHuerfanos = "opBorrarGastosHuerfanos";

    /// <summary>
    /// Instance label used to reset the three Borrar labels after a deletion. The static default
    /// below is initialized before any instance exists, so this field starts as "&lt;- Calcula"
    /// despite its position.
    /// </summary>
    public string LabelCalcula = LabelCalcula_Def;
    public static string LabelCalcula_Def = "<- Calcula";

    public AdministradorViewModel()
    {
        // Compares the signed-in user's email with one fixed administrator address; every other
        // account gets `false` and the "No eres administrador" subtitle.
        UsuarioEsAdministrador = App.UsuarioAutenticado.Email == "administrador@cuentas.example";
        // Each command wraps an async method. Those methods catch their own exceptions and report
        // them through `OnFinalizadoGeneral`, so errors do not escape the fire-and-forget lambdas.
        CambiarVersionCommand = new Command<CambiarVersionParametros>(async x =>
        {
            await EjecutarCambiarVersionCommand(x);
        });
        GetHogaresSinUsuariosCommand = new Command(async () =>
        {
            await EjecutarGetHogaresSinUsuariosCommand();
        });
        GetUsuariosVencidosCommand = new Command(async () =>
        {
            await EjecutarGetUsuariosVencidosCommand();
        });
        BorrarUsuariosVencidosCommand = new Command(async () =>
        {
            await EjecutarBorrarUsuariosVencidosCommand();
        });
        GetHogaresBorradosVencidosCommand = new Command(async () =>
        {
            await EjecutarGetHogaresBorradosVencidosCommand();
        });
        BorrarHogaresBorradosVencidosCommand = new Command(async () =>
        {
            await EjecutarBorrarHogaresBorradosVencidosCommand();
        });
        GetGastosHuerfanosCommand = new Command(async () =>
        {
            await EjecutarGetGastosHuerfanosCommand();
        });
        BorrarGastosHuerfanosCommand = new Command(async () =>
        {
            await EjecutarBorrarGastosHuerfanosCommand();
        });
        GetUsuariosNoRegistradosSinHogarCommand = new Command(async () =>
        {
            await EjecutarGetUsuariosNoRegistradosSinHogar();
        });
        ActualizarUsuariosNoRegistradosCommand = new Command(async () =>
        {
            await EjecutarActualizarUsuariosNoRegistradosCommand();
        });
        Titulo = ConstApp.NombreApp;
        Subtitulo = UsuarioEsAdministrador ? "Administrador" : "No eres administrador";
    }

    /// <summary>
    /// Returns the Unix time in seconds that lies `dias` days before now, for comparison with
    /// Cosmos DB's `_ts` last-modified timestamp. For example, `dias = 30` gives 30 × 86,400 =
    /// 2,592,000 seconds before now. The multiplication is done in `int`.
    /// </summary>
    private static int GetTiempoLimite(int dias)
    {
        int segundos = 24 * 60 * 60;
        return (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (dias * segundos));
    }

    private async Task EjecutarCambiarVersionCommand(CambiarVersionParametros cambiarVersionParametros)
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "cambiar la versión actual (" + cambiarVersionParametros.Plataforma + ")";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            // The parameter code is the version prefix plus the platform name. It is used as the
            // partition key for both the read and the upsert, so each platform has its own record.
            string codigoParametro = ConstCosmos.Parametro_VersionPrefijo + cambiarVersionParametros.Plataforma;
            ParametroApp parametroApp = await CosmosDb.GetItemByPartitionKey<ParametroApp>(codigoParametro).ConfigureAwait(false);
            // When no record exists yet, a new one is built with the code and value; otherwise
            // only `Valor` changes, and the other fields of the loaded item are kept for the
            // upsert.
            if (parametroApp == null)
            {
                parametroApp = new() { Codigo = codigoParametro, Valor = cambiarVersionParametros.Valor };
            }
            else
            {
                parametroApp.Valor = cambiarVersionParametros.Valor;
            }
            await CosmosDb.UpsertItem(parametroApp, codigoParametro).ConfigureAwait(false);
            // Success is reported through the same `OnFinalizadoGeneral` event that the catch
            // block uses for errors, with type `Ok`.
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.Ok,
                "La versión actual (" + cambiarVersionParametros.Plataforma + ") ha sido actualizada");
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarGetGastosHuerfanosCommand()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "obtener movimientos sin grupo asociado";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            // Loads every expense and collects the distinct home ids they reference. Each id is
            // checked once, however many expenses share it.
            List<Gasto> gastosTotal = await CosmosDb.GetAllItems<Gasto>().ConfigureAwait(false);
            List<string> idsGrupoEnGastos = gastosTotal.Select(g => g.IdHogar).Distinct().ToList();
            Logs.Add("IDS GRUPOS EN GASTOS:");
            GastosSinHogar.Clear();
            foreach (string idHogarEnGastos in idsGrupoEnGastos)
            {
                // A null `IdHogar` is logged as an empty line but is still looked up.
                Logs.Add(idHogarEnGastos ?? "");
                // The home is read with its id as both id and partition key.
                BaseModelEncontrado<Hogar> res = await CosmosDb
                    .GetItemDetalleEncontrado<Hogar>(idHogarEnGastos, idHogarEnGastos).ConfigureAwait(false);
                // Expenses are marked as orphans only when the read succeeded and reported "not
                // found". A read that fails for another reason leaves those expenses out, so a
                // transient error does not make them deletion candidates. Example: expenses with
                // homes A, A and B, where A exists and B is missing, give one orphan and the label
                // "Borrar 1".
                if (!res.OtroErrorLectura && !res.Encontrado)
                {
                    List<Gasto> gastosHuerfanos = gastosTotal.Where(g => g.IdHogar == idHogarEnGastos).ToList();
                    GastosSinHogar.AddRange(gastosHuerfanos);
                    Logs.Add($"   Grupo ya no existe, {gastosHuerfanos.Count} movimientos huérfanos.");
                }
            }
            LabelGastosSinHogarBorrar = GastosSinHogar.Count == 0 ? "No hay" : $"Borrar {GastosSinHogar.Count}";
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarBorrarGastosHuerfanosCommand()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "borrar movimientos sin grupo";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            // Deletes every candidate using `IdHogar` as partition key. A failed delete is only
            // logged, and the list is cleared afterwards anyway, so retrying requires running the
            // Get command again.
            foreach (Gasto gastoSinHogar in GastosSinHogar)
            {
                bool resBorrado = await CosmosDb.BorrarItem<Gasto>(gastoSinHogar.Id, gastoSinHogar.IdHogar).ConfigureAwait(false);
                Logs.Add($"{gastoSinHogar.Id}: {gastoSinHogar.Descripcion}: {(resBorrado ? "BORRADO" : "NO FUE POSIBLE BORRARLO")}");
            }
            // Only reached when no exception was thrown. If one was, the list keeps all its
            // entries, including any already deleted.
            GastosSinHogar.Clear();
            LabelGastosSinHogarBorrar = LabelCalcula;
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarGetHogaresSinUsuariosCommand()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "obtener grupos sin usuarios";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            // Server-side filter for homes whose `idsUsuarios` array is empty; the result is only
            // logged and kept nowhere.
            List<Hogar> hogaresSinUsuarios = await CosmosDb.GetItemsConCondicion<Hogar>
                ("ARRAY_LENGTH(c.idsUsuarios) = 0").ConfigureAwait(false);
            Logs.Add("GRUPOS SIN USUARIOS:");
            if (hogaresSinUsuarios.Count == 0)
            {
                Logs.Add("No se encontraron");
            }
            foreach (Hogar hogarSinUsuario in hogaresSinUsuarios)
            {
                Logs.Add(hogarSinUsuario.Id + ": " + hogarSinUsuario.Nombre);
            }
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarGetHogaresBorradosVencidosCommand()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "obtener grupos borrados vencidos";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            // A home qualifies when it is flagged `borrado` and its last modification is older
            // than `DiasBorrarHogaresBorrados` days. Because `_ts` changes on any write, editing a
            // deleted home restarts its count.
            int tiempoLimite = GetTiempoLimite(ConstApp.DiasBorrarHogaresBorrados);
            List<Hogar> hogaresBorrados = await CosmosDb.GetItemsConCondicion<Hogar>
                ($"c._ts < {tiempoLimite} AND c.borrado = true")
                .ConfigureAwait(false);
            Logs.Add($"GRUPOS BORRADOS HACE MÁS DE {ConstApp.DiasBorrarHogaresBorrados} DÍAS:");
            // The previous candidates are discarded before refilling, so the list matches this
            // query only.
            HogaresBorradosVencidos.Clear();
            if (hogaresBorrados.Count == 0)
            {
                Logs.Add("No se encontraron");
            }
            else
            {
                foreach (Hogar hogarBorrado in hogaresBorrados)
                {
                    Logs.Add(hogarBorrado.Id + ": " + hogarBorrado.Nombre);
                    HogaresBorradosVencidos.Add(hogarBorrado);
                }
            }
            LabelHogaresBorradosVencidos = HogaresBorradosVencidos.Count == 0 ? "No hay" : $"Borrar {HogaresBorradosVencidos.Count}";
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarBorrarHogaresBorradosVencidosCommand()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "borrar grupos borrados vencidos";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            foreach (Hogar hogarVencido in HogaresBorradosVencidos)
            {
                // Homes are partitioned by their own id, so the id is passed twice.
                bool resBorrado = await CosmosDb.BorrarItem<Hogar>(hogarVencido.Id, hogarVencido.Id).ConfigureAwait(false);
                Logs.Add($"{hogarVencido.Id}: {hogarVencido.Nombre}: {(resBorrado ? "BORRADO" : "NO FUE POSIBLE BORRARLO")}");
            }
            HogaresBorradosVencidos.Clear();
            LabelHogaresBorradosVencidos = LabelCalcula;
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarGetUsuariosVencidosCommand()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "obtener usuarios vencidos";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            // Selects users with a non-empty password whose record has not changed for
            // `DiasBorrarUsuario` days.
            int tiempoLimite = GetTiempoLimite(ConstApp.DiasBorrarUsuario);
            List<Usuario> usuariosVencidos = await CosmosDb.GetItemsConCondicion<Usuario>
                ($"c._ts < {tiempoLimite} AND c.password != null AND c.password != ''")
                .ConfigureAwait(false);
            Logs.Add($"USUARIOS MODIFICADOS HACE MÁS DE {ConstApp.DiasBorrarUsuario} DÍAS:");
            UsuariosVencidos.Clear();
            if (usuariosVencidos.Count == 0)
            {
                Logs.Add("No se encontraron");
            }
            foreach (Usuario usuarioModificadoHaceLimite in usuariosVencidos)
            {
                Logs.Add(usuarioModificadoHaceLimite.Id + ": " + usuarioModificadoHaceLimite.Nombre);
                // A stale user becomes a deletion candidate only if `GetHogaresUsuario` returns no
                // homes for them; stale users who still belong to a home are logged but kept.
                List<Hogar> resHogares = await CosmosDb.GetHogaresUsuario(usuarioModificadoHaceLimite.Id).ConfigureAwait(false);
                if (resHogares.Count == 0)
                {
                    Logs.Add("   Sin grupos asociados");
                    UsuariosVencidos.Add(usuarioModificadoHaceLimite);
                }
            }
            // The label reflects the filtered candidates, not the query result. Ten stale users
            // who all still have homes give "No hay".
            if (UsuariosVencidos.Count == 0)
            {
                Logs.Add("NO SE ENCONTRARON USUARIOS SIN GRUPOS");
                LabelUsuariosVencidos = "No hay";
            }
            else
            {
                LabelUsuariosVencidos = $"Borrar {UsuariosVencidos.Count}";
            }
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarBorrarUsuariosVencidosCommand()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "borrar usuarios vencidos";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            foreach (Usuario usuarioVencido in UsuariosVencidos)
            {
                // Users are partitioned by `Email`, so the stored email must match for the delete
                // to find the item.
                bool resBorrado = await CosmosDb.BorrarItem<Usuario>(usuarioVencido.Id, usuarioVencido.Email).ConfigureAwait(false);
                Logs.Add($"{usuarioVencido.Id}: {usuarioVencido.Nombre}: {(resBorrado ? "BORRADO" : "NO FUE POSIBLE BORRARLO")}");
            }
            UsuariosVencidos.Clear();
            LabelUsuariosVencidos = LabelCalcula;
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarGetUsuariosNoRegistradosSinHogar()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "obtener usuarios no registrados sin grupo asociado";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            // Matches users with a null or empty password and no pending `solicitudes`. These are
            // then counted only if they belong to no home; this command only reports and builds no
            // candidate list.
            List<Usuario> resUsuariosSinHogar = await CosmosDb.GetItemsConCondicion<Usuario>
                ("(c.password = null OR c.password= '') AND ARRAY_LENGTH(c.solicitudes) = 0")
                .ConfigureAwait(false);
            Logs.Add("USUARIOS NO REGISTRADOS:");
            int UsuariosNoRegistradosSinHogar = 0;
            foreach (Usuario usuarioInvitado in resUsuariosSinHogar)
            {
                Logs.Add(usuarioInvitado.Id + ": " + usuarioInvitado.Nombre);
                List<Hogar> resHogares = await CosmosDb.GetHogaresUsuario(usuarioInvitado.Id).ConfigureAwait(false);
                if (resHogares.Count == 0)
                {
                    Logs.Add("   Sin grupos asociados");
                    UsuariosNoRegistradosSinHogar++;
                }
            }
            if (UsuariosNoRegistradosSinHogar == 0)
            {
                Logs.Add("NO SE ENCONTRARON USUARIOS SIN GRUPO");
            }
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EjecutarActualizarUsuariosNoRegistradosCommand()
    {
        if (IsBusy)
        {
            return;
        }
        string msgComplementoErr = "actualizar usuarios no registrados a nueva estructura";
        if (!ValidarInternet(msgComplementoErr))
        {
            return;
        }
        IsBusy = true;
        try
        {
            Logs.Clear();
            // Walks every home and its members; a member with a null `Email` is treated as
            // unregistered and migrated.
            List<Hogar> todosLosHogares = await CosmosDb.GetAllItems<Hogar>().ConfigureAwait(false);
            Logs.Add("GRUPOS:");
            foreach (Hogar hogar in todosLosHogares)
            {
                Logs.Add(hogar.Id + ": " + hogar.Nombre);
                List<Usuario> usuariosHogar = await CosmosDb.GetUsuariosHogar(hogar).ConfigureAwait(false);
                foreach (Usuario usuario in usuariosHogar)
                {
                    if (usuario.Email == null)
                    {
                        Logs.Add("   USUARIO NO REGISTRADO:");
                        Logs.Add("      " + usuario.Id + ": " + usuario.Nombre);
                        // The replacement user takes the home's id as its `Email` and as its
                        // partition key, copying `Nombre` and `IdUsuarioSolicitudRegistroEnviada`;
                        // it is created before the home is touched.
                        Usuario nuevoUsuario = await CosmosDb.AgregarItem(new Usuario()
                        {
                            Email = hogar.Id,
                            Nombre = usuario.Nombre,
                            IdUsuarioSolicitudRegistroEnviada = usuario.IdUsuarioSolicitudRegistroEnviada
                        }, hogar.Id).ConfigureAwait(false);
                        Logs.Add("      Reemplazo creado: " + nuevoUsuario.Id + ": " + nuevoUsuario.Nombre);
                        // The original user is deleted on the next step only when the swap was
                        // reported as validated.
                        var resReplace = await CosmosDb.ReemplazarUsuarioHogar(hogar.Id, usuario.Id, nuevoUsuario.Id).ConfigureAwait(false);
                        // If the swap is not validated, the replacement created above stays in the
                        // store and the home keeps pointing at the original user.
                        if (resReplace.Validado)
                        {
                            Logs.Add("      Reemplazado en grupo");
                        }
                        // A false `resDelete` can mean either that the swap was not validated or
                        // that the delete failed; the log does not tell these apart.
                        bool resDelete = resReplace.Validado && await CosmosDb.BorrarItem<Usuario>(usuario.Id, usuario.Email);
                        if (resDelete)
                        {
                            Logs.Add("      Original borrado");
                        }
                    }
                }
            }
            Logs.Add(string.Empty);
        }
        catch (Exception ex)
        {
            OnFinalizadoGeneral(FinalizadoGeneralEventArgs.TiposFinalizado.ErrExceptionBd,
                msgComplementoErr + ": " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

}
