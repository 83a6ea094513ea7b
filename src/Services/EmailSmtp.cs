/*
 * Builds HTML notification emails and sends them through one shared SMTP client configured from
 * environment variables. EnviarEmail is the only sending path: it can swap a body placeholder for
 * a fresh one-time code stored by OtpService, sends under a one-slot semaphore, and returns
 * failures as a Validacion instead of throwing. EnviarEmailBalance assembles a group balance
 * report from GetBodyBase and GetBodySpanAdicional fragments and passes it to EnviarEmail.
 */
using CuentasClaras.ClasesAux;
using CuentasClaras.Generales;
using CuentasClaras.Models;
using System.Net;
using System.Net.Mail;

namespace CuentasClaras.Services
{
    class EmailSmtp
    {
        private static readonly string _emailGenerador = "notificaciones@correo.example";
        private static readonly string _emailGeneradorPass = "<SMTP_PASSWORD>";
        /// <summary>
        /// Created once on first use and shared by all sends; without SMTP_PORT or SMTP_HOST it
        /// falls back to port 587 and a fixed host.
        /// </summary>
        private static readonly SmtpClient _smtpServer = new()
        {
            // The mail server comes from settings (SMTP_HOST, SMTP_PORT).
            Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "587"),
            Host = Environment.GetEnvironmentVariable("SMTP_HOST") ?? "smtp.gmail.com",
            EnableSsl = true,
            UseDefaultCredentials = false,
            Credentials = new NetworkCredential(_emailGenerador, _emailGeneradorPass),
        };
        // The shared client sends one mail at a time, so a send waits for the one in progress.
        private static readonly SemaphoreSlim _envioEnCurso = new(1, 1);

        /// <summary>
        /// Validado is true once the server accepts the message; any exception, whether from the
        /// addresses, storage or SMTP, becomes Validado false with its message.
        /// </summary>
        public static async Task<Validacion> EnviarEmail(string emailsTo, string emailSubject, string emailBody, bool reemplazarOtp = false)
        {
            try
            {
                MailMessage mail = new()
                {
                    From = new MailAddress(_emailGenerador),
                    Subject = emailSubject,
                    IsBodyHtml = true
                };
                // Add parses a comma-separated string, so emailsTo can list several recipients.
                mail.To.Add(emailsTo);

                // The code is encrypted at once and only the ciphertext is stored, which also
                // restarts the expiry time and the attempt count; the decrypted copy replaces the
                // placeholder. Storing comes before sending, so a failed send still replaces any
                // earlier code.
                if (reemplazarOtp)
                {
                    string otpCifrado = CryptoUtils.EncryptString(Utils.GenerarCodigoAutenticacion(), false);
                    await OtpService.StoreOtpAsync(otpCifrado).ConfigureAwait(false);
                    mail.Body = emailBody.Replace(OtpService.ClaveReemplazarOtp, CryptoUtils.DecryptString(otpCifrado, false));
                    otpCifrado = "";
                }
                else
                {
                    mail.Body = emailBody;
                }

                // The finally releases the slot even when sending throws; without it every later
                // send would wait forever.
                await _envioEnCurso.WaitAsync().ConfigureAwait(false);
                try
                {
                    await _smtpServer.SendMailAsync(mail).ConfigureAwait(false);
                }
                finally
                {
                    _envioEnCurso.Release();
                }
                return new Validacion { Validado = true };
            }
            catch (Exception ex)
            {
                return new Validacion { Validado = false, Mensaje = ex.Message };
            }
        }

        public static async Task<Validacion> EnviarEmailBalance(Hogar hogar, List<Gasto> gastos, List<UsuarioNombreValor> usuariosBalances, string emails, ParamsEnviarEmailBalance paramsEnviarEmailBalance)
        {
            // User-supplied text is encoded because GetBodyBase and GetBodySpanAdicional insert
            // their text as raw HTML.
            string nombreHogarHtml = WebUtility.HtmlEncode(hogar.Nombre);
            string mensajeBalance = $"El siguiente es el balance actual del grupo '{nombreHogarHtml}':";
            string emailBody;
            string nombreUsuario = App.UsuarioAutenticado.Nombre;
            if (paramsEnviarEmailBalance.HogarBorrado)
            {
                emailBody = GetBodyBase($"Has borrado el grupo '{nombreHogarHtml}'.", nombreUsuario);
                emailBody += "<br>";
                emailBody += GetBodySpanAdicional("El siguiente era el balance:", dobleEspacio: true);
            }
            else
            {
                emailBody = GetBodyBase(mensajeBalance, nombreUsuario);
            }

            emailBody += "<br>";
            foreach (UsuarioNombreValor un in usuariosBalances)
            {
                // Negative balances are red and others green; only positive ones get +, so a
                // balance of 0 shows green with -.
                emailBody += GetBodySpanAdicional($"<b>{WebUtility.HtmlEncode(un.Nombre)}</b>: <span style='color: {(un.Valor < 0 ? "red" : "green")}'>{(un.Valor <= 0 ? "-" : "+")}{WebUtility.HtmlEncode(Utils.FormatoMoneda(un.Valor))}</span>", tamFuente: 14);
            }

            if (paramsEnviarEmailBalance.IncluirDetalleMovimientos)
            {
                emailBody += GetBodySpanAdicional("Detalle de los movimientos:", dobleEspacio: true);
                int tamFuente = 14;
                foreach (Gasto g in gastos)
                {
                    LabelsPagadoPorAndBeneficiados infoGasto = Utils.GetLabelsPagadoPorAndBeneficiados(g);
                    emailBody += "<br>";
                    emailBody += GetBodySpanAdicional($"{g.Fecha:dd/MM/yyyy} - <b>{WebUtility.HtmlEncode(g.Descripcion)}</b>: {WebUtility.HtmlEncode(Utils.FormatoMoneda(g.Valor))}", tamFuente: tamFuente);
                    emailBody += GetBodySpanAdicional($"<b>{ConstApp.LabelPagadoPor2E}</b> {WebUtility.HtmlEncode(infoGasto.PagadoPor)}", tamFuente: tamFuente);
                    emailBody += GetBodySpanAdicional($"<b>{ConstApp.LabelFavorDe2E}</b> {WebUtility.HtmlEncode(infoGasto.Beneficiados)}", tamFuente: tamFuente);
                }
            }

            // The subject is plain text, so the group name goes in unencoded; no one-time code is
            // inserted.
            return await EnviarEmail(emails, GetSubject($"Balance del grupo '{hogar.Nombre}'"), emailBody);
        }

        /// <summary>
        /// With an empty name the greeting is just ¡Hola!; bodyInSpan is inserted unescaped.
        /// </summary>
        public static string GetBodyBase(string bodyInSpan, string nombre = "")
        {
            return $"<br><span style='font-size:18px'>¡Hola{(string.IsNullOrEmpty(nombre) ? "" : $" {WebUtility.HtmlEncode(nombre)}")}!</span><br><br><span style='font-size:18px'>{bodyInSpan}</span>";
        }

        /// <summary>
        /// dobleEspacio adds a second &lt;br&gt;, leaving a blank line before section headings; the
        /// font defaults to 18px.
        /// </summary>
        public static string GetBodySpanAdicional(string bodyInSpan, bool dobleEspacio = false, int tamFuente = 18)
        {
            return $"<br>{(dobleEspacio ? "<br>" : "")}<span style='font-size:{tamFuente}px'>{bodyInSpan}</span>";
        }

        public static string GetSubject(string subjectBase)
        {
            return $"App {ConstApp.NombreApp} - {subjectBase}";
        }
    }
}
