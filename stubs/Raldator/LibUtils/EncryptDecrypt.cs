// Stand-in for the maker's Raldator.LibUtils password encryption: AES with a key fixed in this library.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Raldator.LibUtils
{
    public static class EncryptDecrypt
    {
        static readonly byte[] m_Salt = Encoding.ASCII.GetBytes("DropClientSettings");

        static SymmetricAlgorithm CreateAes()
        {
            var aes = Aes.Create();
            var kdf = new Rfc2898DeriveBytes("Raldator.LibUtils.EncryptDecrypt", m_Salt, 1000);
            aes.Key = kdf.GetBytes(32);
            aes.IV = kdf.GetBytes(16);
            return aes;
        }

        public static string Encrypt(string _sPlain)
        {
            using (var aes = CreateAes())
            {
                byte[] plain = Encoding.UTF8.GetBytes(_sPlain ?? "");
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string Decrypt(string _sCipher)
        {
            using (var aes = CreateAes())
            {
                byte[] cipher = Convert.FromBase64String(_sCipher ?? "");
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
