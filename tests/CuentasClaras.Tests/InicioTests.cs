/*
 * Tests of the start screen (MainPage), sign-up, sign-in with an emailed code, session restore,
 * and the home page (InicioPage). MainPage is opened either without validation, to type
 * credentials, or inside a navigation page whose first showing runs the session check. Session
 * data lives in SecureStorage and in parameters saved to App.LocalDb, and tests write or clear
 * these to pick the case under test. Page stacks are compared by type name to see where navigation
 * ended.
 */
using CuentasClaras.ClasesEventArgs;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using CuentasClaras.Models.Local;
using CuentasClaras.Pages;
using CuentasClaras.Services;
using CuentasClaras.ViewModels;

namespace CuentasClaras.Tests;

/// <summary>Jobs of the start, sign-in and home screens.</summary>
public class InicioTests
{
    static (NavigationPage Navegacion, MainPage Pagina, MainPageViewModel Vm) AbrirMainPage(bool baseModoPage, bool noValidar, string email = null)
    {
        // With noValidar the page opens straight away. Otherwise it is only built, and
        // ValidarSesion shows it, which starts the check.
        var navegacion = noValidar ? Entorno.Abrir(() => new MainPage(baseModoPage, noValidar, email))
            : Entorno.Navegacion(() => new MainPage(baseModoPage, noValidar, email));
        var pagina = (MainPage)navegacion.CurrentPage;
        return (navegacion, pagina, Flujo.VistaModelo<MainPageViewModel>(pagina));
    }

    /// <summary>Shows MainPage, whose Appearing runs the session check.</summary>
    static Resultado ValidarSesion(NavigationPage navegacion, MainPageViewModel vm) =>
        Flujo.Ejecutar(vm, () => Entorno.Mostrar(navegacion), "ValidarSesionCompletado", "IrToModoPage");

    [Fact]
    public void InicioSinSesionGuardada_MuestraLasOpcionesDeIngresoSinError()
    {
        Entorno.Preparar();
        // No saved token, so the check must fail quietly and leave the sign-in options on screen.
        SecureStorage.Default.RemoveAll();
        var (navegacion, pagina, vm) = AbrirMainPage(true, false);

        var resultado = ValidarSesion(navegacion, vm);

        Assert.Empty(resultado.Avisos);
        Assert.True(vm.ValidacionFallida);
        Assert.False(vm.StackValidandoSesionVisible);
        Assert.Equal(["MainPage"], Entorno.Pila(navegacion));
    }

    [Fact]
    public void Registrarse_CreaElUsuario_EnviaBienvenida_YGuardaLaSesion()
    {
        var usuario = Flujo.Registrar("Ana");

        var guardado = CosmosDb.GetItemByPartitionKey<Usuario>(usuario.Email).Result;
        Assert.Equal("Ana", guardado.Nombre);
        Assert.False(string.IsNullOrEmpty(guardado.Password));
        Assert.Equal(ConstApp.AuxDecryptError, CryptoUtils.DecryptString(guardado.Password));
        Assert.Contains(Correos.Para(usuario.Email), c => c.Asunto.Contains("Te has registrado"));
        Assert.True(JwtService.IsJwtTokenValid().Result);
        Assert.Equal(usuario.Id, JwtService.GetUsuarioValidarSesion().Result.Id);
    }

    [Theory]
    [InlineData("", "x@correo.example", "Ingresa un nombre para registrarte")]
    [InlineData("Ana", " ", "Ingresa un e-mail para registrarte")]
    [InlineData("Ana", "no-es-un-email", "El e-mail que ingresaste para registrarte no es válido")]
    [InlineData("Ana", null, "El e-mail que ingresaste ya está registrado en la App")]
    public void Registrarse_RechazaDatosInvalidos(string nombre, string email, string mensaje)
    {
        // The null row registers another user first, so its email is already taken.
        email ??= Flujo.Registrar("Beto").Email;
        var (_, _, vm) = AbrirMainPage(false, true);
        vm.UsuarioNuevo.Nombre = nombre;
        vm.UsuarioNuevo.Email = email;

        // The sign-up cases pass false to EnviarCodigoCommand; the sign-in cases below pass true.
        var resultado = Flujo.Ejecutar(vm, vm.EnviarCodigoCommand, false, "EnviarCodigoCompletado");

        Assert.False(resultado.Ocurrio("EnviarCodigoCompletado"));
        Assert.Equal(FinalizadoGeneralEventArgs.TiposFinalizado.ErrValidacion, resultado.Aviso.TipoFinalizado);
        Assert.Equal(mensaje, resultado.Aviso.Mensaje);
    }

    [Fact]
    public void IniciarSesion_ConElCodigoDelCorreo_CargaUsuarioYGrupos_YGuardaLaSesion()
    {
        var usuario = Flujo.Registrar("Carla");
        var hogar = new Hogar { Nombre = "Casa", IdsUsuarios = [usuario.Id], NombresUsuarios = ["Carla"] };
        // The group is written straight to the store, and the saved session and in-memory user are
        // cleared. A successful sign-in is then the only way the user and this group can reach
        // App.
        CosmosDb.AgregarItem(hogar, hogar.Id).Wait();
        SecureStorage.Default.RemoveAll();
        App.UsuarioAutenticado = new Usuario();
        var (navegacion, _, vm) = AbrirMainPage(false, true, usuario.Email);

        Assert.True(Flujo.Ejecutar(vm, vm.EnviarCodigoCommand, true, "EnviarCodigoCompletado").Ocurrio("EnviarCodigoCompletado"));
        // The code is read from the mail that was just sent.
        vm.CodigoActivacionDigitado = Flujo.UltimoCodigo(usuario.Email);
        var resultado = Flujo.Ejecutar(vm, vm.ValidarCodigoCommand, null, "ValidarCodigoCompletado");

        Assert.True(resultado.Ocurrio("ValidarCodigoCompletado"));
        Assert.Equal(usuario.Id, App.UsuarioAutenticado.Id);
        Assert.Equal(hogar.Id, Assert.Single(App.HogaresUsuarioAutenticado).Id);
        Assert.Equal(usuario.Id, JwtService.GetUsuarioValidarSesion().Result.Id);
        Assert.Equal(["InicioPage"], Entorno.Pila(navegacion));
    }

    [Fact]
    public void IniciarSesion_RechazaEmailNoRegistradoYCodigoVacio_YAnulaElCodigoAlTercerError()
    {
        var usuario = Flujo.Registrar("Dario");
        var (_, _, vm) = AbrirMainPage(false, true, $"nadie-{Guid.NewGuid():N}@correo.example");

        Assert.Equal("El e-mail ingresado no está registrado en la App", Flujo.Ejecutar(vm, vm.EnviarCodigoCommand, true, "EnviarCodigoCompletado").Aviso.Mensaje);

        vm.Usuario.Email = usuario.Email;
        Assert.True(Flujo.Ejecutar(vm, vm.EnviarCodigoCommand, true, "EnviarCodigoCompletado").Ocurrio("EnviarCodigoCompletado"));
        Assert.Equal("No has ingresado el código", Flujo.Ejecutar(vm, vm.ValidarCodigoCommand, null, "ValidarCodigoCompletado").Aviso.Mensaje);

        // The chosen code is always different from the one sent.
        vm.CodigoActivacionDigitado = "000000" == Flujo.UltimoCodigo(usuario.Email) ? "111111" : "000000";
        Assert.Equal("El código ingresado no coincide con el enviado al e-mail.", Flujo.Ejecutar(vm, vm.ValidarCodigoCommand, null, "ValidarCodigoCompletado").Aviso.Mensaje);
        Flujo.Ejecutar(vm, vm.ValidarCodigoCommand, null, "ValidarCodigoCompletado");
        // The third wrong code annuls the code instead of completing validation.
        var tercero = Flujo.Ejecutar(vm, vm.ValidarCodigoCommand, null, "ValidarCodigoCompletado", "CodigoAnulado");

        Assert.True(tercero.Ocurrio("CodigoAnulado"));
        Assert.False(tercero.Ocurrio("ValidarCodigoCompletado"));
    }

    [Fact]
    public void SesionGuardada_EnModoBaseVaAModoPage_YSinModoBaseRestauraLaUltimaPaginaYGrupo()
    {
        var usuario = Flujo.Registrar("Elena");
        var hogar = new Hogar { Nombre = "Casa", IdsUsuarios = [usuario.Id], NombresUsuarios = ["Elena"] };
        CosmosDb.AgregarItem(hogar, hogar.Id).Wait();
        // The saved last page and last group are what a restore without base mode rebuilds below.
        App.LocalDb.SaveParamAsync(Parametro.LlaveParam.PageSesion, typeof(HogarPage).FullName).Wait();
        App.LocalDb.SaveParamAsync(Parametro.LlaveParam.UltimoHogarVisitado, hogar.Id).Wait();
        App.UsuarioAutenticado = new Usuario();

        var (navegacion, pagina, vm) = AbrirMainPage(true, false);
        // In base mode a valid session goes to ModoPage and not to the saved page.
        Assert.True(ValidarSesion(navegacion, vm).Ocurrio("IrToModoPage"));
        Assert.Equal(["ModoPage"], Entorno.Pila(navegacion));
        Assert.False(vm.IsBusy);

        (navegacion, pagina, vm) = AbrirMainPage(false, false);
        Assert.True(ValidarSesion(navegacion, vm).Ocurrio("ValidarSesionCompletado"));
        Assert.Equal(usuario.Id, App.UsuarioAutenticado.Id);
        // Without base mode the stack is rebuilt down to the saved HogarPage, opened on the saved
        // group.
        Assert.Equal(["InicioPage", "ListaHogaresPage", "HogarPage"], Entorno.Pila(navegacion));
        Assert.Equal(hogar.Id, Flujo.VistaModelo<HogarViewModel>(navegacion.CurrentPage).Hogar.Id);

        // When the saved page is InicioPage, nothing is pushed beyond it.
        App.LocalDb.SaveParamAsync(Parametro.LlaveParam.PageSesion, typeof(InicioPage).FullName).Wait();
        (navegacion, pagina, vm) = AbrirMainPage(false, false);
        ValidarSesion(navegacion, vm);
        Assert.Equal(["InicioPage"], Entorno.Pila(navegacion));
    }

    [Fact]
    public void SesionConTokenInvalido_MuestraLasOpcionesConElAviso()
    {
        Flujo.Registrar("Fabio");
        // The saved token is replaced with a value that is not a token, so validation fails with
        // the invalid-session notice.
        SecureStorage.Default.SetAsync("JwtKeySS_Val", CryptoUtils.EncryptString("no-es-un-token", true)).Wait();
        var (navegacion, _, vm) = AbrirMainPage(false, false);

        var resultado = ValidarSesion(navegacion, vm);

        Assert.Equal(ConstApp.MsgInicioSesionNoValido, resultado.Aviso.Mensaje);
        Assert.True(vm.ValidacionFallida);
    }

    [Fact]
    public void VersionNoVigente_SeAvisa_DescargarAbreElNavegador_EInicioOfreceActualizar()
    {
        Flujo.Registrar("Gina");
        // An old version makes the version check fail. The finally block puts the current one back
        // for the other tests.
        Entorno.FijarVersion("0.0.1");
        try
        {
            var (navegacion, _, vm) = AbrirMainPage(false, false);
            Assert.True(Flujo.Ejecutar(vm, () => Entorno.Mostrar(navegacion), "VersionNoVigente").Ocurrio("VersionNoVigente"));

            Flujo.Ejecutar(vm, vm.IrToDescargasCommand);
            Assert.Equal(ConstApp.UriAppDescargas, Plataforma.Dispositivo.Navegador.UltimaUri);
            // InicioPage is built on the main thread and also reports the version as outdated.
            Assert.True(Entorno.EnHiloPrincipal(() => Flujo.VistaModelo<InicioViewModel>(new InicioPage())).VersionNoEstaVigente);
        }
        finally
        {
            Entorno.FijarVersion(VersionTracking.CurrentVersion);
        }
    }

    [Fact]
    public void AcercaDe_MuestraLosParrafos_YAbreLaPaginaDelDesarrollador()
    {
        Flujo.Registrar("Hugo");
        var navegacion = Entorno.Abrir(() => new InicioPage());

        Flujo.Pulsar(navegacion.CurrentPage, "Acerca_Clicked");

        var vm = Flujo.VistaModelo<ParrafosViewModel>(navegacion.CurrentPage);
        Assert.Equal(ConstApp.ParrafosAcercaDe, vm.Parrafos);
        Flujo.Ejecutar(vm, vm.ContactarDesarrolladorCommand);
        Assert.Equal(ConstApp.UriDesarrollador, Plataforma.Dispositivo.Navegador.UltimaUri);
    }

    [Fact]
    public void Inicio_CuentaNotificaciones_YCambiaElNombre()
    {
        var usuario = Flujo.Registrar("Ines");
        // The invitation is stored and then cleared from the local object, so the count shown must
        // come from the refresh.
        usuario.Solicitudes.Add(new Solicitud { IdHogar = "h", NombreHogar = "Casa", NombreUsuarioSolicitante = "Ana", EmailUsuarioSolicitante = "a@correo.example", IdUsuarioHogarRegistrar = null, Fecha = DateTime.UtcNow });
        CosmosDb.ActualizarItem(usuario, usuario.Email).Wait();
        usuario.Solicitudes.Clear();
        var vm = Flujo.VistaModelo<InicioViewModel>(Entorno.Abrir(() => new InicioPage()).CurrentPage);

        Flujo.Ejecutar(vm, vm.RefrescarNotificacionesCommand, true);
        Assert.Equal("Tienes 1 notificación", vm.LabelNotificaciones);

        Flujo.Ejecutar(vm, vm.CambiarNombreCommand, "Inés");
        Assert.Equal("Inés", vm.NombreUsuario);
        Assert.Equal("Inés", CosmosDb.GetItemByPartitionKey<Usuario>(usuario.Email).Result.Nombre);
        // A name made only of spaces is not valid.
        Assert.False(Utils.IsValidName("  "));
    }

    [Fact]
    public void CerrarSesion_BorraLaSesion_YVuelveAMainPageConElEmail()
    {
        var usuario = Flujo.Registrar("Juan");
        var navegacion = Entorno.Abrir(() => new InicioPage());
        var vm = Flujo.VistaModelo<InicioViewModel>(navegacion.CurrentPage);

        Assert.True(Flujo.Ejecutar(vm, vm.CerrarSesionCommand, null, "CerrarSesionCompletado").Ocurrio("CerrarSesionCompletado"));

        Assert.False(JwtService.IsJwtTokenValid().Result);
        Assert.Equal(["MainPage"], Entorno.Pila(navegacion));
        var vmMain = Flujo.VistaModelo<MainPageViewModel>(navegacion.CurrentPage);
        Assert.Equal(usuario.Email, vmMain.Usuario.Email);
        // MainPage comes back with the email filled in and validation off, ready for a new
        // sign-in.
        Assert.True(vmMain.NoValidar);
    }

    [Fact]
    public void CadaPaginaMostrada_SeRecuerdaSoloSiEsDeLasCincoQueGuardanSesion()
    {
        Flujo.Registrar("Karen");
        // ListaHogaresPage is one of the pages that save themselves as the session page.
        Entorno.Abrir(() => new ListaHogaresPage());
        Flujo.Esperar();
        Assert.Equal(typeof(ListaHogaresPage).FullName, App.LocalDb.GetParamByLlave(Parametro.LlaveParam.PageSesion).Result.Valor);

        // ParrafosPage is not, so the saved page stays ListaHogaresPage.
        Entorno.Abrir(() => new ParrafosPage("t", "s", []));
        Flujo.Esperar();
        Assert.Equal(typeof(ListaHogaresPage).FullName, App.LocalDb.GetParamByLlave(Parametro.LlaveParam.PageSesion).Result.Valor);
    }
}
