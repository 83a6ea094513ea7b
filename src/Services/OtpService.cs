/*
 * Keeps a single pending one-time code in secure storage, together with its creation time and a
 * failed-attempt count, and checks entered codes against it. StoreOtpAsync, called while a code
 * email is built, overwrites all three values. ValidateOtpAsync returns one of the message
 * strings, and ClearOtp removes the stored state when the code is accepted, expires or runs out of
 * attempts.
 */
using CuentasClaras.Generales;

namespace CuentasClaras.Services
{
    internal class OtpService
    {
        /// <summary>
        /// Placeholder that a code email's body must contain; EnviarEmail replaces it with the
        /// generated code.
        /// </summary>
        public static string ClaveReemplazarOtp = "XxxOoTtPpxxX";
        private const string OtpKeySS_Val = "OtpKeySS_Val";
        private const string OtpKeySS_TimeStamp = "OtpKeySS_TimeStamp";
        private const string OtpKeySS_Intentos = "OtpKeySS_Intentos";

        private const int MinutosValidez = 5;
        private const int IntentosMax = 3;

        public static string ValidacionCodigoCorrecto = "ValidacionCodigoCorrecto";
        public static string ValidacionCodigoVencido = $"El código se ha vencido, tienes {MinutosValidez} minutos para ingresarlo después de generado. Intenta nuevamente."; 
        public static string ValidacionCodigoIntentos = $"Has ingresado un código incorrecto más de {IntentosMax} veces. Intenta nuevamente.";
        private const string ValidacionCodigoIncorrecto = "El código ingresado no coincide con el enviado al e-mail.";
        private const string ValidacionCodigoNoExiste = "El código generado ya no está disponible.";

        private static void ClearOtp()
        {
            SecureStorage.Remove(OtpKeySS_Val);
            SecureStorage.Remove(OtpKeySS_TimeStamp);
            SecureStorage.Remove(OtpKeySS_Intentos);
        }

        public static async Task StoreOtpAsync(string otpCifrado)
        {
            await SecureStorage.SetAsync(OtpKeySS_Val, otpCifrado).ConfigureAwait(false);
            // The round-trip "o" format keeps the UTC marker, so ValidateOtpAsync can parse it
            // back exactly.
            await SecureStorage.SetAsync(OtpKeySS_TimeStamp, DateTime.UtcNow.ToString("o")).ConfigureAwait(false);
            await SecureStorage.SetAsync(OtpKeySS_Intentos, "0").ConfigureAwait(false);
        }

        public static async Task<string> ValidateOtpAsync(string otpIngresado)
        {
            string otpCifrado = await SecureStorage.GetAsync(OtpKeySS_Val).ConfigureAwait(false);
            if (string.IsNullOrEmpty(otpCifrado))
            {
                return ValidacionCodigoNoExiste;
            }

            //Verifico la validez
            string? timestampString = await SecureStorage.GetAsync(OtpKeySS_TimeStamp).ConfigureAwait(false);
            if (timestampString == null)
            {
                return ValidacionCodigoNoExiste;
            }
            // The parsed time is converted back to UTC before comparing; a code older than
            // MinutosValidez (5) minutes is cleared and reported as expired.
            var timestamp = DateTime.Parse(timestampString).ToUniversalTime();
            if ((DateTime.UtcNow - timestamp).TotalMinutes > MinutosValidez)
            {
                ClearOtp();
                return ValidacionCodigoVencido;
            }

            // A decryption failure yields ConstApp.AuxDecryptError, which is excluded below so
            // that value can never count as a match.
            string codigoDesencriptado = CryptoUtils.DecryptString(otpCifrado, false);

            // Verifica si el OTP es correcto
            if (codigoDesencriptado == otpIngresado && codigoDesencriptado != ConstApp.AuxDecryptError)
            {
                // Clearing on success makes each code usable only once.
                ClearOtp();
                return ValidacionCodigoCorrecto;
            }
            else
            {
                string? intentosStr = await SecureStorage.GetAsync(OtpKeySS_Intentos).ConfigureAwait(false);
                int intentos = string.IsNullOrEmpty(intentosStr) ? 0 : int.Parse(intentosStr);
                // With IntentosMax 3, the first two wrong entries raise the count to 1 and then 2,
                // and each is saved. The third reaches 3, clears the code and returns
                // ValidacionCodigoIntentos, so a new code must be generated.
                intentos++;

                if (intentos >= IntentosMax)
                {
                    ClearOtp();
                    return ValidacionCodigoIntentos;
                }
                else
                {
                    await SecureStorage.SetAsync(OtpKeySS_Intentos, intentos.ToString()).ConfigureAwait(false);
                    return ValidacionCodigoIncorrecto;
                }
            }
        }
    }
}
