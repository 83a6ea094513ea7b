/*
 * Encrypts strings with AES in two modes and makes salted PBKDF2 hashes. In the default mode the
 * key is generated when the process starts and each value gets a random IV. The other mode uses a
 * fixed key and IV. Text encrypted in the default mode can only be decrypted within the same run,
 * because the key is regenerated on every start.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CuentasClaras.Generales;

internal class CryptoUtils
{
    // The process key takes a fresh IV for every value, written before its ciphertext.
    static byte[] Key = Utils.GenerateRandomBytes(32);

    /// <summary>
    /// With the fixed key and IV, equal texts always give equal ciphertext, and no IV is stored
    /// with the output.
    /// </summary>
    static byte[] KeyFixed = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_32_BYTES_0000000");
    static byte[] IVFixed = Encoding.UTF8.GetBytes("PLACEHOLDER_IV16");

    public static string EncryptString(string plainText, bool keyFixed = false)
    {
        using(Aes aesAlg = Aes.Create())
        {
            aesAlg.Key = keyFixed ? KeyFixed : Key;
            aesAlg.IV = keyFixed ? IVFixed : Utils.GenerateRandomBytes(16);

            var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            using (var msEncrypt = new MemoryStream())
            {
                // The IV is written unencrypted ahead of the ciphertext, giving 16 IV bytes
                // followed by the cipher data. DecryptString depends on this layout.
                if (!keyFixed)
                    msEncrypt.Write(aesAlg.IV);
                using(var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using(var swEncrypt = new StreamWriter(csEncrypt))
                {
                    // Disposing the writer and the CryptoStream at the end of this block flushes
                    // the final padded block. ToArray runs after that; called earlier, it would
                    // miss the last block.
                    swEncrypt.Write(plainText);
                }
                return Convert.ToBase64String(msEncrypt.ToArray());
            }
        }
    }


    public static string DecryptString(string cipherText, bool keyFixed = false)
    {

        // Each failure returns ConstApp.AuxDecryptError instead of throwing. This covers null
        // input, bad base64, data shorter than 16 bytes, a wrong key and bad padding.
        if (cipherText == null)
            return ConstApp.AuxDecryptError;

        try
        {
            using (Aes aesAlg = Aes.Create())
            {
                byte[] datos = Convert.FromBase64String(cipherText);
                // Under the process key the first 16 bytes are the IV.
                int inicioCifrado = keyFixed ? 0 : 16;
                aesAlg.Key = keyFixed ? KeyFixed : Key;
                aesAlg.IV = keyFixed ? IVFixed : datos[..inicioCifrado];

                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new MemoryStream(datos, inicioCifrado, datos.Length - inicioCifrado))
                using(var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using(var srDecrypt = new StreamReader(csDecrypt))
                {
                    return srDecrypt.ReadToEnd();
                }
            }
        }
        catch
        {
            return ConstApp.AuxDecryptError;
        }
    }

    /// <summary>
    /// A one-way value: a random salt and the PBKDF2 (SHA-256) hash of the text, both in base64.
    /// </summary>
    public static string HashString(string plainText)
    {
        byte[] salt = Utils.GenerateRandomBytes(16);
        // 100000 iterations of SHA-256 yield 32 bytes. The result has 24 base64 characters of
        // salt, a colon and 44 characters of hash. To check a text, split on the colon and rerun
        // with the same salt, count and algorithm.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(plainText, salt, 100000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }
}
