using CuentasClaras.ClasesAux;
using CuentasClaras.Generales;
using Microsoft.IdentityModel.Tokens;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace CuentasClaras.Services
{
    /// <summary>
    /// Issues and checks the session token. The token, the signing key, and the user id and email
    /// are each kept under their own SecureStorage key.
    /// </summary>
    class JwtService
    {
        private const string JwtKeySS_Val = "JwtKeySS_Val";
        private const string JwtKeySS_Uid = "JwtKeySS_Uid";
        private const string JwtKeySS_Uemail = "JwtKeySS_Uemail";
        public const string JwtKeySS_Key = "JwtKeySS_Key";

        /// <summary>
        /// Example: a token issued on the 31st with 2 months expires on the last day of the month
        /// two months later, because AddMonths clamps the day.
        /// </summary>
        public static int ExpirationMonths = 2;

        /// <summary>
        /// Genera un nuevo jwt, es el token principal de acceso a la app y es lo que se guarda cifrado en el telefono.
        /// </summary>
        /// <param name="userId">Id del usuario que inicio sesión.</param>
        /// <returns>El token</returns>
        private static async Task<string> GenerateJwtToken(string userId)
        {
            JwtSecurityTokenHandler tokenHandler = new();

            //Genero y guardo la clave nueva
            await SecureStorage.SetAsync(JwtKeySS_Key, Convert.ToBase64String(Utils.GenerateRandomBytes(24)).TrimEnd('=')).ConfigureAwait(false);
            // The key is read back from storage rather than taken from memory, so the token is
            // signed with what IsJwtTokenValid will later read.
            string? strJwtKeySS_Key = await SecureStorage.GetAsync(JwtKeySS_Key).ConfigureAwait(false);
            if (strJwtKeySS_Key != null)
            {
                // ASCII of the 32 Base64 characters gives a 32-byte (256-bit) HMAC-SHA256 key.
                var key = Encoding.ASCII.GetBytes(strJwtKeySS_Key);
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new List<Claim> { new Claim(ClaimTypes.NameIdentifier, userId) }),
                    Expires = DateTime.UtcNow.AddMonths(ExpirationMonths),
                    SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
                };

                var token = tokenHandler.CreateToken(tokenDescriptor);
                return tokenHandler.WriteToken(token);
            }
            // If the key cannot be read, an empty token is returned. SaveJwtAsync then stores it
            // encrypted, and it never validates.
            return "";
        }

        /// <summary>
        /// Valida si la clave jwt guardada en secureStorage es válida.
        /// </summary>
        /// <returns>True si es válida, de lo contrario false.</returns>
        public static async Task<bool> IsJwtTokenValid()
        {
            JwtSecurityTokenHandler tokenHandler = new();

            //Recupero el jwt cifrado
            string? jwtCifrado = await SecureStorage.GetAsync(JwtKeySS_Val).ConfigureAwait(false);
            if (string.IsNullOrEmpty(jwtCifrado))
            {
                return false;
            }

            //Recupero la clave de descifrado y encriptado
            string? strJwtKeySS_Key = await SecureStorage.GetAsync(JwtKeySS_Key).ConfigureAwait(false);
            if (string.IsNullOrEmpty(strJwtKeySS_Key))
            {
                return false;
            }
            var key = Encoding.ASCII.GetBytes(strJwtKeySS_Key);

            string jwt = CryptoUtils.DecryptString(jwtCifrado, keyFixed: true);
            // A decryption failure yields the AuxDecryptError sentinel rather than an exception.
            if (jwt == ConstApp.AuxDecryptError)
            {
                return false;
            }
            try
            {
                // Verifica el token
                tokenHandler.ValidateToken(jwt, new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ClockSkew = TimeSpan.Zero
                }, out _);

                return true;
            }
            catch
            {
                // Any validation failure counts as "not valid": a bad signature, expiry, or a
                // malformed token.
                return false;
            }
        }

        /// <summary>
        /// Guarda en secureStorage el jwt.
        /// </summary>
        public static async Task SaveJwtAsync(string idUsuario, string emailUsuario)
        {
            //Guardo el id y email del usuario
            await SecureStorage.SetAsync(JwtKeySS_Uid, idUsuario).ConfigureAwait(false);
            await SecureStorage.SetAsync(JwtKeySS_Uemail, emailUsuario).ConfigureAwait(false);

            //Genero y guardo el jwt cifrado
            string jwt = await GenerateJwtToken(idUsuario).ConfigureAwait(false);
            // The user id and email are saved before the token. If token generation fails, they
            // remain stored without a valid session.
            await SecureStorage.SetAsync(JwtKeySS_Val, CryptoUtils.EncryptString(jwt, keyFixed: true)).ConfigureAwait(false);
        }

        /// <summary>
        /// Elimina en secureStorage el jwt.
        /// </summary>
        public static async Task DeleteJwtAsync()
        {
            // Only the token is removed. The user id, email and signing key stay, so
            // GetUsuarioValidarSesion still returns the last user.
            await Task.Run(() => SecureStorage.Remove(JwtKeySS_Val)).ConfigureAwait(false);
        }

        /// <summary>
        /// Recupera el usuario guardado en secureStorage
        /// </summary>
        public static async Task<UsuarioValidarSesion> GetUsuarioValidarSesion()
        {
            UsuarioValidarSesion usuarioValidarSesion = new()
            {
                Id = await SecureStorage.GetAsync(JwtKeySS_Uid).ConfigureAwait(false),
                Email = await SecureStorage.GetAsync(JwtKeySS_Uemail).ConfigureAwait(false)
            };

            return usuarioValidarSesion;
        }
    }
}
