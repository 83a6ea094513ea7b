/*
 * Holds the app's shared settings as static fields. These cover texts for alerts and labels,
 * limits on names, members and movements, retention days and the paragraphs of the about section.
 * Several values are built from earlier fields by interpolation. Static field initializers run in
 * textual order, so a derived field must stay below every field it reads, or it reads null or
 * zero. The fields are mutable, and changing one at run time does not rebuild the strings already
 * derived from it.
 */
using System;
using System.Collections.Generic;

namespace CuentasClaras.Generales;

internal class ConstApp
{
    public static string NombreApp = "Cuentas Claras";
    public static string LabelHola = "¡Hola!";
    public static string UrlApp = "https://apps-desarrollador.example/apps_01";
    /// <summary>
    /// Both Uri fields are parsed once, when the type initializes. An invalid URL string would make
    /// the Uri constructor throw, and the whole type would then fail to initialize.
    /// </summary>
    public static Uri UriDesarrollador = new(UrlApp);
    public static string UrlAppDescargas = $"{UrlApp}#descargasSection";
    public static Uri UriAppDescargas = new(UrlAppDescargas);
    /// <summary>
    /// CryptoUtils.DecryptString returns this text instead of throwing when the input is null or
    /// cannot be decrypted, so callers detect a failure by comparing against it.
    /// </summary>
    public static string AuxDecryptError = "AuxDecryptError";
    public static string EmailLinkUrlApp = $"<a href= '{UrlApp}' target='_blank'>{NombreApp}</a>";
    public static string SufijoTu = " (Tú)";
    public static string NombreMenuPrincipal = "Menú principal";
    public static string NombreBotonTerminosUso = "Acerca de esta App";
    public static string NombreMovimientoBalanceInicial = "(Balance inicial)";

    public static int NumColumnasGastosUsuarios = 2;

    public static int MaxCaracteresValorGasto = 15;

    public static string AlertTituloInfo = "Información";
    public static string AlertTituloConfirmacion = "Confirmación";
    public static string AlertTituloValidacion = "Validación";
    public static string AlertTituloErrGeneral = "Error general";
    public static string AlertOkCaption = "Ok";
    public static string AlertCancelarCaption = "Cancelar";

    public static string LabelPagadoPor = "Asumido por";
    /// <summary>
    /// The 2 variant adds a colon and the 2E variant adds a colon and a space, giving "Asumido por:
    /// ".
    /// </summary>
    public static string LabelPagadoPor2 = $"{LabelPagadoPor}:";
    public static string LabelPagadoPor2E = $"{LabelPagadoPor2} ";

    public static string LabelFavorDe = "A favor de";
    public static string LabelFavorDe2 = $"{LabelFavorDe}:";
    public static string LabelFavorDe2E = $"{LabelFavorDe2} ";

    public static double ValorDespreciarRedondeos = 1;

    public static string AppIntro = "Aquí podrás llevar las cuentas de tu hogar o de tu grupo de amigos o familiares. Lleva el balance de gastos conjuntos y préstamos personales; úsala en el hogar, en tus viajes y mucho más.";
    /// <summary>
    /// Lowercases only the first character of AppIntro and appends the rest unchanged, so "Aquí
    /// podrás..." becomes "aquí podrás..." after the greeting. An empty AppIntro would make [0]
    /// throw during type initialization.
    /// </summary>
    public static string AppIntroConB = $"Bienvenido(a) a la App, {AppIntro[0].ToString().ToLower()}{AppIntro.Substring(1, AppIntro.Length - 1)}";

    public static string DefSoloLectura = $"Si un integrante está en estado de 'Sólo lectura', podrá ver solamente los datos del grupo y sus movimientos, no podrá editarlos.";

    /// <summary>
    /// Embeds Services.JwtService.ExpirationMonths as it stands when this type initializes; later
    /// changes to it do not reach this message.
    /// </summary>
    public static string MsgInicioSesionNoValido = $"La información de inicio de sesión no es válida. Es posible hayas cerrado la sesión o que la autenticación automática se haya vencido (por seguridad, esto sucede cada {Services.JwtService.ExpirationMonths} meses), debes iniciar sesión nuevamente";

    public static int MaxCaracteresNombre = 15;
    public static int MaxCaracteresNombreHogar = 35;
    public static int MaximoUsuariosPorHogar = 50;
    public static int MaximoMovimientosPorHogar = 200;
    /// <summary>
    /// The alert count sits 10 below MaximoMovimientosPorHogar, 190 against 200.
    /// </summary>
    public static int NumMovimientosAlerta = 190;
    public static int MaximoMovimientosOffline = 2;

    public static int DiasBorrarUsuario = 30;
    public static int DiasBorrarHogaresBorrados = 90;

    /// <summary>
    /// The paragraphs carry HTML bold tags and interpolate DiasBorrarUsuario,
    /// MaximoUsuariosPorHogar and MaximoMovimientosPorHogar. Those fields must therefore be
    /// declared above this list, and the text is fixed once the type initializes.
    /// </summary>
    public static List<string> ParrafosAcercaDe =
    [
        $"<b>¿Para que sirve?:</b> {AppIntro}",
        $"<b>Ejemplos de uso:</b> ¿Compartes los gastos de tu hogar con tu pareja o familiar(es)?, aquí podrás registrar los gastos que cada integrante asumió y qué parte le correspondía a cada uno, así podrás llevar un registro organizado y podrás saber cuál es el balance correspondiente. ¿Prestaste dinero a un amigo o familiar y te lo están pagando por partes (o viceversa)?, registra el valor prestado y los pagos para saber el valor que te deben (o que debes) a la fecha. ¿Vas de viaje o se organizó una fiesta y cada integrante asumió diferentes gastos?, registra los valores y clarifica las deudas.",
        $"<b>Generalidades:</b> Esta App es bastante sencilla y todos sus componentes fueron desarrollados con recursos gratuitos por una sola persona. Requieres tener conexión a internet para utilizarla. No tiene costo y está libre de publicidad.",
        $"<b>Términos de uso y política de privacidad:</b> No se usarán los datos que guardas con ningún fin diferente al del uso de la App. La autenticación está asociada directamente al e-mail con el que te registraste, cualquier persona con acceso a tu e-mail puede interactuar con la App. Utiliza las funciones para realizar copias de tus balances, no podré hacerme responsable por la pérdida de tus datos. Si te registras y no interactúas con la App creando grupos o uniéndote a éstos, tu registro se anulará después de {DiasBorrarUsuario} días.",
        $"Actualmente puedes agregar los grupos que desees que pueden tener hasta {MaximoUsuariosPorHogar} integrantes cada uno, en cada grupo se pueden agregar hasta {MaximoMovimientosPorHogar} movimientos (hay funciones que te permiten seguir llevando tus cuentas cuando llegas a este límite), estas condiciones pueden cambiar de acuerdo con la cantidad de usuarios de la App en favor de mantenerla libre de costos. Nunca se realizarán cobros, pero es posible que en determinado momento se requiera incluir un mínimo de publicidad para mantener los recursos que permiten que la App exista."
    ];
}
