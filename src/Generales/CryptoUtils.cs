using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CuentasClaras.Generales;

internal class CryptoUtils
{
    static byte[] Key = Utils.GenerateRandomBytes(32);
    static byte[] IV = Utils.GenerateRandomBytes(16);

    static byte[] KeyFixed = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_32_BYTES_0000000");
    static byte[] IVFixed = Encoding.UTF8.GetBytes("PLACEHOLDER_IV16");

    public static string EncryptString(string plainText, bool keyFixed = false)
    {
        using(Aes aesAlg = Aes.Create())
        {
            aesAlg.Key = keyFixed ? KeyFixed : Key;
            aesAlg.IV = keyFixed ? IVFixed : IV;

            var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            using (var msEncrypt = new MemoryStream())
            {
                using(var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using(var swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(plainText);
                }
                return Convert.ToBase64String(msEncrypt.ToArray());
            }
        }
    }


    public static string DecryptString(string cipherText, bool keyFixed = false)
    {

        if (cipherText == null)
            return ConstApp.AuxDecryptError;

        try
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = keyFixed ? KeyFixed : Key;
                aesAlg.IV = keyFixed ? IVFixed : IV;

                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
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

}
