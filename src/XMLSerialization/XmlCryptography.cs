#region Using Directives
using System;
using System.Security.Cryptography;
using System.Text;
#endregion

namespace XMLSerialization
{
    /// <summary>
    /// Encrypts and decrypts the XML text of XMLSerializerEx with the key and IV of the given
    /// algorithm; the cipher text is carried as Base64 text.
    /// </summary>
    public static class XmlCryptography
    {
        public static string EncryptXML(string xml, SymmetricAlgorithm key)
        {
            using (ICryptoTransform encryptor = key.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(xml);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string DecryptXML(string cipherText, SymmetricAlgorithm key)
        {
            using (ICryptoTransform decryptor = key.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
