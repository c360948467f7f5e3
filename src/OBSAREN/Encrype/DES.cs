/*
 * Encrypts and decrypts strings with DES using the provider's default mode and padding, with the
 * UTF-8 bytes of a single key string used as both key and IV. Ciphertext is carried as uppercase
 * hex text. MainWindow uses the parameterless constructor to read license dates.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace OBSAREN.Encrype
{
    public class DES
    {
        /// <summary>
        /// DES needs an 8-byte key and IV, so this string must encode to exactly 8 UTF-8 bytes or
        /// setting Key throws.
        /// </summary>
        private string key = "CHANGEME";
        public DES(string passKey)
        {
            this.key = passKey;
        }

        public DES()
        {

        }

        public string EncryptString(string pToEncrypt)
        {
            DESCryptoServiceProvider dcsp = new DESCryptoServiceProvider();
            byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(pToEncrypt);
            dcsp.Key = System.Text.Encoding.UTF8.GetBytes(key);
            dcsp.IV = System.Text.Encoding.UTF8.GetBytes(key);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, dcsp.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            StringBuilder ret = new StringBuilder();
            // Each byte becomes two hex digits, so 0x0A becomes "0A" and the text is twice the
            // ciphertext length.
            foreach (byte b in ms.ToArray())
            {
                ret.AppendFormat("{0:X2}", b);
            }
            ret.ToString();
            return ret.ToString();
        }
        public string DecryptString(string pToDecrypt)
        {
            DESCryptoServiceProvider dcsp = new DESCryptoServiceProvider();
            // Two characters make one byte; a trailing odd character is ignored, and non-hex
            // characters throw FormatException.
            byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
            for (int x = 0; x < pToDecrypt.Length / 2; x++)
            {
                int i = (Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16));
                inputByteArray[x] = (byte)i;
            }

            dcsp.Key = System.Text.Encoding.UTF8.GetBytes(key);
            dcsp.IV = System.Text.Encoding.UTF8.GetBytes(key);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, dcsp.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // A wrong key or damaged data usually fails the padding check here and throws
            // CryptographicException.
            cs.FlushFinalBlock();
            StringBuilder ret = new StringBuilder();
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
