/*
 * Tests the movement and offline-mode flows by driving the real pages and view models the way a
 * person would, then checking both what CosmosDb holds and what the group page shows after
 * refreshing. The helpers are used in order: GrupoConDos registers Ana and opens HogarPage on a
 * group with a second member, NuevoMovimiento taps the header's button and returns the pushed
 * DetalleGastoPage with its view model, and Escribir fills description and value. The offline test
 * turns off the network through Plataforma.Dispositivo.SinRed inside try/finally, so the tests
 * that follow run with the network back on.
 */
using CuentasClaras.Converters;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Pages;
using CuentasClaras.Services;
using CuentasClaras.ViewModels;
using CuentasClaras.Views;

namespace CuentasClaras.Tests;

/// <summary>Jobs of movements (DetalleGastoPage) and of the offline mode (ModoPage).</summary>
public class MovimientosTests
{
    /// <summary>A signed-in user's group with a second member, and its page open.</summary>
    static (Hogar Hogar, NavigationPage Navegacion) GrupoConDos()
    {
        // Ana is registered before the group is created, and the assertions below read index 0 of
        // Pagos and Beneficios as her share and index 1 as Pedro's.
        Flujo.Registrar("Ana");
        var (hogar, _) = Grupos.CrearConPedro();
        return (hogar, Entorno.Abrir(() => new HogarPage(hogar)));
    }

    /// <summary>"New movement" in the group's header, as a person taps it.</summary>
    static (DetalleGastoPage Pagina, DetalleGastoViewModel Vm) NuevoMovimiento(NavigationPage navegacion)
    {
        // The header is located by its type in the page's visual tree; Single throws if the page
        // shows none or more than one.
        var encabezado = navegacion.CurrentPage.GetVisualTreeDescendants().OfType<EncabezadoHogarView>().Single();
        // Pulsar calls the header's click handler by name, which pushes the detail page; the cast
        // on the next line fails if something else ends up on top.
        Flujo.Pulsar(encabezado, "NuevoGasto_Clicked");
        var pagina = (DetalleGastoPage)navegacion.CurrentPage;
        return (pagina, Flujo.VistaModelo<DetalleGastoViewModel>(pagina));
    }

    static void Escribir(DetalleGastoViewModel vm, string descripcion, double valor)
    {
        // Both properties are set on the main thread so the view model's change handlers run
        // there, as they would from the UI; the lambda returns 0 to fit the value-returning
        // EnHiloPrincipal.
        Entorno.EnHiloPrincipal(() => { vm.Gasto.Descripcion = descripcion; vm.Gasto.Valor = valor; return 0; });
        // Waits for work started by those setters, such as the default split checked right after
        // Escribir returns.
        Flujo.Esperar();
    }

    /// <summary>
    /// Finds the one label with the given AutomationId, such as "Beneficios1" for the second entry
    /// of the benefits list.
    /// </summary>
    static Label Todo(DetalleGastoPage pagina, string automationId) =>
        pagina.GetVisualTreeDescendants().OfType<Label>().Single(l => l.AutomationId == automationId);

    [Fact]
    public void AgregarMovimiento_SeGuardaYApareceEnLaListaYElBalance()
    {
        var (hogar, navegacion) = GrupoConDos();
        var (pagina, vm) = NuevoMovimiento(navegacion);
        Escribir(vm, "Mercado", 30000);
        // The default puts the whole 30000 on the first member's payment and splits the benefit
        // evenly: 30000 / 2 = 15000 each.
        Assert.Equal([30000d, 0d], vm.Gasto.Pagos.Select(p => p.ValorUsuario));
        Assert.Equal([15000d, 15000d], vm.Gasto.Beneficios.Select(p => p.ValorUsuario));

        // Ejecutar runs the command and waits for the named message; Ocurrio confirms the
        // completion was actually reported.
        Assert.True(Flujo.Ejecutar(vm, vm.GuardarCommand, null, "GuardarCompletado").Ocurrio("GuardarCompletado"));

        Assert.Equal("Mercado", Assert.Single(CosmosDb.GetGastosHogar(hogar.Id).Result).Descripcion);
        // A successful save pops the detail page, leaving HogarPage on top.
        Assert.IsType<HogarPage>(navegacion.CurrentPage);
        var vmHogar = Flujo.VistaModelo<HogarViewModel>(navegacion.CurrentPage);
        // Raising Appearing reloads the group page; the test waits for RefrescarListaCompletado
        // before reading the list.
        Flujo.Ejecutar(vmHogar, () => navegacion.CurrentPage.SendAppearing(), "RefrescarListaCompletado");
        Assert.Equal("Mercado: ", Assert.Single(vmHogar.GastosMostrar).Descripcion);
        // Ana paid 30000 and received 15000, net +15000; Pedro paid 0 and received 15000, net
        // -15000.
        Assert.Equal([15000d, -15000d], vmHogar.UsuariosBalances.Select(b => b.Valor));
    }

    [Fact]
    public void RepartosPorIgualYTodo_YSugerenciaDeDescripcion()
    {
        var (hogar, navegacion) = GrupoConDos();
        // A stored movement is added and the page refreshed, so its description is available for
        // the suggestion.
        Grupos.Gasto(Grupos.Leer(hogar), "Mercado semanal", 100, DateTime.Today);
        var vmHogar = Flujo.VistaModelo<HogarViewModel>(navegacion.CurrentPage);
        Flujo.Ejecutar(vmHogar, vmHogar.RefrescarPaginaCommand, null, "RefrescarListaCompletado");
        var (pagina, vm) = NuevoMovimiento(navegacion);
        Escribir(vm, "merc", 1001);

        // "merc" matches the start of "Mercado semanal" regardless of case.
        Assert.Equal("Mercado semanal", vm.Sugerencia);
        Assert.True(vm.SugerenciaVisible);

        // Splitting 1001 evenly between two members gives 501 and 500, with the odd unit on the
        // first one.
        Flujo.Pulsar(pagina, "ButtonTodosPagos_Clicked", new Label());
        Assert.Equal([501d, 500d], vm.Gasto.Pagos.Select(p => p.ValorUsuario));
        // Tapping "all" on the second benefit entry moves the whole 1001 there and leaves the
        // first at zero.
        Flujo.Pulsar(pagina, "LabelTodo_Tapped", Todo(pagina, "Beneficios1"));
        Assert.Equal([0d, 1001d], vm.Gasto.Beneficios.Select(p => p.ValorUsuario));
    }

    /// <summary>
    /// Each row gives description, total, Ana's payment, Ana's benefit and the expected warning;
    /// for example, 60 paid against a total of 100 fails the sum rule, and Ana paying and receiving
    /// all 100 leaves a single member on both sides.
    /// </summary>
    [Theory]
    [InlineData("", 100, 100, 0, "Se requiere la descripción del movimiento")]
    [InlineData("(Balance inicial)", 100, 100, 0, "La descripción que usaste está reservada para operación de la App, usa una diferente.")]
    [InlineData("Luz", 100, 60, 0, "La suma del valor pagado de cada integrante no coincide con el valor total del movimiento")]
    [InlineData("Luz", 100, 100, 100, "No es posible guardar el movimiento, solamente hay un integrante con valor en 'Asumido por' y en 'A favor de'")]
    public void GuardarMovimiento_RechazaDatosInvalidos(string descripcion, double valor, double pagaAna, double beneficioAna, string mensaje)
    {
        var (hogar, navegacion) = GrupoConDos();
        var (_, vm) = NuevoMovimiento(navegacion);
        Escribir(vm, descripcion, valor);
        // The shares are overwritten after Escribir so they replace its defaults; benefits always
        // add up to the total, so in row three 0 + 100 = 100 and only the payment sum breaks.
        vm.Gasto.Pagos[0].ValorUsuario = pagaAna;
        vm.Gasto.Beneficios[0].ValorUsuario = beneficioAna;
        vm.Gasto.Beneficios[1].ValorUsuario = valor - beneficioAna;

        Assert.Equal(mensaje, Flujo.Ejecutar(vm, vm.GuardarCommand, null, "GuardarCompletado").Aviso.Mensaje);
        // A rejected save writes nothing to the database.
        Assert.Empty(CosmosDb.GetGastosHogar(hogar.Id).Result);
    }

    [Fact]
    public void EditarYBorrarMovimiento()
    {
        var (hogar, navegacion) = GrupoConDos();
        var gasto = Grupos.Gasto(Grupos.Leer(hogar), "Mercado", 100, DateTime.Today);
        var vmHogar = Flujo.VistaModelo<HogarViewModel>(navegacion.CurrentPage);
        Flujo.Ejecutar(vmHogar, vmHogar.RefrescarPaginaCommand, null, "RefrescarListaCompletado");
        // The group page holds more than one CollectionView; the one bound to GastosMostrar is the
        // movement list.
        var coleccion = navegacion.CurrentPage.GetVisualTreeDescendants().OfType<CollectionView>().First(c => c.ItemsSource == vmHogar.GastosMostrar);

        // Selecting a movement opens its detail page for an existing entry, hence Nuevo is false.
        Flujo.Ejecutar(vmHogar, () => coleccion.SelectedItem = vmHogar.GastosMostrar[0]);
        var vm = Flujo.VistaModelo<DetalleGastoViewModel>(navegacion.CurrentPage);
        Assert.False(vm.Nuevo);
        vm.Gasto.Descripcion = "Mercado grande";
        Assert.True(Flujo.Ejecutar(vm, vm.GuardarCommand, null, "GuardarCompletado").Ocurrio("GuardarCompletado"));
        Assert.Equal("Mercado grande", CosmosDb.GetItem<Gasto>(gasto.Id, hogar.Id).Result.Descripcion);

        // A second detail page is opened directly on the stored movement, with the constructor's
        // last argument false, to run the delete command.
        var editar = Entorno.Abrir(() => new DetalleGastoPage(App.UsuarioAutenticado.Id, vmHogar.Hogar, vmHogar.Gastos[0], false));
        vm = Flujo.VistaModelo<DetalleGastoViewModel>(editar.CurrentPage);
        Assert.True(Flujo.Ejecutar(vm, vm.BorrarCommand, null, "BorrarCompletado").Ocurrio("BorrarCompletado"));
        Assert.Empty(CosmosDb.GetGastosHogar(hogar.Id).Result);
    }

    [Fact]
    public void SinConexion_GuardaEnElDispositivo_CuentaPorGrupo_YSubeAlVolverAlGrupo()
    {
        var (hogar, _) = GrupoConDos();
        var sesion = Entorno.Navegacion(() => new MainPage(false, false));
        // The session is validated online first; only then is the network turned off.
        Flujo.Ejecutar(Flujo.VistaModelo<MainPageViewModel>(sesion.CurrentPage), () => Entorno.Mostrar(sesion), "ValidarSesionCompletado");
        // Every call from here sees the device without network; the finally block restores it even
        // if an assertion fails.
        Plataforma.Dispositivo.SinRed = true;
        try
        {
            var navegacion = Entorno.Navegacion(() => new ModoPage(App.UsuarioAutenticado.Id));
            var vmModo = Flujo.VistaModelo<ModoViewModel>(navegacion.CurrentPage);
            var contadosAlMostrar = new List<int?>();
            var enHiloPrincipal = new List<bool>();
            // Each time HogaresLoc is replaced, records the counts shown and whether the
            // notification came on the main thread; the asserts that follow expect exactly one
            // such notification, with a count of 0, on the main thread.
            vmModo.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vmModo.HogaresLoc)) { contadosAlMostrar.AddRange(vmModo.HogaresLoc.Select(h => h.NumGastos)); enHiloPrincipal.Add(MainThread.IsMainThread); } };
            Flujo.Ejecutar(vmModo, () => Entorno.Mostrar(navegacion));
            Assert.Equal([0], contadosAlMostrar);
            Assert.Equal([true], enHiloPrincipal);

            // Saves up to MaximoMovimientosOffline movements; the converter text asserted after
            // the loop pins that limit at 2.
            for (int i = 1; i <= ConstApp.MaximoMovimientosOffline; i++)
            {
                var coleccion = navegacion.CurrentPage.GetVisualTreeDescendants().OfType<CollectionView>().Single();
                Flujo.Ejecutar(vmModo, () => coleccion.SelectedItem = vmModo.HogaresLoc.Single());
                var vm = Flujo.VistaModelo<DetalleGastoViewModel>(navegacion.CurrentPage);
                Assert.True(vm.Offline);
                Escribir(vm, "Sin red " + i, 100);
                Assert.True(Flujo.Ejecutar(vm, vm.GuardarCommand, null, "GuardarCompletado").Ocurrio("GuardarCompletado"));
                // Raising Appearing on ModoPage recounts the movements stored on the device, one
                // more after each save.
                Flujo.Ejecutar(vmModo, () => navegacion.CurrentPage.SendAppearing());
                Assert.Equal(i, vmModo.HogaresLoc.Single().NumGastos);
            }
            Assert.Equal("2 movimientos agregados sin conexión", new MovimientoOfflineConverter().Convert(vmModo.HogaresLoc[0].NumGastos, typeof(string), null, null));
            var colec = navegacion.CurrentPage.GetVisualTreeDescendants().OfType<CollectionView>().Single();
            // Clearing and then reselecting raises a new selection; at the limit no detail page
            // opens and ModoPage stays on top.
            Flujo.Ejecutar(vmModo, () => { colec.SelectedItem = null; colec.SelectedItem = vmModo.HogaresLoc.Single(); });
            Assert.IsType<ModoPage>(navegacion.CurrentPage);
        }
        finally
        {
            Plataforma.Dispositivo.SinRed = false;
        }

        // Movements saved offline stayed on the device and none reached the database.
        Assert.Empty(CosmosDb.GetGastosHogar(hogar.Id).Result);
        // Opening the group with the network back uploads both stored movements and empties the
        // local store.
        var vmHogar = Grupos.AbrirHogar(hogar);
        Assert.Equal(["Sin red 1", "Sin red 2"], CosmosDb.GetGastosHogar(hogar.Id).Result.Select(g => g.Descripcion).Order());
        Assert.Empty(App.LocalDb.GetGastosHogarAsync(hogar.Id).Result);
        Assert.Equal(2, vmHogar.GastosMostrar.Count);
    }
}
