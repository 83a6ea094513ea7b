/*
 * Tests the notifications page against stored users: two accounts are registered, Ana invites Beto
 * either to a new group or to take over Pedro's place in a group that already has a movement, and
 * the session then switches to Beto. NotificacionesPage then loads his invitations and
 * confirmations. Each test runs a command on NotificacionesViewModel and reads back the user and
 * group documents from CosmosDb, including the confirmations left for the inviter.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.Models;
using CuentasClaras.ModelsPages;
using CuentasClaras.Pages;
using CuentasClaras.Services;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Tests;

/// <summary>Jobs of invitations and notifications (NotificacionesPage), with two registered users.</summary>
public class NotificacionesTests
{
    /// <summary>
    /// Ana makes a group and invites Beto from it, or, with a placeholder, invites Beto to take
    /// over Pedro, a member without account who has a movement; Beto is then the one signed in.
    /// </summary>
    static (Usuario Ana, Usuario Beto, Hogar Hogar) AnaInvitaABeto(bool aOcuparPlaceholder = false)
    {
        // Beto registers first and Ana last, so Ana is the signed-in user who creates the group
        // and sends the invitation.
        var beto = Flujo.Registrar("Beto");
        var ana = Flujo.Registrar("Ana");
        if (!aOcuparPlaceholder)
            Invitar("Casa", beto);
        else
        {
            var conPedro = Grupos.Leer(Grupos.CrearConPedro().Hogar);
            // pagador: 1 makes Pedro the payer, so the movement has a payment that must later
            // carry Beto's id.
            Grupos.Gasto(conPedro, "Mercado", 100, DateTime.Today, pagador: 1);
            var vm = Grupos.AbrirDetalle(conPedro);
            // The tuple carries Beto's email and Pedro's id, naming the member the invitation
            // replaces.
            Flujo.Ejecutar(vm, vm.EnviarSolicitudCommand, Tuple.Create(beto.Email, conPedro.IdsUsuarios[1]));
        }
        // Fails unless exactly one invitation was stored on Beto's user.
        var invitacion = Assert.Single(CosmosDb.GetItemByPartitionKey<Usuario>(beto.Email).Result.Solicitudes);
        // Switching to Beto with no groups loaded makes him the viewer of the notifications page.
        App.UsuarioAutenticado = beto;
        App.HogaresUsuarioAutenticado = [];
        // The group is reread by the id taken from the invitation, which works for both branches
        // above.
        return (ana, beto, Grupos.Leer(new Hogar { Id = invitacion.IdHogar }));
    }

    /// <summary>The signed-in user makes the group and invites the user from its page.</summary>
    static void Invitar(string nombreGrupo, Usuario invitado)
    {
        var vm = Grupos.AbrirHogar(Grupos.Crear(nombreGrupo));
        Flujo.Ejecutar(vm, vm.EnviarSolicitudCommand, invitado.Email);
    }

    static void AgregarConfirmacion(Usuario usuario, Confirmacion.TipoConfirmacion tipo)
    {
        var guardado = CosmosDb.GetItemByPartitionKey<Usuario>(usuario.Email).Result;
        // A confirmation dated one day back, with sample group and member data whose names reach
        // the message text.
        guardado.Confirmaciones.Add(new Confirmacion { Tipo = tipo, IdHogar = "h", NombreHogar = "Finca", IdNuevoUsuario = "x", NombreNuevoUsuario = "Carla", EmailNuevoUsuario = "c@correo.example", Fecha = DateTime.UtcNow.AddDays(-1) });
        // The update is awaited so the page opened afterwards reads it.
        CosmosDb.ActualizarItem(guardado, usuario.Email).Wait();
    }

    static NotificacionesViewModel AbrirNotificaciones() =>
        Flujo.VistaModelo<NotificacionesViewModel>(Entorno.Abrir(() => new NotificacionesPage()).CurrentPage);

    [Fact]
    public void Lista_InvitacionesYConfirmaciones_ConSusTextos()
    {
        var (ana, beto, hogar) = AnaInvitaABeto();
        AgregarConfirmacion(beto, Confirmacion.TipoConfirmacion.SalidaHogar);

        var vm = AbrirNotificaciones();

        // Invitations are listed before confirmations.
        Assert.Equal([TipoNotificacion.Solicitud, TipoNotificacion.Confirmacion], vm.Notificaciones.Select(n => n.Tipo));
        // The inviter's name and her email in brackets are separated by a line break.
        Assert.Contains($"Tienes una invitación de Ana{Environment.NewLine} ({ana.Email})", vm.Notificaciones[0].Mensaje);
        Assert.EndsWith("para pertenecer al grupo 'Casa'", vm.Notificaciones[0].Mensaje);
        Assert.Equal($"Carla se ha dado de baja de tu grupo{Environment.NewLine}'Finca'", vm.Notificaciones[1].Mensaje);
    }

    [Fact]
    public void AceptarInvitacion_UneAlGrupo_QuitaLaInvitacion_YConfirmaALosDemas()
    {
        var (ana, beto, hogar) = AnaInvitaABeto();
        var vm = AbrirNotificaciones();
        // Offline, the accept that the page runs while the validation holds IsBusy lets it go.
        Plataforma.Dispositivo.SinRed = true;
        vm.IsBusy = true;
        Flujo.Ejecutar(vm, vm.AceptarSolicitudCommand, new NotificacionNombreUsuarioDiferente { Notificacion = vm.Notificaciones[0] });
        Plataforma.Dispositivo.SinRed = false;
        // The offline accept must leave IsBusy released.
        Assert.False(vm.IsBusy);

        // Validation performs the join and reports the result in the notice.
        var resultado = Flujo.Ejecutar(vm, vm.ValidarHogarSolicitudAceptarCommand, vm.Notificaciones[0]);

        Assert.Equal("Ahora haces parte del grupo 'Casa'", resultado.Aviso.Mensaje);
        // Beto is appended after Ana in the member list.
        Assert.Equal([ana.Id, beto.Id], Grupos.Leer(hogar).IdsUsuarios);
        Assert.Empty(CosmosDb.GetItemByPartitionKey<Usuario>(beto.Email).Result.Solicitudes);
        Assert.Contains(App.HogaresUsuarioAutenticado, h => h.Id == hogar.Id);
        // Ana, the only other member, gets exactly one confirmation naming Beto.
        var confirmacion = Assert.Single(CosmosDb.GetItemByPartitionKey<Usuario>(ana.Email).Result.Confirmaciones);
        Assert.Equal(Confirmacion.TipoConfirmacion.AceptacionHogar, confirmacion.Tipo);
        Assert.Equal("Beto", confirmacion.NombreNuevoUsuario);
        Assert.Equal(beto.Id, confirmacion.IdNuevoUsuario);
    }

    [Fact]
    public void AceptarInvitacionDeRegistro_TomaElLugarDelPlaceholderConSusMovimientos()
    {
        var (ana, beto, hogar) = AnaInvitaABeto(aOcuparPlaceholder: true);
        // Pedro's id is read before accepting, to check afterwards that it is gone.
        var pedro = Grupos.Leer(hogar).IdsUsuarios[1];
        var vm = AbrirNotificaciones();

        Flujo.Ejecutar(vm, vm.ValidarHogarSolicitudAceptarCommand, vm.Notificaciones[0]);

        var despues = Grupos.Leer(hogar);
        Assert.Equal([ana.Id, beto.Id], despues.IdsUsuarios);
        // No replacement is left in progress once the acceptance completes.
        Assert.Empty(despues.ReemplazosIdUsuarioEnProceso);
        // Pedro's payment in the "Mercado" movement now carries Beto's id.
        Assert.Equal(beto.Id, CosmosDb.GetGastosHogar(hogar.Id).Result[0].Pagos[1].IdUsuario);
        Assert.DoesNotContain(pedro, despues.IdsUsuarios);
    }

    [Fact]
    public void AceptarInvitacionDeGrupoBorrado_SeRechaza_YQuitaLaInvitacion()
    {
        var (ana, beto, hogar) = AnaInvitaABeto();
        // Ana sends two more invitations, so Beto holds three, and the first one's group is then
        // marked deleted.
        App.UsuarioAutenticado = ana;
        Invitar("Trastero", beto);
        Invitar("Desván", beto);
        App.UsuarioAutenticado = beto;
        var borrado = Grupos.Leer(hogar);
        // Storing the group as deleted makes its invitation fail validation.
        borrado.Borrado = true;
        CosmosDb.ActualizarItem(borrado, hogar.Id).Wait();
        var vm = AbrirNotificaciones();

        var resultado = Flujo.Ejecutar(vm, vm.ValidarHogarSolicitudAceptarCommand, vm.Notificaciones.Single(n => n.Mensaje.EndsWith("'Casa'")));

        Assert.Equal("No puedes aceptar la invitación: El grupo fue borrado.", resultado.Aviso.Mensaje);
        Assert.DoesNotContain(beto.Id, Grupos.Leer(hogar).IdsUsuarios);
        // Only the invitation for the deleted group is removed, and the other two keep their
        // order.
        Assert.Equal(["Trastero", "Desván"], CosmosDb.GetItemByPartitionKey<Usuario>(beto.Email).Result.Solicitudes.Select(x => x.NombreHogar));

        // The list's later entries still point at their own invitations.
        Flujo.Ejecutar(vm, vm.BorrarNotificacionCommand, vm.Notificaciones.Single(n => n.Mensaje.EndsWith("'Trastero'")), "BorrarNotificacionCompletado");
        Assert.Equal(["Desván"], CosmosDb.GetItemByPartitionKey<Usuario>(beto.Email).Result.Solicitudes.Select(x => x.NombreHogar));
    }

    [Fact]
    public void RechazarInvitacionYDescartarConfirmacion_QuitanCadaUnaLaSuya()
    {
        var (_, beto, _) = AnaInvitaABeto();
        AgregarConfirmacion(beto, Confirmacion.TipoConfirmacion.AceptacionHogar);
        var vm = AbrirNotificaciones();

        // Rejecting an invitation uses the same command as dismissing a confirmation; each removes
        // only its own entry.
        Flujo.Ejecutar(vm, vm.BorrarNotificacionCommand, vm.Notificaciones.Single(n => n.Tipo == TipoNotificacion.Solicitud), "BorrarNotificacionCompletado");
        var guardado = CosmosDb.GetItemByPartitionKey<Usuario>(beto.Email).Result;
        Assert.Empty(guardado.Solicitudes);
        Assert.Single(guardado.Confirmaciones);

        // After the invitation is gone, the list holds just the confirmation.
        Flujo.Ejecutar(vm, vm.BorrarNotificacionCommand, vm.Notificaciones.Single(), "BorrarNotificacionCompletado");
        Assert.Empty(CosmosDb.GetItemByPartitionKey<Usuario>(beto.Email).Result.Confirmaciones);
    }
}
