// 平台加密库 NovelCrypto 的替身：以密钥串的 SHA256 作 AES 密钥，密文为随机 IV 加密文的 Base64
namespace NovelCrypto
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class NovelCrypto
    {
        /// <summary>
        /// 加密
        /// </summary>
        public static string Encryption(string strText, string strKey)
        {
            using (Aes aes = CreateAes(strKey))
            {
                byte[] pText = Encoding.UTF8.GetBytes(strText);
                byte[] pCipher = aes.CreateEncryptor().TransformFinalBlock(pText, 0, pText.Length);
                return Convert.ToBase64String(aes.IV.Concat(pCipher).ToArray());
            }
        }

        /// <summary>
        /// 解密
        /// </summary>
        public static string Decryption(string strText, string strKey)
        {
            byte[] pData = Convert.FromBase64String(strText);
            using (Aes aes = CreateAes(strKey))
            {
                aes.IV = pData.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(pData, 16, pData.Length - 16));
            }
        }

        private static Aes CreateAes(string strKey)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(strKey));
            }
            return aes;
        }
    }
}
