using System.Text;
using System.Text.RegularExpressions;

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
        var texto = File.ReadAllText(archivo).Replace("\r\n", "\n");
        int fin = texto.IndexOf("\n\n");
        string cabecera = Regex.Replace(texto[..fin], @"\n[ \t]+", " "), cuerpo = texto[(fin + 2)..];
        string Campo(string nombre) => Regex.Match(cabecera, $@"^{nombre}: (.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();

        var codificacion = Campo("Content-Transfer-Encoding").ToLowerInvariant();
        if (codificacion == "base64")
            cuerpo = Encoding.UTF8.GetString(Convert.FromBase64String(cuerpo.Replace("\n", "")));
        else if (codificacion == "quoted-printable")
            cuerpo = DecodificarQuotedPrintable(cuerpo);
        var asunto = Regex.Replace(Campo("Subject"), @"=\?utf-8\?([BQ])\?(.*?)\?=\s*", m => m.Groups[1].Value.ToUpperInvariant() == "B"
            ? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value))
            : DecodificarQuotedPrintable(m.Groups[2].Value.Replace('_', ' ')), RegexOptions.IgnoreCase);
        return new Correo(asunto, cuerpo);
    }

    static string DecodificarQuotedPrintable(string texto)
    {
        texto = texto.Replace("=\n", "");
        var bytes = new List<byte>();
        for (int i = 0; i < texto.Length; i++)
        {
            if (texto[i] == '=' && i + 2 < texto.Length && Uri.IsHexDigit(texto[i + 1]) && Uri.IsHexDigit(texto[i + 2]))
            {
                bytes.Add(Convert.ToByte(texto.Substring(i + 1, 2), 16));
                i += 2;
            }
            else bytes.AddRange(Encoding.UTF8.GetBytes(texto[i].ToString()));
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
