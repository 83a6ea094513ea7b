/*
 * End-to-end tests that drive the group pages' view models through their commands, the same way a
 * user would. Each test starts by registering a user, which becomes the signed-in one, and builds
 * its groups with the Grupos helpers. It then checks three things: the documents read back from
 * CosmosDb, the mails captured by Correos, and the notices or named events returned by
 * Flujo.Ejecutar. Several tests set App.UsuarioAutenticado and App.HogaresUsuarioAutenticado by
 * hand, because the pages read those shared values to decide who acts and which groups they know
 * of.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Pages;
using CuentasClaras.Services;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Tests;

/// <summary>Jobs of groups and members (ListaHogaresPage, HogarPage, DetalleHogarPage).</summary>
public class GruposTests
{
    [Fact]
    public void CrearGrupo_LoGuardaConElUsuarioComoIntegranteYPropietario_YFaltanDatosSinNombre()
    {
        var usuario = Flujo.Registrar("Ana");

        var hogar = Grupos.Leer(Grupos.Crear("Casa"));

        Assert.Equal([usuario.Id], hogar.IdsUsuarios);
        Assert.Equal(["Ana"], hogar.NombresUsuarios);
        Assert.Equal(usuario.Id, hogar.IdUsuarioPropietario);
        Assert.Contains(App.HogaresUsuarioAutenticado, h => h.Id == hogar.Id);

        // A new group with a description but no name. Saving it must report FaltanDatos, and both
        // event names are listed so the result can tell which of the two fired.
        var vm = Flujo.VistaModelo<DetalleHogarViewModel>(Entorno.Abrir(() => new DetalleHogarPage(true, new Hogar { Descripcion = "d" })).CurrentPage);
        Assert.True(Flujo.Ejecutar(vm, vm.GuardarCommand, null, "FaltanDatos", "GuardarCompletado").Ocurrio("FaltanDatos"));
    }

    [Fact]
    public void ListaDeGrupos_SeparaActivosHistoricosYBorrados_YRestauraUnBorrado()
    {
        Flujo.Registrar("Beto");
        var activo = Grupos.Crear("Activo");
        var historico = Grupos.Crear("Viejo");
        var borrado = Grupos.Crear("Borrado");
        var vmHistorico = Grupos.AbrirDetalle(historico);
        Flujo.Ejecutar(vmHistorico, vmHistorico.InvertirHistoricoCommand);
        var vmBorrado = Grupos.AbrirDetalle(borrado);
        Flujo.Ejecutar(vmBorrado, vmBorrado.BorrarCommand);
        // Emptying the cached list means the three lists asserted below can only have been filled
        // by the refresh.
        App.HogaresUsuarioAutenticado = [];

        var vm = Flujo.VistaModelo<ListaHogaresViewModel>(Entorno.Abrir(() => new ListaHogaresPage()).CurrentPage);
        Flujo.Ejecutar(vm, vm.RefrescarListaCommand, true);

        Assert.Equal([activo.Id], vm.Hogares.Select(h => h.Id));
        Assert.Equal([historico.Id], vm.HogaresHistoricos.Select(h => h.Id));
        Assert.Equal([borrado.Id], vm.HogaresBorrados.Select(h => h.Id));

        Assert.True(Flujo.Ejecutar(vm, vm.RestaurarHogarCommand, vm.HogaresBorrados[0], "RestaurarHogarCompletado").Ocurrio("RestaurarHogarCompletado"));
        Assert.False(Grupos.Leer(borrado).Borrado);
        // The restored group joins the active one, so the active list holds two.
        Assert.Equal(2, vm.Hogares.Count);
        Assert.Empty(vm.HogaresBorrados);
    }

    [Fact]
    public void PaginaDelGrupo_ListaLoMasRecientePrimero_ConBalance_YBusca()
    {
        var usuario = Flujo.Registrar("Carla");
        // The returned group object predates Pedro's addition, but Grupos.Gasto reads its
        // IdsUsuarios. It still holds both members here because the test rereads nothing and this
        // object comes back from Crear, while CrearConPedro's page adds Pedro to the same instance
        // only if the view model shares it. The asserts below, with two balances, show that it
        // does.
        var (hogar, _) = Grupos.CrearConPedro();
        Grupos.Gasto(hogar, "Mercado", 30000, new DateTime(2026, 1, 5));
        // Worked balance. Mercado, 30000, is paid by the first member and split 15000 each. Luz,
        // 10000, is paid by the second and split 5000 each. The first member paid 30000 and
        // benefited 20000, giving +10000; the second paid 10000 and benefited 20000, giving
        // -10000.
        Grupos.Gasto(hogar, "Luz", 10000, new DateTime(2026, 2, 1), pagador: 1);

        var vm = Grupos.AbrirHogar(hogar);
        Flujo.Ejecutar(vm, vm.RefrescarPaginaCommand, null, "RefrescarListaCompletado");

        // Luz is dated February and Mercado January, so the newest movement comes first.
        Assert.Equal(["Luz: ", "Mercado: "], vm.GastosMostrar.Select(g => g.Descripcion));
        Assert.Equal([usuario.Id, hogar.IdsUsuarios[1]], vm.UsuariosBalances.Select(b => b.Id));
        Assert.Equal([10000d, -10000d], vm.UsuariosBalances.Select(b => b.Valor));

        Entorno.EnHiloPrincipal(() => vm.TextMovimientoBuscar = "merc");
        // The filter from the typed text is not assumed to apply at once. The test sleeps past a
        // second, then waits for pending work before checking the list.
        Thread.Sleep(1200);
        Flujo.Esperar();
        Assert.Equal(["Mercado: "], vm.GastosMostrar.Select(g => g.Descripcion));
    }

    [Fact]
    public void EditarGrupo_GuardaLosCambios_YAvisaUnCambioHechoDesdeOtroDispositivo()
    {
        Flujo.Registrar("Dario");
        var hogar = Grupos.Crear("Casa");
        var vm = Grupos.AbrirDetalle(hogar);
        vm.Hogar.Nombre = "Casa nueva";
        vm.Hogar.BeneficiosRep = false;
        Assert.True(Flujo.Ejecutar(vm, vm.GuardarCommand, null, "GuardarCompletado").Ocurrio("GuardarCompletado"));
        Assert.Equal("Casa nueva", Grupos.Leer(hogar).Nombre);
        Assert.False(Grupos.Leer(hogar).BeneficiosRep);

        // This writes the group from outside the open page. The view model's copy becomes older
        // than the stored one, so its next save must be refused.
        var otroDispositivo = Grupos.Leer(hogar);
        otroDispositivo.Descripcion = "Cambiada en otro lado";
        CosmosDb.ActualizarItem(otroDispositivo, hogar.Id).Wait();
        vm.Hogar.Nombre = "Casa mía";
        var resultado = Flujo.Ejecutar(vm, vm.GuardarCommand, null, "GuardarCompletado");

        Assert.False(resultado.Ocurrio("GuardarCompletado"));
        Assert.StartsWith("Se han realizado cambios previos en el grupo desde otro dispositivo", resultado.Aviso.Mensaje);
        // The refused save leaves both the earlier name and the outside description in the store.
        Assert.Equal("Casa nueva", Grupos.Leer(hogar).Nombre);
        Assert.Equal("Cambiada en otro lado", Grupos.Leer(hogar).Descripcion);
    }

    [Fact]
    public void Integrantes_AgregarRenombrarBorrarSoloLecturaYPropiedad()
    {
        var ana = Flujo.Registrar("Ana");
        var (hogar, vmHogar) = Grupos.CrearConPedro();
        // The group is reread so the movement includes the second member, who pays all 300. That
        // gives Pedro movements and leaves Rosa, added after, with none.
        Grupos.Gasto(Grupos.Leer(hogar), "Mercado", 300, DateTime.Today, pagador: 1);
        Flujo.Ejecutar(vmHogar, vmHogar.AgregarUsuarioNoRegistradoCommand, "Rosa");
        var guardado = Grupos.Leer(hogar);
        Assert.Equal(["Ana", "Pedro", "Rosa"], guardado.NombresUsuarios);
        string pedro = guardado.IdsUsuarios[1], rosa = guardado.IdsUsuarios[2];
        // A member without an account is stored as a Usuario in the group's partition, whose Email
        // holds the group id.
        Assert.Equal(hogar.Id, CosmosDb.GetItem<Usuario>(pedro, hogar.Id).Result.Email);

        var vm = Grupos.AbrirDetalle(hogar);
        Flujo.Ejecutar(vm, vm.CambiarNombreUsuarioCommand, new UsuarioIdNombre { Id = pedro, Nombre = "Pedro P" });
        Assert.Equal("Pedro P", Grupos.Leer(hogar).NombresUsuarios[1]);
        // Renaming a member also rewrites the name stored in the group's movements.
        Assert.Equal("Pedro P", CosmosDb.GetGastosHogar(hogar.Id).Result[0].Pagos[1].NombreUsuario);

        // A member with movements cannot be removed; the second call shows that one without
        // movements can be.
        Assert.Equal("No es posible borrar este integrante, tiene movimientos asociados en el grupo.", Flujo.Ejecutar(vm, vm.BorrarUsuarioCommand, pedro).Aviso.Mensaje);
        Flujo.Ejecutar(vm, vm.BorrarUsuarioCommand, rosa);
        Assert.DoesNotContain(rosa, Grupos.Leer(hogar).IdsUsuarios);

        var beto = Flujo.Registrar("Beto");
        var conBeto = Grupos.Unir(hogar, beto);
        App.UsuarioAutenticado = ana;
        // Ana is signed in again with the group that now includes Beto, so the detail page lists
        // him.
        App.HogaresUsuarioAutenticado = [conBeto];
        vm = Grupos.AbrirDetalle(conBeto);
        Assert.Equal("Fijar estado 'Sólo lectura'", vm.UsuariosEnHogar.Single(u => u.Id == beto.Id).SoloLecturaLabel);
        Flujo.Ejecutar(vm, vm.InvertirSoloLecturaCommand, beto.Id);
        Assert.Equal([beto.Id], Grupos.Leer(hogar).IdsUsuariosSoloLectura);
        Assert.Equal("Quitar estado 'Sólo lectura'", vm.UsuariosEnHogar.Single(u => u.Id == beto.Id).SoloLecturaLabel);
        // Members without an account get no read-only toggle.
        Assert.False(vm.UsuariosEnHogar.Single(u => u.Id == pedro).OperacionSoloLecturaVisible);
        Flujo.Ejecutar(vm, vm.InvertirSoloLecturaCommand, beto.Id);
        Assert.Empty(Grupos.Leer(hogar).IdsUsuariosSoloLectura);
        App.UsuarioAutenticado = beto;
        // Beto, who is not the owner, sees no toggle for Ana.
        Assert.False(Grupos.AbrirDetalle(Grupos.Leer(hogar)).UsuariosEnHogar.Single(u => u.Id == ana.Id).OperacionSoloLecturaVisible);
        App.UsuarioAutenticado = ana;

        // The group is left with no owner and the signed-in user marked read-only. Taking
        // ownership must clear both, which the named event reports.
        var actual = Grupos.Leer(hogar);
        actual.IdUsuarioPropietario = null;
        actual.IdsUsuariosSoloLectura = [ana.Id];
        actual = CosmosDb.ActualizarItem(actual, hogar.Id).Result;
        App.HogaresUsuarioAutenticado = [actual];
        vmHogar = Grupos.AbrirHogar(actual);
        Flujo.Ejecutar(vmHogar, vmHogar.FijarUsuarioPropietarioCommand, null, "UsuarioAutenticadoRemovidoDeSoloLectura");
        Assert.Equal(ana.Id, Grupos.Leer(hogar).IdUsuarioPropietario);
        Assert.Empty(Grupos.Leer(hogar).IdsUsuariosSoloLectura);
    }

    [Fact]
    public void Invitar_RegistradoOSinCuenta_RechazaRepetidosEIntegrantes_YRegistraOCancelaUnPlaceholder()
    {
        var invitado = Flujo.Registrar("Invitado");
        var ana = Flujo.Registrar("Ana");
        var hogar = Grupos.Crear("Casa");
        var vm = Grupos.AbrirHogar(hogar);

        // Inviting a registered address stores one Solicitud for this group on that user and mails
        // them.
        Assert.Equal(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, Flujo.Ejecutar(vm, vm.EnviarSolicitudCommand, invitado.Email).Aviso.TipoFinalizado);
        Assert.Equal(hogar.Id, Assert.Single(CosmosDb.GetItemByPartitionKey<Usuario>(invitado.Email).Result.Solicitudes).IdHogar);
        Assert.Contains(Correos.Para(invitado.Email), c => c.Asunto.Contains("Te han invitado al grupo 'Casa'"));
        Assert.Equal("Ya existe una invitación del e-mail ingresado para este grupo.", Flujo.Ejecutar(vm, vm.EnviarSolicitudCommand, invitado.Email).Aviso.Mensaje);
        Assert.Equal("El usuario asociado al e-mail ingresado ya pertenece a este grupo.", Flujo.Ejecutar(vm, vm.EnviarSolicitudCommand, ana.Email).Aviso.Mensaje);

        // A fresh random address, so it is certainly not registered.
        var nuevo = $"nuevo-{Guid.NewGuid():N}@correo.example";
        Assert.Contains("no está registrado en la App", Flujo.Ejecutar(vm, vm.EnviarSolicitudCommand, nuevo).Aviso.Mensaje);
        var sinCuenta = CosmosDb.GetItemByPartitionKey<Usuario>(nuevo).Result;
        // The invitation creates a user with no password, holding the pending invitation.
        Assert.True(string.IsNullOrEmpty(sinCuenta.Password));
        Assert.Single(sinCuenta.Solicitudes);
        Assert.Contains(Correos.Para(nuevo), c => c.Asunto.Contains("te ha invitado a hacer parte de la App"));

        Flujo.Ejecutar(vm, vm.AgregarUsuarioNoRegistradoCommand, "Pedro");
        var pedro = Grupos.Leer(hogar).IdsUsuarios[1];
        var vmDetalle = Grupos.AbrirDetalle(Grupos.Leer(hogar));
        var otro = Flujo.Registrar("Otro");
        App.UsuarioAutenticado = ana;
        // The tuple pairs a registered user's email with a no-account member's id. The invitation
        // asks that user to take that member's place, and the member records who was invited.
        Flujo.Ejecutar(vmDetalle, vmDetalle.EnviarSolicitudCommand, Tuple.Create(otro.Email, pedro));
        Assert.Equal(otro.Id, CosmosDb.GetItem<Usuario>(pedro, hogar.Id).Result.IdUsuarioSolicitudRegistroEnviada);
        Assert.Equal(pedro, Assert.Single(CosmosDb.GetItemByPartitionKey<Usuario>(otro.Email).Result.Solicitudes).IdUsuarioHogarRegistrar);

        // Cancelling clears both sides of that link.
        Flujo.Ejecutar(vmDetalle, vmDetalle.CancelarSolicitudRegistroCommand, pedro);
        Assert.Null(CosmosDb.GetItem<Usuario>(pedro, hogar.Id).Result.IdUsuarioSolicitudRegistroEnviada);
        Assert.Empty(CosmosDb.GetItemByPartitionKey<Usuario>(otro.Email).Result.Solicitudes);
    }

    [Fact]
    public void EnviarBalancePorCorreo_LlegaAlUsuario()
    {
        var usuario = Flujo.Registrar("Elena");
        var hogar = Grupos.Crear("Casa");
        Grupos.Gasto(hogar, "Mercado", 30000, DateTime.Today);
        var vm = Grupos.AbrirHogar(hogar);
        Flujo.Ejecutar(vm, vm.RefrescarPaginaCommand, null, "RefrescarListaCompletado");

        Assert.Equal("El balance de este grupo fue enviado a tu e-mail", Flujo.Ejecutar(vm, vm.EnviarEmailBalanceCommand, new ParamsEnviarEmailBalance()).Aviso.Mensaje);

        var correo = Correos.Para(usuario.Email).Last();
        Assert.Contains("Balance del grupo 'Casa'", correo.Asunto);
        // With a single member there is no debt, so the user's own line shows a zero amount.
        Assert.Contains("<b>Elena (T&#250;)</b>: <span style='color: green'>-$0", correo.Cuerpo);
    }

    [Fact]
    public void DuplicarYCrearConBalance_CopianIntegrantesConSusPlaceholders()
    {
        // Marta has an account from before Fabio's and joins his group after Pedro.
        var marta = Flujo.Registrar("Marta");
        var usuario = Flujo.Registrar("Fabio");
        // Member order is Fabio, Pedro, then Marta. The group is stored again and the cached copy
        // replaced, so the page sees all three.
        var hogar = Grupos.Unir(Grupos.CrearConPedro().Hogar, marta);
        App.ActualizarHogar_HogaresUsuarioAutenticado(hogar);
        // Worked numbers: 30000 paid by Pedro and shared by three, so 10000 each. Pedro ends at
        // +20000, and Fabio and Marta each at -10000.
        var gastos = new List<Gasto> { Grupos.Gasto(hogar, "Mercado", 30000, new DateTime(2026, 3, 1), pagador: 1) };
        var vm = Grupos.AbrirHogar(hogar);
        Flujo.Ejecutar(vm, vm.RefrescarPaginaCommand, null, "RefrescarListaCompletado");

        // A second tap while the first runs is ignored.
        Assert.Equal(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, Flujo.Ejecutar(vm, () => { vm.DuplicarCommand.Execute(null); vm.DuplicarCommand.Execute(null); }).Aviso.TipoFinalizado);
        // The copy belongs to the signed-in user and is named after the original with a copy
        // suffix.
        var copia = Assert.Single(CosmosDb.GetHogaresUsuario(usuario.Id).Result, h => h.Nombre.StartsWith("Casa - Copia"));
        var integrantes = CosmosDb.GetItemsByIds<Usuario>(copia.IdsUsuarios).Result;
        // Every member of the copy exists as a Usuario whose name matches its slot. For Pedro this
        // means a new no-account member tied to the copy's id.
        Assert.Equal(copia.NombresUsuarios, copia.IdsUsuarios.Select(id => integrantes.Single(u => u.Id == id).Nombre));
        Assert.Equal(copia.Id, integrantes.Single(u => u.Nombre == "Pedro").Email);
        // Duplicating copies members but no movements.
        Assert.Empty(CosmosDb.GetGastosHogar(copia.Id).Result);

        Assert.Equal(FinalizadoGeneralEventArgs.TiposFinalizado.Ok, Flujo.Ejecutar(vm, vm.CrearHogarBalanceCommand).Aviso.TipoFinalizado);
        var anterior = Grupos.Leer(hogar);
        // Creating a group from the balance marks the old one historic and renames it.
        Assert.True(anterior.Historico);
        Assert.Equal("Casa (Histórico)", anterior.Nombre);
        var nuevo = CosmosDb.GetHogaresUsuario(usuario.Id).Result.Single(h => h.Nombre == "Casa");
        var balance = Assert.Single(CosmosDb.GetGastosHogar(nuevo.Id).Result);
        Assert.Equal(ConstApp.NombreMovimientoBalanceInicial, balance.Descripcion);
        // The single starting movement carries 20000, Pedro's positive balance from the traced
        // example above.
        Assert.Equal(20000, balance.Valor);
        Assert.All(balance.Pagos.Concat(balance.Beneficios), d => Assert.Contains(d.IdUsuario, nuevo.IdsUsuarios));
        var antes = Utils.CalcularBalanceGastos(gastos, false);
        var despues = Utils.CalcularBalanceGastos([balance], false);
        // Balances are compared slot by slot, so each member of the new group must owe or be owed
        // exactly what the one in the same position did before.
        Assert.Equal(anterior.IdsUsuarios.Select(id => antes.Single(b => b.Id == id).Valor),
            nuevo.IdsUsuarios.Select(id => despues.Single(b => b.Id == id).Valor));
    }

    [Fact]
    public void HistoricoBorrarYSalir_DelGrupo()
    {
        var beto = Flujo.Registrar("Beto");
        var ana = Flujo.Registrar("Ana");
        // Ana, registered last, is the signed-in user and creator; Beto is joined as the second
        // member.
        var hogar = Grupos.Unir(Grupos.Crear("Casa"), beto);
        App.ActualizarHogar_HogaresUsuarioAutenticado(hogar);
        var gasto = Grupos.Gasto(hogar, "Mercado", 1000, DateTime.Today);

        // The detail page receives the group's movement, which Ana paid.
        var vm = Grupos.AbrirDetalle(hogar, [gasto]);
        Flujo.Ejecutar(vm, vm.InvertirHistoricoCommand);
        Assert.True(Grupos.Leer(hogar).Historico);
        Flujo.Ejecutar(vm, vm.InvertirHistoricoCommand);
        Assert.False(Grupos.Leer(hogar).Historico);

        Flujo.Ejecutar(vm, vm.SalirCommand);
        var despues = Grupos.Leer(hogar);
        // After leaving, the signed-in user is gone from the member list.
        Assert.DoesNotContain(ana.Id, despues.IdsUsuarios);
        // Her slot now holds a no-account member, and the stored movement's payment points to that
        // new id, so the balance keeps its amounts.
        Assert.Equal(hogar.Id, CosmosDb.GetItem<Usuario>(despues.IdsUsuarios[0], hogar.Id).Result.Email);
        Assert.Equal(despues.IdsUsuarios[0], CosmosDb.GetGastosHogar(hogar.Id).Result[0].Pagos[0].IdUsuario);
        // The remaining member is told through a SalidaHogar confirmation.
        Assert.Contains(CosmosDb.GetItemByPartitionKey<Usuario>(beto.Email).Result.Confirmaciones, c => c.IdHogar == hogar.Id && c.Tipo == Confirmacion.TipoConfirmacion.SalidaHogar);
        Assert.DoesNotContain(App.HogaresUsuarioAutenticado, h => h.Id == hogar.Id);

        // Beto signs in with the updated group and deletes it, which marks it Borrado and mails
        // him.
        App.UsuarioAutenticado = beto;
        App.HogaresUsuarioAutenticado = [despues];
        vm = Grupos.AbrirDetalle(despues, CosmosDb.GetGastosHogar(hogar.Id).Result);
        Flujo.Ejecutar(vm, vm.BorrarCommand);
        Assert.True(Grupos.Leer(hogar).Borrado);
        Assert.Contains(Correos.Para(beto.Email), c => c.Cuerpo.Contains("Has borrado el grupo 'Casa'"));
    }
}
