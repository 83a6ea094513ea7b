/*
 * Checks that every page can be built: after Entorno.Preparar, it creates one instance of each
 * page on the main thread with a minimal one-member group, then requires each page to have content
 * and Plataforma.Dispositivo to have logged no errors.
 */
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Pages;
using Xunit;

namespace CuentasClaras.Tests;

public class PantallasTests
{
    [Fact]
    public void CadaPantallaAbre()
    {
        Entorno.Preparar();
        var hogar = new Hogar { Nombre = "Casa", IdsUsuarios = ["u1"], NombresUsuarios = ["Ana"] };

        ContentPage[] paginas = Entorno.EnHiloPrincipal<ContentPage[]>(() =>
        [
            new MainPage(false, false),
            new ModoPage("u1"),
            new InicioPage(),
            new NotificacionesPage(),
            new ListaHogaresPage(),
            new HogarPage(hogar),
            new DetalleHogarPage(true, hogar),
            new DetalleGastoPage("u1", hogar, new Gasto(), true),
            new AdministradorPage(),
            new ParrafosPage(ConstApp.NombreApp, "Acerca de", ConstApp.ParrafosAcercaDe),
        ]);

        Assert.All(paginas, p => Assert.NotNull(p.Content));
        // Errors raised while building pages are logged, not thrown, so this catches failures that
        // construction alone would hide.
        Assert.Empty(Plataforma.Dispositivo.Errores);
    }
}
