using MimeKit;

namespace CuentasClaras.Tests;

/// <summary>Reads the mails that the SMTP stand-in kept for an address (newest last).</summary>
static class Correos
{
    public record Correo(string Asunto, string Cuerpo);

    static string Carpeta => Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA")!, "mails");

    public static List<Correo> Para(string email) => Directory.GetFiles(Carpeta, "*.eml")
        .Where(f => Path.GetFileName(f).Contains(email)).Order().Select(Leer).ToList();

    static Correo Leer(string archivo)
    {
        var mensaje = MimeMessage.Load(archivo);
        return new Correo(mensaje.Subject, mensaje.HtmlBody ?? mensaje.TextBody);
    }
}
