using CuentasClaras.ClasesAux;
using CuentasClaras.Models;
using CuentasClaras.Pages;
using CuentasClaras.Services;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Tests;

/// <summary>
/// Jobs of the administrator screen, signed in as the administrator's address. The old documents
/// they clean come from Datos/administrador.json, which the test command hands to the Cosmos DB
/// stand-in (COSMOS_SEED).
/// </summary>
public class AdministradorTests
{
    const string EmailAdministrador = "administrador@cuentas.example";

    /// <summary>
    /// Signs in, registering first when the address is new. It asserts that both InicioViewModel
    /// and AdministradorViewModel recognise the administrator, so a wrong address stops the test
    /// before any command runs.
    /// </summary>
    static (NavigationPage Navegacion, AdministradorViewModel Vm) AbrirComoAdministrador()
    {
        Flujo.Ingresar("Admin", EmailAdministrador);
        // The page is only constructed and never shown, so this checks only what its view model
        // knows without Appearing.
        Assert.True(Entorno.EnHiloPrincipal(() => Flujo.VistaModelo<InicioViewModel>(new InicioPage())).UsuarioEsAdministrador);
        var navegacion = Entorno.Abrir(() => new AdministradorPage());
        var vm = Flujo.VistaModelo<AdministradorViewModel>(navegacion.CurrentPage);
        Assert.True(vm.UsuarioEsAdministrador);
        return (navegacion, vm);
    }

    [Fact]
    public void OtroUsuario_NoTieneHerramientas()
    {
        // Registrar makes a fresh address with a Guid, so this user can never be the
        // administrator.
        Flujo.Registrar("Ana");

        Assert.False(Entorno.EnHiloPrincipal(() => Flujo.VistaModelo<InicioViewModel>(new InicioPage())).UsuarioEsAdministrador);
        var vm = Flujo.VistaModelo<AdministradorViewModel>(Entorno.Abrir(() => new AdministradorPage()).CurrentPage);
        Assert.False(vm.UsuarioEsAdministrador);
        // The subtitle is what the page's header shows in place of the tools.
        Assert.Equal("No eres administrador", vm.Subtitulo);
    }

    [Fact]
    public void CambiarVersion_EscribeElParametro_YLaValidacionLoVe()
    {
        var (_, vm) = AbrirComoAdministrador();
        try
        {
            // The parameter's partition key is "Version" plus the platform: Plataforma "Uwp" with
            // Valor "9.9.9" is read back from "VersionUwp".
            Flujo.Ejecutar(vm, vm.CambiarVersionCommand, new CambiarVersionParametros { Plataforma = "Uwp", Valor = "9.9.9" });
            Assert.Equal("9.9.9", CosmosDb.GetItemByPartitionKey<ParametroApp>("VersionUwp").Result.Valor);
            Flujo.Ejecutar(vm, vm.CambiarVersionCommand, new CambiarVersionParametros { Plataforma = "Android", Valor = "0.0.2" });
            Assert.Equal("0.0.2", CosmosDb.GetItemByPartitionKey<ParametroApp>("VersionAndroid").Result.Valor);

            var sesion = Entorno.Navegacion(() => new MainPage(false, false));
            var vmMain = Flujo.VistaModelo<MainPageViewModel>(sesion.CurrentPage);
            Assert.True(Flujo.Ejecutar(vmMain, () => Entorno.Mostrar(sesion), "VersionNoVigente").Ocurrio("VersionNoVigente"));
        }
        finally
        {
            // Runs even when an assertion fails. Otherwise VersionAndroid would stay at 0.0.2, and
            // every later test that shows MainPage would hit VersionNoVigente.
            Entorno.FijarVersion(VersionTracking.CurrentVersion);
        }
    }

    [Fact]
    public void Limpiezas_ListanLoQueEncuentran_YBorranLoEncontrado()
    {
        var (_, vm) = AbrirComoAdministrador();

        // Log lines have the form "id: name".
        Flujo.Ejecutar(vm, vm.GetHogaresSinUsuariosCommand);
        Assert.Contains("semilla-hogar-vacio: Sin integrantes", vm.Logs);

        Flujo.Ejecutar(vm, vm.GetUsuariosNoRegistradosSinHogarCommand);
        // The line right after a user's entry, indented three spaces, tells what was found for
        // that user.
        Assert.Equal("   Sin grupos asociados", vm.Logs[vm.Logs.IndexOf("semilla-no-registrado: Invitado viejo") + 1]);

        Flujo.Ejecutar(vm, vm.GetUsuariosVencidosCommand);
        Assert.Contains(vm.UsuariosVencidos, u => u.Id == "semilla-usuario-vencido");
        // The signed-in administrator must never be offered for deletion.
        Assert.DoesNotContain(vm.UsuariosVencidos, u => u.Email == EmailAdministrador);
        // Deletes only what the previous Get put in UsuariosVencidos and appends ": BORRADO" to
        // each logged line.
        Flujo.Ejecutar(vm, vm.BorrarUsuariosVencidosCommand);
        Assert.Contains("semilla-usuario-vencido: Vencido: BORRADO", vm.Logs);
        // Users are partitioned by email, so the deleted user is looked up by address.
        Assert.Null(CosmosDb.GetItemByPartitionKey<Usuario>("vencido@correo.example").Result);

        Flujo.Ejecutar(vm, vm.GetHogaresBorradosVencidosCommand);
        Assert.Equal(["semilla-hogar-borrado"], vm.HogaresBorradosVencidos.Select(h => h.Id));
        Flujo.Ejecutar(vm, vm.BorrarHogaresBorradosVencidosCommand);
        Assert.Contains("semilla-hogar-borrado: Borrado viejo: BORRADO", vm.Logs);
        // A household's partition key is its own id.
        Assert.False(CosmosDb.GetItemDetalleEncontrado<Hogar>("semilla-hogar-borrado", "semilla-hogar-borrado").Result.Encontrado);

        Flujo.Ejecutar(vm, vm.GetGastosHuerfanosCommand);
        Assert.Contains(vm.GastosSinHogar, g => g.Id == "semilla-gasto-huerfano");
        Assert.DoesNotContain(vm.GastosSinHogar, g => g.Id == "semilla-gasto-antiguo");
        Flujo.Ejecutar(vm, vm.BorrarGastosHuerfanosCommand);
        Assert.Contains("semilla-gasto-huerfano: Huérfano: BORRADO", vm.Logs);
        // The orphan's household id points to a household that doesn't exist; after deletion no
        // expense is left under it.
        Assert.Empty(CosmosDb.GetGastosHogar("semilla-hogar-inexistente").Result);
    }

    [Fact]
    public void ActualizarUsuariosNoRegistrados_ReemplazaLosDeEstructuraAntigua()
    {
        var (_, vm) = AbrirComoAdministrador();

        // Replaces each user without an email by a new user and moves references to the new one.
        Flujo.Ejecutar(vm, vm.ActualizarUsuariosNoRegistradosCommand);

        // Six spaces of indent mark lines nested under a household's entry.
        Assert.Contains("      semilla-usuario-sin-email: Antiguo", vm.Logs);
        Assert.Contains("      Original borrado", vm.Logs);
        var hogar = CosmosDb.GetItem<Hogar>("semilla-hogar-antiguo", "semilla-hogar-antiguo").Result;
        // The household keeps exactly one member id, the replacement, read in the household's
        // partition.
        var reemplazo = CosmosDb.GetItem<Usuario>(Assert.Single(hogar.IdsUsuarios), hogar.Id).Result;
        Assert.Equal("Antiguo", reemplazo.Nombre);
        // The only expense of the household must now credit its first payment to the replacement.
        Assert.Equal(reemplazo.Id, CosmosDb.GetGastosHogar(hogar.Id).Result.Single().Pagos[0].IdUsuario);
        // GetItemById searches by id alone, so this shows the original is gone from every
        // partition.
        Assert.Null(CosmosDb.GetItemById<Usuario>("semilla-usuario-sin-email").Result);
    }

    [Fact]
    public void CopiarLineaDelLog_LaPoneEnElPortapapeles()
    {
        var (navegacion, vm) = AbrirComoAdministrador();
        Flujo.Ejecutar(vm, vm.GetHogaresSinUsuariosCommand);
        // Single also checks that exactly one list in the page is bound to Logs.
        var logs = navegacion.CurrentPage.GetVisualTreeDescendants().OfType<CollectionView>().Single(c => c.ItemsSource == vm.Logs);

        // Selecting a line, as a tap does, is what copies it.
        Flujo.Ejecutar(vm, () => logs.SelectedItem = "semilla-hogar-vacio: Sin integrantes");

        // The in-memory clipboard completes at once, so reading Result does not block.
        Assert.Equal("semilla-hogar-vacio: Sin integrantes", Plataforma.Dispositivo.Portapapeles.GetTextAsync().Result);
    }
}
